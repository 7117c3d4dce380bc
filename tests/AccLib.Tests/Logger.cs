using AccLib.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AccLib.Tests
{
    /// <summary>
    /// Writes small logger .bin files (see ../shared/bin-format.md) and drives MainWindowViewModel as the window does
    /// </summary>
    static class Logger
    {
        public static readonly DateTime Day1 = new DateTime(2024, 3, 4);
        /// <summary>
        /// Data type codes written to byte 12 of a sector; VERTEX PLUS acceleration is 0.
        /// </summary>
        public const byte VPAcc = 0x00, VMAcc = 0x01, VMMag = 0x02, VMPres = 0x04, VMLight = 0x08, VMTemp = 0x10;

        public static string NewFolder()
        {
            // Each call gives a new empty folder, so tests never see one another's files.
            string folder = Path.Combine(Path.GetTempPath(), "AccLibTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static byte[] VertexPlusHeader(uint deviceId, byte range, byte major, byte minor, byte release)
        {
            byte[] sector = new byte[512];
            for (int i = 0; i < 14; i++) sector[i] = 0xFF;
            sector[503] = range;
            sector[505] = major;
            sector[506] = minor;
            sector[507] = release;
            // BitConverter follows the host byte order; reversing it on a little-endian machine
            // stores the device id big-endian, unlike the VERTEX MOTION header.
            BitConverter.GetBytes(deviceId).Reverse().ToArray().CopyTo(sector, 508);
            return sector;
        }

        public static byte[] VertexMotionHeader(uint deviceId, byte dataType)
        {
            byte[] sector = new byte[512];
            Encoding.ASCII.GetBytes("VERTEX MOTION").CopyTo(sector, 0);
            BitConverter.GetBytes(deviceId).CopyTo(sector, 14);
            // Header byte 18 holds 1 for acceleration and 2 for magnetic data, otherwise the data
            // type code itself.
            sector[18] = dataType == VMAcc ? (byte)1 : dataType == VMMag ? (byte)2 : dataType;
            return sector;
        }

        /// <summary>
        /// A data sector: byte 10 rate code, byte 11 temperature or resolution, byte 13 firmware or mag state; samples back to back, the rest 0xFF
        /// </summary>
        public static byte[] Sector(DateTime start, byte dataType, byte rateCode, byte byte11, byte byte13, byte[] samples)
        {
            byte[] sector = Enumerable.Repeat((byte)0xFF, 512).ToArray();
            // Start time as whole seconds since Globals.Dt2000, in host byte order.
            BitConverter.GetBytes((uint)(start - Globals.Dt2000).TotalSeconds).CopyTo(sector, 0);
            BitConverter.GetBytes((short)(dataType == VPAcc ? 0 : 1023)).CopyTo(sector, 8);
            sector[10] = rateCode;
            sector[11] = byte11;
            sector[12] = dataType;
            sector[13] = byte13;
            // Bytes 14 to 511 leave room for at most 498 sample bytes; a longer array throws.
            samples.CopyTo(sector, 14);
            return sector;
        }

        /// <summary>
        /// A VERTEX PLUS acc sector at 2 Hz and 21 degrees Celsius with 166 samples x, y, z made from the sample number
        /// </summary>
        public static byte[] VertexPlusSector(DateTime start, Func<int, sbyte[]> sample)
        {
            // 166 samples of 3 bytes fill all 498 bytes; casting sbyte to byte keeps the
            // two's-complement bits.
            return Sector(start, VPAcc, 1, 21, 0, Enumerable.Range(0, 166).SelectMany(k => sample(k).Select(v => (byte)v)).ToArray());
        }

        public static sbyte[] Varying(int k)
        {
            // x stays in -10..20, y in -5..5 and z in 36..40; for k = 1 this gives -5, -2, 39.
            return new sbyte[] { (sbyte)(k % 7 * 5 - 10), (sbyte)((k * 3) % 11 - 5), (sbyte)(40 - k % 5) };
        }

        public static string Write(string folder, string name, params byte[][] sectors)
        {
            string path = Path.Combine(folder, name);
            // File size is 512 times the number of sectors only when every array has 512 bytes.
            File.WriteAllBytes(path, sectors.SelectMany(s => s).ToArray());
            return path;
        }

        /// <summary>
        /// A VERTEX PLUS acc file with header (device 1234, +/-4g, firmware 2.8.40), a sector on Day1 and one on Day1 + 2
        /// </summary>
        public static string VertexPlusFile(string folder)
        {
            return Write(folder, "acc.bin", VertexPlusHeader(1234, 4, 2, 8, 40),
                VertexPlusSector(Day1.AddHours(10), Varying), VertexPlusSector(Day1.AddDays(2).AddHours(10), Varying));
        }

        /// <summary>
        /// VERTEX MOTION files of device 77 with firmware 1.2.3, one sector each on Day1 at 10:00
        /// </summary>
        public static string[] VertexMotionFiles(string folder, params byte[] dataTypes)
        {
            var files = new List<string>();
            foreach (byte dataType in dataTypes)
            {
                // 498 bytes with values from 10 to 59.
                byte[] samples = Enumerable.Range(0, 498).Select(k => (byte)(k % 50 + 10)).ToArray();
                byte rateCode = dataType == VMAcc || dataType == VMMag ? (byte)1 : (byte)0;
                byte resolution = dataType == VMAcc ? (byte)1 : dataType == VMMag ? (byte)0xAA : (byte)0xFF;
                // Files are named by their data type code, e.g. "1.bin" for acceleration.
                files.Add(Write(folder, dataType + ".bin", VertexMotionHeader(77, dataType), Sector(Day1.AddHours(10), dataType, rateCode, resolution, 123, samples)));
            }
            return files.ToArray();
        }

        public static async Task<MainWindowViewModel> Open(params string[] paths)
        {
            var vm = new MainWindowViewModel();
            vm.BinFileCollectionVm.ImportPaths = paths.ToList();
            vm.OpenBinFiles();
            while (!vm.IsMenuOpenEnabled) await Task.Delay(10);
            return vm;
        }

        public static async Task Export(MainWindowViewModel vm)
        {
            // DoExport returns while the export still runs.
            vm.ExportVm.DoExport(vm.Progress);
            while (!vm.ExportVm.IsNotExporting) await Task.Delay(10);
        }

        /// <summary>
        /// The lines of an exported file, its path given with the export code's \ separators
        /// </summary>
        public static string[] Csv(string exportPath, string path)
        {
            return File.ReadAllLines(Path.Combine(exportPath, path.Replace('\\', Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// The export and these assertions both use the current culture's list separator.
        /// </summary>
        public static string Sep => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
    }
}
