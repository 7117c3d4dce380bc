/*
 * Opens generated logger files, runs the export through the view model and reads back the written
 * CSV files. The tests check the folder layout and file names for daily, monthly and yearly
 * splits, and Excel part files. They also cover time span limits, a UNC-style export path and
 * per-data-type folders for VERTEX MOTION. Other tests check the error messages of refused
 * exports, which write nothing, and the size estimate as columns are added.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static AccLib.Tests.Logger;

namespace AccLib.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Scales a raw sample the same way the expected values below are scaled, as a two-decimal
        /// string in the current culture.
        /// </summary>
        static string G(int raw) => (raw / 32.0).ToString("F2");

        [Fact]
        public async Task ExportsRawSamplesSplitByDayMonthAndYear()
        {
            var vm = await Open(VertexPlusFile(NewFolder()));

            vm.ExportVm.ExportPath = NewFolder();
            await Export(vm);
            var daily = Csv(vm.ExportVm.ExportPath, @"MotionData_1234\2024\03 Mar\04\2024-03-04.csv");
            Assert.Equal(string.Join(Sep, "DeviceID: 1234", "Firmware: 2.8.40", "Expected SensorRange: +/-4g", "Date: 2024-03-04"), daily[0]);
            Assert.Equal(string.Join(Sep, "UTC DateTime", "Milliseconds", "Acc X [g]", "Acc Y [g]", "Acc Z [g]"), daily[1]);
            // Two header lines, then one line per sample.
            Assert.Equal(2 + 166, daily.Length);
            // The second sample, k = 1: Varying gives -5, -2, 39, at 500 ms at 2 Hz.
            Assert.Equal(string.Join(Sep, "10:00:00", "500", G(-5), G(-2), G(39)), daily[3]);

            vm.ExportVm.FileSplitOption = ViewModels.ExportViewModel.EnumFileSplitOptions.Monthly;
            vm.ExportVm.ExportPath = NewFolder();
            await Export(vm);
            var monthly = Csv(vm.ExportVm.ExportPath, @"MotionData_1234\2024\03 Mar\2024-03.csv");
            Assert.StartsWith("UTC Date[dd]" + Sep, monthly[1]);
            // Day1 and Day1 + 2 each add 166 lines to the March file.
            Assert.Equal(2 + 2 * 166, monthly.Length);
            Assert.StartsWith("06" + Sep + "10:00:00", monthly[2 + 166]);

            vm.ExportVm.FileSplitOption = ViewModels.ExportViewModel.EnumFileSplitOptions.Yearly;
            vm.ExportVm.ExportPath = NewFolder();
            await Export(vm);
            var yearly = Csv(vm.ExportVm.ExportPath, @"MotionData_1234\2024\2024.csv");
            // The yearly file puts month and day in the first column.
            Assert.StartsWith(Day1.ToString("MM/dd") + Sep + "10:00:00", yearly[2]);

            // a network path, \\server\share\folder; here a folder of this machine, as Mono follows the \ separators
            string share = NewFolder();
            // Turns the absolute path into one starting with two backslashes, for example "/tmp/x"
            // becomes "\\tmp\x".
            vm.ExportVm.ExportPath = share.Replace('/', '\\').Insert(0, "\\");
            await Export(vm);
            Assert.Equal(yearly, Csv(share, @"MotionData_1234\2024\2024.csv"));
        }

        [Fact]
        public async Task ExportsRawSamplesExcelOptimizedOrInTimeSpan()
        {
            var vm = await Open(VertexPlusFile(NewFolder()));

            vm.ExportVm.IsExportExcelOptimized = true;
            vm.ExportVm.ExportPath = NewFolder();
            await Export(vm);
            // Excel-optimized export adds a part number to the file name; 166 lines fit in one
            // part.
            Assert.Equal(2 + 166, Csv(vm.ExportVm.ExportPath, @"MotionData_1234\2024\03 Mar\04\2024-03-04-Part000.csv").Length);

            vm.ExportVm.IsExportExcelOptimized = false;
            vm.ExportVm.IsExportTimeSpan = true;
            // A one-day span covering only Day1 + 2.
            vm.ExportVm.ExportDateStart = vm.ExportVm.ExportDateEnd = Day1.AddDays(2);
            vm.ExportVm.ExportPath = NewFolder();
            await Export(vm);
            Assert.Equal(2 + 166, Csv(vm.ExportVm.ExportPath, @"MotionData_1234\2024\03 Mar\06\2024-03-06.csv").Length);
            // Day1 lies outside the span, so no folder is made for it.
            Assert.False(Directory.Exists(Path.Combine(vm.ExportVm.ExportPath, "MotionData_1234", "2024", "03 Mar", "04")));
        }

        [Fact]
        public async Task ExportsVertexMotionRawSamplesByDataType()
        {
            var vm = await Open(VertexMotionFiles(NewFolder(), VMAcc, VMMag));
            vm.ExportVm.IsAccXYZExported = true;
            vm.ExportVm.IsMagXYZExported = true;
            vm.ExportVm.ExportPath = NewFolder();
            await Export(vm);

            var acc = Csv(vm.ExportVm.ExportPath, @"MotionData_77\Acceleration\2024\03 Mar\04\2024-03-04.csv");
            Assert.StartsWith("DeviceID: 77" + Sep + "Firmware: 1.2.3", acc[0]);
            Assert.Equal(2 + 166, acc.Length);
            // The first sample holds the bytes 10, 11, 12 from k % 50 + 10; the expected values
            // scale them as shown.
            Assert.Equal(string.Join(Sep, "10:00:00", "0", (10 * 4 * 7.815 / 1000).ToString("F2"), (11 * 4 * 7.815 / 1000).ToString("F2"), (12 * 4 * 7.815 / 1000).ToString("F2")), acc[2]);
            Assert.Equal(2 + 166, Csv(vm.ExportVm.ExportPath, @"MotionData_77\Magnetic\2024\03 Mar\04\2024-03-04.csv").Length);
        }

        [Fact]
        public async Task RefusesExportWithoutPathColumnOrValidTimeSpan()
        {
            var vm = await Open(VertexPlusFile(NewFolder()));

            // The folder does not exist, so the export is refused.
            vm.ExportVm.ExportPath = Path.Combine(NewFolder(), "missing");
            await Export(vm);
            Assert.Contains("Invalid export path!", vm.Output);

            vm.ExportVm.ExportPath = NewFolder();
            vm.ExportVm.IsAccXYZExported = false;
            await Export(vm);
            Assert.Contains("No data column is selected for export!", vm.Output);

            vm.ExportVm.IsAccXYZExported = true;
            vm.ExportVm.IsExportTimeSpan = true;
            vm.ExportVm.ExportDateStart = Day1.AddDays(1);
            vm.ExportVm.ExportDateEnd = Day1;
            await Export(vm);
            Assert.Contains("Invalid timespan selected!", vm.Output);
            // None of the refused exports wrote anything.
            Assert.Empty(Directory.GetFileSystemEntries(vm.ExportVm.ExportPath));
        }

        [Fact]
        public async Task EstimatesExportSizeFromSelectedColumns()
        {
            var vm = await Open(VertexPlusFile(NewFolder()));

            vm.ExportVm.CalculateExportSize();
            double accOnly = vm.ExportVm.EstimatedExportSize;
            Assert.True(accOnly > 0);
            // "~", digits, a culture-dependent separator, one decimal digit and " GByte".
            Assert.Matches(new Regex(@"^~\d+\D\d GByte$"), vm.ExportVm.EstimatedExportSizeLabel);

            vm.ExportVm.IsTemperatureExported = true;
            vm.ExportVm.CalculateExportSize();
            // Adding the temperature column must raise the estimate.
            Assert.True(vm.ExportVm.EstimatedExportSize > accOnly);
        }
    }
}
