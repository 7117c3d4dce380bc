/*
 * Tests opening recording files through the main view model. Each test builds files in a fresh
 * folder with the statically imported Logger helpers, awaits Open, and checks the text written to
 * Output together with device, firmware, date range and load state. The cases are a single file
 * with a header, a pair of acceleration and magnetometer files, and a set of inputs that are
 * refused or only partly described.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static AccLib.Tests.Logger;

namespace AccLib.Tests
{
    public class OpenFilesTests
    {
        [Fact]
        public async Task OpensVertexPlusFileWithHeader()
        {
            var vm = await Open(VertexPlusFile(NewFolder()));

            Assert.Contains("Successfully loaded files", vm.Output);
            Assert.Contains("Device ID: 1234 with Firmware 2.8.40", vm.Output);
            Assert.True(vm.IsBinFilesLoaded);
            Assert.Equal("1234", vm.BinFileCollectionVm.DeviceID);
            Assert.Equal("2.8.40", vm.BinFileCollectionVm.FwVersion);
            Assert.Equal("+/-4g", vm.BinFileCollectionVm.SensorRange);
            Assert.Equal(Day1, vm.DateOfFirstData);
            Assert.Equal(Day1.AddDays(2), vm.DateOfLastData);
            // The data covers Day1 and Day1+2 but not the day between, so the first and last dates
            // are two days apart and the middle day is the only day without data.
            Assert.Equal(new[] { Day1.AddDays(1) }, vm.BinFiles[0].DaysWithoutData);
            Assert.Equal(Day1, vm.ExportVm.ExportDateStart);
            Assert.Equal(Day1.AddDays(2), vm.ExportVm.ExportDateEnd);
            Assert.True(vm.ExportVm.IsAccXYZExported);
        }

        [Fact]
        public async Task OpensVertexMotionAccAndMagFiles()
        {
            // Device ID and firmware are shared by both files, while the sensor range string lists
            // each sensor with its own prefix.
            var vm = await Open(VertexMotionFiles(NewFolder(), VMAcc, VMMag));

            Assert.Contains("Successfully loaded files", vm.Output);
            Assert.Equal("77", vm.BinFileCollectionVm.DeviceID);
            Assert.Equal("1.2.3", vm.BinFileCollectionVm.FwVersion);
            Assert.Contains("Acc: +/-4g", vm.BinFileCollectionVm.SensorRange);
            Assert.Contains("Mag: +/-50G", vm.BinFileCollectionVm.SensorRange);
        }

        [Fact]
        public async Task ReportsFilesThatCannotBeUsed()
        {
            string folder = NewFolder();
            // A valid header followed by 100 bytes that make up no whole sector, so the size check
            // fails.
            string odd = Write(folder, "odd.bin", VertexPlusHeader(1, 4, 2, 8, 40), new byte[100]);
            Assert.Contains("Unexpected file size", (await Open(odd)).Output);

            string acc = VertexPlusFile(folder);
            // A second file of the same data type with the same device id; loading the pair is
            // refused as a whole, which leaves no files and no success message.
            string secondAcc = Write(folder, "acc2.bin", VertexPlusHeader(1234, 4, 2, 8, 40), VertexPlusSector(Day1.AddHours(12), Varying));
            var twoAcc = await Open(acc, secondAcc);
            Assert.Contains("Loaded files must be of different data types", twoAcc.Output);
            Assert.DoesNotContain("Successfully loaded files", twoAcc.Output);
            Assert.False(twoAcc.IsBinFilesLoaded);
            Assert.Empty(twoAcc.BinFiles);

            // Same header layout but with firmware 1.20, below the minimum named in the message.
            string old = Write(folder, "old.bin", VertexPlusHeader(1, 4, 2, 1, 20), VertexPlusSector(Day1, Varying));
            Assert.Contains("does not support the firmware version older than 2.1.25", (await Open(old)).Output);

            // the sensor range is estimated from the middle sector, here one without samples
            string plain = Write(folder, "plain.bin", VertexPlusSector(Day1, Varying), VertexPlusSector(Day1.AddMinutes(2), Varying),
                Sector(Day1.AddMinutes(4), VPAcc, 1, 21, 0, new byte[0]), VertexPlusSector(Day1.AddMinutes(6), Varying));
            // Without a header the device id falls back to "Unknown", while the first data date
            // still comes from the sectors.
            var headerless = await Open(plain);
            Assert.Contains("No file header has been loaded!", headerless.Output);
            Assert.Contains("No information about firmware version available", headerless.Output);
            Assert.Equal("Unknown", headerless.BinFileCollectionVm.DeviceID);
            Assert.Equal(Day1, headerless.DateOfFirstData);

            // Pairs the headered acceleration file with a headerless sector of another data type,
            // and the whole load is rolled back.
            var mixed = await Open(acc, Write(folder, "mag.bin", Sector(Day1, 0x03, 1, 21, 0x10, new byte[498])));
            Assert.Contains("Error message", mixed.Output); // of a device id or a header that does not match, by the order of loading
            Assert.False(mixed.IsBinFilesLoaded);
            Assert.Empty(mixed.BinFiles);
        }
    }
}
