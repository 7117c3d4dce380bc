/*
 * Tests the reduction of loaded samples into interval rows and the CSV export of those rows. Five
 * of the six tests pick columns through ExportVm, export into a fresh folder via ExportAs, then
 * read the day file back with Csv. They compare its lines against values recomputed from the same
 * sample generator. The cases cover interval means, magnitude and variance, column alignment
 * across several sensor files, splitting into parts when a sheet fills, and five-minute activity
 * rows. The last test checks, without exporting, how intervals and days split at midnight.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static AccLib.Tests.Logger;

namespace AccLib.Tests
{
    public class ReductionTests
    {
        /// <summary>
        /// Raw export is switched off and processed and activity data are exclusive, so each call
        /// writes one kind of file. A new folder on every call keeps a later export from reading
        /// files left by an earlier one.
        /// </summary>
        static async Task ExportAs(ViewModels.MainWindowViewModel vm, bool processed)
        {
            vm.ExportVm.IsRawDataExported = false;
            vm.ExportVm.IsProcessedDataExported = processed;
            vm.ExportVm.IsActivityDataExported = !processed;
            vm.ExportVm.ExportPath = NewFolder();
            await Export(vm);
        }

        [Fact]
        public async Task ExportsIntervalMeansMagnitudeVarianceAndTemperature()
        {
            var vm = await Open(VertexPlusFile(NewFolder()));
            vm.ExportVm.IsAccAbsoluteExported = true;
            vm.ExportVm.IsAccVarianceExported = true;
            vm.ExportVm.IsTemperatureExported = true;
            vm.ExportVm.IsPressureExported = true; // no pressure file: an empty column
            await ExportAs(vm, processed: true);

            // The path nests device id, year, month and day; csv[1] is the column header, and data
            // rows follow it.
            var csv = Csv(vm.ExportVm.ExportPath, @"MotionData_1234\2024\03 Mar\04\2024-03-04.csv");
            Assert.Equal(string.Join(Sep, "UTC DateTime", "Acc X [g]", "Acc Y [g]", "Acc Z [g]", "Acc Absolute [g]", "Acc Variance [g^2]", "Temperature [Celsius]", "Pressure [bar]"), csv[1]);
            // 83 s of samples in 2 s intervals rounds up to 42 rows: 41 full intervals of 4
            // samples and a last one holding 2.
            Assert.Equal(2 + 42, csv.Length); // 166 samples at 2 Hz in intervals of 2 s

            // interval 10:00:10 holds the samples 20 to 23
            var samples = Enumerable.Range(20, 4).Select(k => Varying(k).Select(v => v / 32.0).ToArray()).ToList();
            // The magnitude is taken per sample before averaging, so Acc Absolute is the mean of
            // magnitudes, not the magnitude of the mean vector. The variance is the population
            // variance of those magnitudes around that mean, with three decimals.
            var magnitudes = samples.Select(s => Math.Sqrt(s[0] * s[0] + s[1] * s[1] + s[2] * s[2])).ToList();
            double absolute = magnitudes.Average();
            // The expected row ends with temperature 21 and an empty pressure field.
            Assert.Contains(string.Join(Sep, "10:00:10", samples.Average(s => s[0]).ToString("F2"), samples.Average(s => s[1]).ToString("F2"), samples.Average(s => s[2]).ToString("F2"),
                absolute.ToString("F2"), magnitudes.Average(m => (m - absolute) * (m - absolute)).ToString("F3"), "21", ""), csv);
        }

        [Fact]
        public async Task ExportsEveryVertexMotionColumnInOneFile()
        {
            // All five sensor files are loaded, so a single row can carry every column.
            var vm = await Open(VertexMotionFiles(NewFolder(), VMAcc, VMMag, VMPres, VMLight, VMTemp));
            var export = vm.ExportVm;
            export.IsAccXYZExported = export.IsAccAbsoluteExported = export.IsAccVarianceExported = true;
            export.IsMagXYZExported = export.IsMagAbsoluteExported = export.IsMagVarianceExported = true;
            export.IsTemperatureExported = export.IsPressureExported = export.IsLightExported = true;
            await ExportAs(vm, processed: true);

            var csv = Csv(export.ExportPath, @"MotionData_77\2024\03 Mar\04\2024-03-04.csv");
            var fields = csv.Single(line => line.StartsWith("10:00:00")).Split(new[] { Sep }, StringSplitOptions.None);
            // A data row at 10:00:00, where every sensor has data, must have as many fields as the
            // header and no empty field.
            Assert.Equal(csv[1].Split(new[] { Sep }, StringSplitOptions.None).Length, fields.Length);
            Assert.DoesNotContain("", fields);
            // light and temperature samples run for 249 s, at 1 Hz
            Assert.Equal(2 + 125, csv.Length);

            // the variance alone gives a line for each interval with acceleration, 16.6 s at 10 Hz
            export.IsAccXYZExported = export.IsAccAbsoluteExported = export.IsMagXYZExported = export.IsMagAbsoluteExported = export.IsMagVarianceExported = false;
            // Only IsAccVarianceExported stays true from the earlier assignments.
            export.IsTemperatureExported = export.IsPressureExported = export.IsLightExported = false;
            await ExportAs(vm, processed: true);
            // 16.6 s in 2 s intervals rounds up to 9 rows.
            Assert.Equal(2 + 9, Csv(export.ExportPath, @"MotionData_77\2024\03 Mar\04\2024-03-04.csv").Length);
        }

        [Fact]
        public async Task StartsNewExcelPartWhenSheetIsFull()
        {
            // 13 days of 2 Hz samples without gaps, so that one interval of 1 s has data for nearly every second of a day
            DateTime start = Day1.AddDays(-20);
            // Each sector holds 83 s of samples, so sectors spaced 83 s apart leave no gaps.
            // 12*86400/83 is 12491 by integer division, and adding 10 gives 12501 sectors, which
            // reach 783 s past twelve days.
            var sectors = Enumerable.Range(0, 12 * 86400 / 83 + 10).Select(i => VertexPlusSector(start.AddSeconds(83 * i), Varying));
            var vm = await Open(Write(NewFolder(), "long.bin", new[] { VertexPlusHeader(1234, 4, 2, 8, 40) }.Concat(sectors).ToArray()));
            // One-second intervals give one row per second, 86400 rows for a full day.
            vm.IntervalSizeSeconds = 1;
            // With a yearly split all days fall under the 2024 folder, and with the Excel option
            // the rows are expected in numbered parts.
            vm.ExportVm.FileSplitOption = ViewModels.ExportViewModel.EnumFileSplitOptions.Yearly;
            vm.ExportVm.IsExportExcelOptimized = true;
            await ExportAs(vm, processed: true);

            var first = Csv(vm.ExportVm.ExportPath, @"MotionData_1234\2024\2024-Part000.csv");
            var second = Csv(vm.ExportVm.ExportPath, @"MotionData_1234\2024\2024-Part001.csv");
            // Twelve full days are 1,036,800 rows. The first part must end within one day's rows
            // of the sheet limit, and the second part's first data row is dated on the thirteenth
            // day, so the break falls at a day boundary.
            Assert.InRange((uint)first.Length, Globals.MaxRowsInExcelSheet - Globals.SecondsInDay, Globals.MaxRowsInExcelSheet);
            Assert.StartsWith(start.AddDays(12).ToString("MM/dd") + Sep, second[2]);
        }

        [Fact]
        public async Task ExportsActivityOfEveryFiveMinutes()
        {
            string folder = NewFolder();
            // X alternates 0 and 10, Y stays 5, and Z alternates -100 and 100. The expected 10, 0
            // and 200 equal each axis's highest minus lowest value.
            var vm = await Open(Write(folder, "acc.bin", VertexPlusHeader(1234, 4, 2, 8, 40),
                VertexPlusSector(Day1.AddHours(10), k => new sbyte[] { (sbyte)(k % 2 * 10), 5, (sbyte)(k % 2 * 200 - 100) })));
            await ExportAs(vm, processed: false);

            var csv = Csv(vm.ExportVm.ExportPath, @"ActivityData_1234\2024\03 Mar\04\2024-03-04.csv");
            Assert.Equal(string.Join(Sep, "UTC DateTime", "Activity X[0..255]", "Activity Y[0..255]", "Activity Z[0..255]"), csv[1]);
            // All 83 s of samples fall in the five-minute interval from 10:00:00, which gives a
            // single row.
            Assert.Equal(new[] { string.Join(Sep, "10:00:00", "10", "0", "200") }, csv.Skip(2));

            // +/-16g: a step of 0.18758 g is 1.5 steps of 16g / 128, so 255 raw steps are capped and 10 are 15
            var motion = await Open(Write(folder, "vm.bin", VertexMotionHeader(77, VMAcc),
                Sector(Day1.AddHours(10), VMAcc, 1, 3, 123, Enumerable.Range(0, 166).SelectMany(k => new byte[] { (byte)(k % 2 == 0 ? 0x80 : 0x7F), (byte)(k % 2 * 10), 5 }).ToArray())));
            motion.ExportVm.IsAccXYZExported = true;
            await ExportAs(motion, processed: false);
            Assert.Equal(string.Join(Sep, "10:00:00", "255", "15", "0"), Csv(motion.ExportVm.ExportPath, @"ActivityData_77\2024\03 Mar\04\2024-03-04.csv")[2]);
        }

        [Fact]
        public async Task ExportsActivityOnlyFromTheAccelerationFile()
        {
            string folder = NewFolder();
            byte[] magSamples = Enumerable.Range(0, 498).Select(k => (byte)(k % 20)).ToArray();
            // Both magnetometer sectors sit at 10:00 on the two days that the acceleration file
            // covers, so rows from either file would share the same times.
            string mag = Write(folder, "mag.bin", VertexPlusHeader(1234, 4, 2, 8, 40),
                Sector(Day1.AddHours(10), 0x03, 1, 21, 0x10, magSamples), Sector(Day1.AddDays(2).AddHours(10), 0x03, 1, 21, 0x10, magSamples));
            var vm = await Open(mag, VertexPlusFile(folder));
            vm.ExportVm.IsMagXYZExported = true;
            await ExportAs(vm, processed: false);

            foreach (string day in new[] { @"04\2024-03-04.csv", @"06\2024-03-06.csv" })
            {
                var csv = Csv(vm.ExportVm.ExportPath, @"ActivityData_1234\2024\03 Mar\" + day);
                Assert.Equal(1, csv.Count(line => line.StartsWith("DeviceID")));
                // Each day file holds one DeviceID line and one data row at 10:00:00, so even with
                // Mag XYZ selected the magnetometer samples add neither rows nor a second header.
                Assert.Equal(new[] { "10:00:00" }, csv.Skip(2).Select(line => line.Split(new[] { Sep }, StringSplitOptions.None)[0]));
            }
            Assert.DoesNotContain("Error", vm.Output);
        }

        [Fact]
        public async Task SplitsIntervalsAtTheirBoundaryAndTheDayAtMidnight()
        {
            // The first sector starts 60 s before midnight with X equal to the sample index. Its
            // 46 samples past midnight last 23 s at 2 Hz and end where the second sector begins.
            var vm = await Open(Write(NewFolder(), "acc.bin", VertexPlusHeader(1234, 4, 2, 8, 40),
                VertexPlusSector(Day1.AddHours(23).AddMinutes(59), k => new sbyte[] { (sbyte)k, 0, 32 }),
                VertexPlusSector(Day1.AddDays(1).AddSeconds(23), k => new sbyte[] { 0, 0, 32 })));
            vm.UpdateDataForSelectedDay(Day1);

            var set = vm.SelectedDayVm.SelectedDay.DailyAccTmpSet;
            Assert.Equal(120, set.UnprocessedData.Count); // of 166 samples, 60 s before midnight
            var intervals = set.ReducedData.Where(line => line != null).ToList();
            // 60 s before midnight in 2 s intervals make 30. ReducedData holds null entries for
            // intervals without data, which are filtered out here.
            Assert.Equal(30, intervals.Count);
            // 86340 s is 23:59:00, given in seconds of the day.
            Assert.Equal(86340, intervals[0].Time);
            // The first interval averages X of samples 0 to 3, mean 1.5, and the second samples 4
            // to 7, mean 5.5. Both are divided by 32 as elsewhere in these tests and compared to 9
            // digits.
            Assert.Equal(1.5 / 32, intervals[0].Data[0], 9);
            Assert.Equal(5.5 / 32, intervals[1].Data[0], 9);
            // The last interval starts two seconds before midnight, so no interval crosses into
            // the next day.
            Assert.Equal(86398, intervals.Last().Time);

            // the next day starts with them
            vm.UpdateDataForSelectedDay(Day1.AddDays(1));
            var next = vm.SelectedDayVm.SelectedDay.DailyAccTmpSet.UnprocessedData;
            // The 46 carried-over samples of the first sector plus the 166 of the second.
            Assert.Equal(46 + 166, next.Count);
            Assert.Equal(0, next[0].Time);
            // Sample 120 of the first sector is the first one after midnight, at time 0.
            Assert.Equal(120 / 32.0, next[0].Data[0], 9);
        }
    }
}
