/*
 * Decodes one 512-byte sector of a sensor log file. The constructor reads the 14-byte sector
 * header at the sector's offset, checks its timestamp, type, resolution and sample-rate bytes, and
 * derives the sector start time. GetDataLines and RawData2StringBuilder later reopen the file by
 * BinFile.FileName, read the 498 payload bytes after that header, and split them into samples
 * whose width GetDataLength picks from DataType and Resolution. GetDataOfLine slices each sample
 * into per-axis byte groups and RawData2Value turns each group into a physical value. Both readers
 * therefore depend on the header fields the constructor set.
 */
using AccLib.Model;
using AccLib.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

namespace AccLib
{
    public class DataSector
    {
        /// <summary>
        /// Decodes the header using the caller's already open stream and moves its Position; any
        /// failure inside the try is logged and only clears HasValidHeader, so callers must check
        /// that flag before trusting the decoded fields.
        /// </summary>
        public DataSector(uint storagePosition, BinFile bf, FileStream fs)
        {
            // BinFile must be set first because the address computation reads its header flag;
            // with a file header present, position 0 starts at byte 512 and position 3 at (3 + 1)
            // * 512 = 2048.
            BinFile = bf;
            //Record number (position in BinFile)
            StoragePosition = storagePosition;
            //Adress in binfile 0x0 for the first sector
            StorageAddress = (uint)((StoragePosition + (BinFile.BinFileHeader.HeaderFound ? 1 : 0)) * 512);
            // Assumed valid until the 0xFF check or an exception clears it.
            HasValidHeader = true;
            VertexMotionFirmwareVersion = new FwVersion();
            // Header layout as used below: bytes 0-3 seconds since Globals.Dt2000, bytes 8-9 RTC
            // count, byte 10 sample-rate code, byte 11 resolution or temperature, byte 12 data
            // type, byte 13 firmware version or VPMag flags; BitConverter reads in the machine's
            // byte order.
            byte[] sectorHeaderRaw = new byte[14];
            try
            {
                fs.Position = StorageAddress;
                fs.Read(sectorHeaderRaw, 0, 14);

                // Byte 3 is the top byte of the timestamp; 0xFF there marks an unwritten sector,
                // and such a time would fail the range check below anyway.
                if (sectorHeaderRaw[3] != 0xFF)
                {
                    TimeSince2000 = BitConverter.ToUInt32(sectorHeaderRaw, 0);
                    RTCClockCount = BitConverter.ToInt16(sectorHeaderRaw, 8);
                    // Rejected because the sub-second offset added to StartTime at the end of the
                    // constructor expects a non-negative count.
                    if (RTCClockCount < 0)
                    {
                        throw new DataException("Negative RTCCount in sector" + StoragePosition);
                    }
                    // Accepts times from the fixed lower bound in the code up to one day past the
                    // current local time, both expressed as seconds since Globals.Dt2000, so a
                    // device clock slightly ahead still passes.
                    if (TimeSince2000 > (DateTime.Now.AddDays(1) - Globals.Dt2000).TotalSeconds || TimeSince2000 < (new DateTime(2010, 1, 1) - Globals.Dt2000).TotalSeconds)
                    {
                        throw new DataException("Impossible Sector Time: " + (Globals.Dt2000.AddSeconds(TimeSince2000)).ToString());
                    }
                    // Byte 12 selects the sensor kind and the internal enum value differs from the
                    // raw code; any other code throws and ends decoding in the catch.
                    switch (sectorHeaderRaw[12])
                    {
                        case 0x00:
                            DataType = EnumDataType.VPAcc;
                            break;
                        case 0x01:
                            DataType = EnumDataType.VMAcc;
                            break;
                        case 0x02:
                            DataType = EnumDataType.VMMag;
                            break;
                        case 0x03:
                            DataType = EnumDataType.VPMag;
                            break;
                        case 0x04:
                            DataType = EnumDataType.VMPres;
                            break;
                        case 0x08:
                            DataType = EnumDataType.VMLight;
                            break;
                        case 0x10:
                            DataType = EnumDataType.VMTemp;
                            break;
                        default:
                            throw new DataException("DataType must be 1, 2, 3, 4, 8, 10 or 255 but is " + sectorHeaderRaw[12]);
                    }
                    // Byte 11 means different things per type: a range code for VMAcc, a width
                    // marker for VMMag, a fixed 0xFF for single-value types; VPAcc leaves
                    // Resolution at 0 because its byte 11 holds the temperature.
                    switch (DataType)
                    {
                        case EnumDataType.VMAcc:
                            switch (sectorHeaderRaw[11])
                            {
                                // Two-bit range code: 0 -> 2, 1 -> 4, 2 -> 8, 3 -> 16;
                                // RawData2Value scales VMAcc counts by this value.
                                case 0b00:
                                    Resolution = 2;
                                    break;
                                case 0b01:
                                    Resolution = 4;
                                    break;
                                case 0b10:
                                    Resolution = 8;
                                    break;
                                case 0b11:
                                    Resolution = 16;
                                    break;
                                default:
                                    throw new DataException("Unexpected Resolution " + sectorHeaderRaw[11] + " for DataType " + DataType);
                            }
                            break;
                        case EnumDataType.VMMag:
                            switch (sectorHeaderRaw[11])
                            {
                                // 0x55 selects 16-bit samples (Resolution 85); 0xAA and 0xFF both
                                // become 255, the 8-bit form that GetDataLength and RawData2Value
                                // test for.
                                case 0x55:
                                    Resolution = 85;
                                    break;
                                case 0xAA:
                                case 0xFF:
                                    Resolution = 255;
                                    break;
                                default:
                                    throw new DataException("Unexpected Resolution " + sectorHeaderRaw[11] + " for DataType " + DataType);
                            }
                            break;
                        case EnumDataType.VMPres:
                        case EnumDataType.VMLight:
                        case EnumDataType.VMTemp:
                            if (sectorHeaderRaw[11] == 0xFF)
                            {
                                Resolution = 255;
                            }
                            else
                            {
                                throw new DataException("Unexpected Resolution " + sectorHeaderRaw[11] + " for DataType " + DataType);
                            }
                            break;
                        case EnumDataType.VPMag:
                            // For VPMag, byte 13 packs two fields: bits 4-5 give the width (0 =
                            // 16-bit, 1 = 8-bit, per GetDataLength) and bits 0-3 the GPS/modem
                            // state; e.g. 0x12 gives Resolution 1 and COMM_MODEM.
                            switch ((sectorHeaderRaw[13] & 0b00110000) >> 4)
                            {
                                case 0b00:
                                    Resolution = 0;
                                    break;
                                case 0b01:
                                    Resolution = 1;
                                    break;
                                default:
                                    throw new DataException("Unexpected Resolution " + (sectorHeaderRaw[13] & 0b00001111) + " for DataType " + DataType);
                            }
                            switch ((sectorHeaderRaw[13] & 0b00001111))
                            {
                                case 0b0000:
                                    GpsCommModemStatus = EnumGpsCommModemStatus.OFF;
                                    break;
                                case 0b0001:
                                    GpsCommModemStatus = EnumGpsCommModemStatus.GPS;
                                    break;
                                case 0b0010:
                                    GpsCommModemStatus = EnumGpsCommModemStatus.COMM_MODEM;
                                    break;
                                default:
                                    throw new DataException("Unexpected GpsCommModemStatus " + (sectorHeaderRaw[13] & 0b00110000) + " for DataType " + DataType);
                            }
                            break;
                    }
                    // Byte 10 holds the sample-rate code, read per type; the result is samples per
                    // second, since later code adds i / SampleRate seconds per sample.
                    switch (DataType)
                    {
                        case EnumDataType.VPAcc:
                            // Stored as rate minus one, so 0x07 gives 8; only 2, 4, 8, 16 or 32
                            // pass.
                            SampleRate = (ushort)(sectorHeaderRaw[10] + 1);
                            if (SampleRate != 2 && SampleRate != 4 && SampleRate != 8 && SampleRate != 16 && SampleRate != 32)
                            {
                                throw new DataException("Unexpected SampleRate " + sectorHeaderRaw[10] + " for DataType " + DataType);
                            }
                            break;
                        case EnumDataType.VMAcc:
                            switch (sectorHeaderRaw[10])
                            {
                                case 0x1:
                                    SampleRate = 10;
                                    break;
                                case 0x2:
                                    SampleRate = 25;
                                    break;
                                case 0x3:
                                    SampleRate = 50;
                                    break;
                                default:
                                    throw new DataException("Unexpected SampleRate " + sectorHeaderRaw[10] + " for DataType " + DataType);
                            }
                            break;
                        case EnumDataType.VMMag:
                            switch (sectorHeaderRaw[10])
                            {
                                case 0x1:
                                    // Uses the Resolution decoded above, so the width switch must
                                    // run before this one; each code gives half the 8-bit rate in
                                    // 16-bit mode, e.g. code 3 gives 25 instead of 50.
                                    SampleRate = (ushort)(Resolution == 0b01010101 ? 5 : 10);
                                    break;
                                case 0x2:
                                    SampleRate = (ushort)(Resolution == 0b01010101 ? 10 : 20);
                                    break;
                                case 0x3:
                                    SampleRate = (ushort)(Resolution == 0b01010101 ? 25 : 50);
                                    break;
                                default:
                                    throw new DataException("Unexpected SampleRate " + sectorHeaderRaw[10] + " for DataType " + DataType);
                            }
                            break;
                        case EnumDataType.VMPres:
                        case EnumDataType.VMLight:
                        case EnumDataType.VMTemp:
                            // Single-value sensors run at one sample per second; code 0 is the
                            // only value accepted.
                            if (sectorHeaderRaw[10] == 0)
                            {
                                SampleRate = 1;
                            }
                            else
                            {
                                throw new DataException("Unexpected SampleRate " + sectorHeaderRaw[10] + " for DataType " + DataType);
                            }
                            break;
                        case EnumDataType.VPMag:
                            // Same rate-minus-one encoding as VPAcc, but only 2 or 4 pass.
                            SampleRate = (ushort)(sectorHeaderRaw[10] + 1);
                            if (SampleRate != 2 && SampleRate != 4)
                            {
                                throw new DataException("Unexpected SampleRate " + sectorHeaderRaw[10] + " for DataType " + DataType);
                            }
                            break;
                        default:
                            throw new DataException("Unhandled DataType " + DataType);
                    }
                    // For VM types byte 13 is a decimal-packed version: 123 gives Major 1, Minor
                    // (123 - 100) / 10 = 2, Release 23 - 20 = 3.
                    if (DataType == EnumDataType.VMAcc || DataType == EnumDataType.VMMag || DataType == EnumDataType.VMPres || DataType == EnumDataType.VMLight || DataType == EnumDataType.VMTemp)
                    {

                        VertexMotionFirmwareVersion.Major = sectorHeaderRaw[13] / 100;
                        VertexMotionFirmwareVersion.Minor = (sectorHeaderRaw[13] - (VertexMotionFirmwareVersion.Major * 100)) / 10;
                        VertexMotionFirmwareVersion.Release = (sectorHeaderRaw[13] - VertexMotionFirmwareVersion.Major * 100) - VertexMotionFirmwareVersion.Minor * 10;
                    }
                    if (DataType == EnumDataType.VPAcc || DataType == EnumDataType.VPMag)
                    {
                        // The sbyte cast makes the byte signed before widening, so 0xF6 becomes
                        // -10.
                        Temperature = (sbyte)(sectorHeaderRaw[11]);
                    }
                }
                else
                {
                    LogHelper.Log.Info("Sector " + StoragePosition + "is filled up with FF. ");
                    HasValidHeader = false;
                }
            }
            catch (Exception e)
            {
                // Ends here for every DataException above as well as read errors; fields already
                // assigned keep their decoded values.
                LogHelper.Log.Error("Error in reading SectorHeader " + StoragePosition + ": " + e);
                HasValidHeader = false;
            }
            // Start time is the epoch plus whole seconds plus a sub-second part from the RTC
            // count, computed even when HasValidHeader is false.
            StartTime = Globals.Dt2000;
            StartTime = StartTime.AddSeconds(TimeSince2000);
            if (DataType == EnumDataType.VPAcc)
            {
                // VPAcc counts up at 32768 per second: a count of 16384 adds 0.5 s.
                StartTime = StartTime.AddSeconds(RTCClockCount / 32768.0);
            }
            else
            {
                // Other types count down from 1023 at 1024 per second: a count of 511 adds (1023 -
                // 511) / 1024 = 0.5 s.
                StartTime = StartTime.AddSeconds((1023 - RTCClockCount) / 1024.0);
            }
        }

        public DateTime StartTime { get; set; }
        public BinFile BinFile { get; set; }
        public uint TimeSince2000 { get; set; }
        public short RTCClockCount { get; set; }
        public ushort SampleRate { get; set; }
        public EnumDataType DataType { get; set; }
        public FwVersion VertexMotionFirmwareVersion { get; set; }
        public byte Resolution { get; set; }
        public EnumGpsCommModemStatus GpsCommModemStatus { get; set; }
        public short Temperature { get; set; }
        public uint StoragePosition { get; set; }
        public uint StorageAddress { get; set; }
        /// <summary>
        /// False when the sector is unwritten or any header check failed.
        /// </summary>
        public bool HasValidHeader { get; private set; }
        public int TimePosition { get; set; }

        /// <summary>
        /// Internal numbering, not the raw byte-12 codes; the constructor's switch maps between
        /// them.
        /// </summary>
        public enum EnumDataType
        {
            Undefined = 0,
            VPAcc = 1,
            VMAcc = 2,
            VMMag = 3,
            VMPres = 4,
            VMLight = 5,
            VMTemp = 6,
            VPMag = 7
        }

        /// <summary>
        /// These values are not the raw nibble values; the constructor's switch maps the nibble to
        /// a member.
        /// </summary>
        public enum EnumGpsCommModemStatus
        {
            GPS = 0b0,
            COMM_MODEM = 0b1,
            OFF = 0b10
        }

        /// <summary>
        /// Opens the file again by name, read-only with shared read, instead of using the
        /// constructor's stream; errors are logged and the lines built so far are returned, so an
        /// empty list can also mean a failure.
        /// </summary>
        public List<DataLine> GetDataLines()
        {
            List<DataLine> dataLines = new List<DataLine>();
            try
            {
                using (FileStream fs = File.Open(BinFile.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // 498 = 512-byte sector minus the 14-byte header; the payload starts right
                    // after the header.
                    byte[] rawData = new byte[498];
                    fs.Position = StorageAddress + 14;
                    fs.Read(rawData, 0, 498);
                    int dataLength = GetDataLength(DataType);
                    // Sample count uses integer division: 3-byte samples give 166, 6-byte 83,
                    // 2-byte 249; bytes that do not fill a whole sample are ignored.
                    for (int i = 0; i < 498 / dataLength; i++)
                    {
                        // Four 0xFF bytes at a sample's start mark the unwritten tail of a partly
                        // filled sector; the last slot is never probed, which keeps the four-byte
                        // probe inside the 498-byte buffer (for 2-byte samples the probe spans
                        // into the next sample).
                        if (i < (498 / dataLength) - 1)
                        {
                            if (rawData[dataLength * i] == 0xFF
                                && rawData[(dataLength * i) + 1] == 0xFF
                                && rawData[(dataLength * i) + 2] == 0xFF
                                && rawData[(dataLength * i) + 3] == 0xFF)
                            {
                                break;
                            }
                        }
                        // Each DataLine gets the decoded values, the sample's seconds since
                        // midnight of StartTime's day, and the sector's rate.
                        dataLines.Add(new DataLine(GetDataOfLine(rawData, i), GetSecondsSinceDayStart(i), SampleRate));

                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Log.Error("Error.\n\nError message: " + e.Message + "\nDetails:\n" + e.StackTrace);
            }
            return dataLines;
        }

        /// <summary>
        /// Appends one CSV line per sample and returns how many were appended; unlike GetDataLines
        /// it lets exceptions propagate. The dataType argument only decides the milliseconds
        /// column, while value formatting follows the sector's own DataType.
        /// </summary>
        internal uint RawData2StringBuilder(StringBuilder stringBuilder, bool exportVertexPlusTemperature, ExportViewModel.EnumFileSplitOptions splitOption, EnumDataType dataType)
        {
            // The current culture's list separator joins fields, e.g. ';' in cultures where ',' is
            // the decimal mark, and the F2/F3 values below use that culture too.
            string separator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            byte[] rawData = new byte[498];
            using (FileStream fs = File.Open(BinFile.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.Position = StorageAddress + 14;
                fs.Read(rawData, 0, 498);
            }
            uint count = 0;
            int dataLength = GetDataLength(DataType);
            for (int i = 0; i < 498 / dataLength; i++)
            {
                if (i < (498 / dataLength) - 1)
                {
                    if (rawData[dataLength * i] == 0xFF
                        && rawData[(dataLength * i) + 1] == 0xFF
                        && rawData[(dataLength * i) + 2] == 0xFF
                        && rawData[(dataLength * i) + 3] == 0xFF)
                    {
                        break;
                    }
                }
                // Sample i lies i / SampleRate seconds after StartTime; e.g. sample 5 at 10 per
                // second is 0.5 s later.
                DateTime currentTime = StartTime.AddSeconds(i / (float)SampleRate);

                string csvLine = "";
                // Yearly splits prefix MM/dd and monthly splits the day only; other options write
                // the time alone. The '/' in the format becomes the current culture's date
                // separator.
                if (splitOption == ExportViewModel.EnumFileSplitOptions.Yearly)
                    csvLine += currentTime.Date.ToString("MM/dd") + separator;
                else if (splitOption == ExportViewModel.EnumFileSplitOptions.Monthly)
                    csvLine += currentTime.Date.ToString("dd") + separator;
                csvLine += currentTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + separator;
                // Only the four three-axis types get a milliseconds column.
                if (dataType.Equals(EnumDataType.VPAcc) || dataType.Equals(EnumDataType.VMAcc) || dataType.Equals(EnumDataType.VMMag) || dataType.Equals(EnumDataType.VPMag))
                    csvLine += currentTime.Millisecond.ToString() + separator;

                // For VP types the array has a fourth temperature entry, but the CSV takes
                // temperature from the Temperature property, gated by exportVertexPlusTemperature.
                var lineData = GetDataOfLine(rawData, i);
                switch (DataType)
                {
                    case EnumDataType.VPAcc:
                        csvLine += lineData[0].ToString("F2") + separator + lineData[1].ToString("F2") + separator + lineData[2].ToString("F2");
                        if (exportVertexPlusTemperature)
                            csvLine += separator + Temperature.ToString();
                        break;
                    case EnumDataType.VPMag:
                        csvLine += lineData[0].ToString("F3") + separator + lineData[1].ToString("F3") + separator + lineData[2].ToString("F3");
                        if (exportVertexPlusTemperature)
                            csvLine += separator + Temperature.ToString();
                        break;
                    case EnumDataType.VMAcc:
                        csvLine += lineData[0].ToString("F2") + separator + lineData[1].ToString("F2") + separator + lineData[2].ToString("F2");
                        break;
                    case EnumDataType.VMMag:
                        csvLine += lineData[0].ToString("F3") + separator + lineData[1].ToString("F3") + separator + lineData[2].ToString("F3");
                        break;
                    case EnumDataType.VMPres:
                        csvLine += lineData[0].ToString("F3");
                        break;
                    case EnumDataType.VMLight:
                    case EnumDataType.VMTemp:
                        csvLine += lineData[0].ToString("F2");
                        break;
                }
                stringBuilder.AppendLine(csvLine);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Takes sample number line at offset line times the sample width and converts each axis;
        /// VP types return four values with temperature last, three-axis VM types three, and
        /// pressure, light and temperature one. Offsets must match GetDataLength, e.g. 16-bit VMMag
        /// sample 2 starts at byte 12.
        /// </summary>
        private double[] GetDataOfLine(byte[] rawData, int line)
        {
            double[] data = new double[4];
            switch (DataType)
            {
                case EnumDataType.VPAcc:
                    data[0] = RawData2Value(new byte[] { rawData[line * 3] });
                    data[1] = RawData2Value(new byte[] { rawData[(line * 3) + 1] });
                    data[2] = RawData2Value(new byte[] { rawData[(line * 3) + 2] });
                    data[3] = Temperature;
                    break;
                case EnumDataType.VPMag:
                    byte[] bytes1;
                    byte[] bytes2;
                    byte[] bytes3;
                    // Resolution 0 is the 16-bit form: two bytes per axis, six per sample.
                    if (Resolution == 0)
                    {
                        bytes1 = new byte[] { rawData[line * 6], rawData[(line * 6) + 1] };
                        bytes2 = new byte[] { rawData[(line * 6) + 2], rawData[(line * 6) + 3] };
                        bytes3 = new byte[] { rawData[(line * 6) + 4], rawData[(line * 6) + 5] };
                    }
                    else
                    {
                        bytes1 = new byte[] { rawData[line * 3] };
                        bytes2 = new byte[] { rawData[(line * 3) + 1] };
                        bytes3 = new byte[] { rawData[(line * 3) + 2] };
                    }
                    data[0] = RawData2Value(bytes1);
                    data[1] = RawData2Value(bytes2);
                    data[2] = RawData2Value(bytes3);
                    data[3] = Temperature;
                    break;
                case EnumDataType.VMAcc:
                    data = new double[3];
                    data[0] = RawData2Value(new byte[] { rawData[line * 3] });
                    data[1] = RawData2Value(new byte[] { rawData[(line * 3) + 1] });
                    data[2] = RawData2Value(new byte[] { rawData[(line * 3) + 2] });
                    break;
                case EnumDataType.VMMag:
                    byte[] bytes21;
                    byte[] bytes22;
                    byte[] bytes23;
                    // Same width split as VPMag but keyed on 85 instead of 0.
                    if (Resolution == 0b01010101) // 85, 16-Bit Resolution
                    {
                        bytes21 = new byte[] { rawData[line * 6], rawData[(line * 6) + 1] };
                        bytes22 = new byte[] { rawData[(line * 6) + 2], rawData[(line * 6) + 3] };
                        bytes23 = new byte[] { rawData[(line * 6) + 4], rawData[(line * 6) + 5] };
                    }
                    else
                    {
                        bytes21 = new byte[] { rawData[line * 3] };
                        bytes22 = new byte[] { rawData[(line * 3) + 1] };
                        bytes23 = new byte[] { rawData[(line * 3) + 2] };
                    }
                    data = new double[3];
                    data[0] = RawData2Value(bytes21);
                    data[1] = RawData2Value(bytes22);
                    data[2] = RawData2Value(bytes23);
                    break;
                case EnumDataType.VMPres:
                    data = new double[1];
                    // Pressure uses three bytes per sample, least significant first as
                    // RawData2Value assembles them.
                    data[0] = RawData2Value(new byte[] { rawData[line * 3], rawData[(line * 3) + 1], rawData[(line * 3) + 2] });
                    break;
                case EnumDataType.VMLight:
                case EnumDataType.VMTemp:
                    data = new double[1];
                    // Light and temperature use two bytes per sample, low byte first.
                    data[0] = RawData2Value(new byte[] { rawData[line * 2], rawData[(line * 2) + 1] });
                    break;
            }
            return data;
        }

        /// <summary>
        /// Converts one axis's bytes to a physical value from DataType and Resolution; any error,
        /// including an unhandled type, is rethrown as DataException with the inner exception text
        /// appended.
        /// </summary>
        private double RawData2Value(byte[] rawDataBytes)
        {
            try
            {
                double rawDataValue;
                switch (DataType)
                {
                    case EnumDataType.VPAcc:
                        // Signed 8-bit count times the file-wide factor
                        // SByte2VertexPlusSensorRange.
                        rawDataValue = (sbyte)rawDataBytes[0] * BinFile.SByte2VertexPlusSensorRange; // * Sensor range(global settings)
                        break;
                    case EnumDataType.VPMag:
                        // 8-bit form: count * 382.5 / 1000, e.g. 10 gives 3.825; 16-bit form:
                        // Int16 in machine byte order * 1.5 / 1000, e.g. 1000 gives 1.5.
                        rawDataValue = (Resolution == 1 ? (sbyte)rawDataBytes[0] * 382.5 : BitConverter.ToInt16(rawDataBytes, 0) * 1.5) / 1000; // Resolution... 8or16Bit
                        break;
                    case EnumDataType.VMAcc:
                        // Scale per count is Resolution * 7.815 / 1000 except range 16, which uses
                        // 187.58 rather than 125.04; e.g. range 2 and count 64 give 64 * 15.63 /
                        // 1000 = 1.00032.
                        rawDataValue = (sbyte)rawDataBytes[0] * (Resolution == 0b10000 ? 187.58 : Resolution * 7.815) / 1000; // Resolution 2,4,8,16
                        break;
                    case EnumDataType.VMMag:
                        // Resolution 255 is the 8-bit form; any other value (85) is read as
                        // 16-bit, with the same factors as VPMag.
                        rawDataValue = (Resolution == 0b11111111 ? (sbyte)rawDataBytes[0] * 382.5 : BitConverter.ToInt16(rawDataBytes, 0) * 1.5) / 1000; // Resolution... 8or16Bit
                        break;
                    case EnumDataType.VMPres:
                        // 24-bit unsigned little-endian count divided by 4096000; e.g. a count of
                        // 4096000 gives 1.0.
                        rawDataValue = ((rawDataBytes[2] << 16) | (rawDataBytes[1] << 8) | rawDataBytes[0]) / 4096000.0; // Pa
                        break;
                    case EnumDataType.VMLight:
                        // The word splits into a 4-bit exponent (bits 12-15) and an 8-bit mantissa
                        // from bits 8-11 and 0-3; e.g. 0x1203 gives exponent 1, mantissa 0x23 =
                        // 35, value 2 * 35 * 0.045 = 3.15.
                        int j = ((((rawDataBytes[1] << 8) | rawDataBytes[0]) & 0xF000) >> 12);
                        int s = ((((rawDataBytes[1] << 8) | rawDataBytes[0]) & 0xF00) >> 4) + (((rawDataBytes[1] << 8) | rawDataBytes[0]) & 0xF);
                        rawDataValue = Math.Pow(2, j) * s * 0.045; // Lux
                        break;
                    case EnumDataType.VMTemp:
                        // Unsigned 16-bit word mapped linearly: 0 gives -46.85, 32768 gives 87.86
                        // - 46.85 = 41.01.
                        rawDataValue = 175.72 * ((rawDataBytes[1] << 8) | rawDataBytes[0]) / 65536 - 46.85; // °C
                        break;
                    default:
                        throw new ArgumentException("No expected DataType " + DataType);
                }
                return rawDataValue;
            }
            catch (Exception ex)
            {
                throw new DataException("Error in converting raw data to real value!" + ex);
            }
        }

        /// <summary>
        /// Seconds since midnight of StartTime's date plus i / SampleRate; e.g. 00:01:30.25 with
        /// sample 4 at 8 per second gives 90.25 + 0.5 = 90.75. Values above 86400 appear when
        /// samples run past midnight.
        /// </summary>
        private double GetSecondsSinceDayStart(int i)
        {
            return new TimeSpan(StartTime.Ticks - StartTime.Date.Ticks).TotalSeconds + i / (double)SampleRate;
        }

        /// <summary>
        /// Bytes per sample, which must agree with the offsets in GetDataOfLine; it reads
        /// Resolution, so it only means something after the constructor decoded the header.
        /// </summary>
        private int GetDataLength(EnumDataType enumDataType)
        {
            switch (enumDataType)
            {
                case EnumDataType.VPAcc:
                case EnumDataType.VMAcc:
                case EnumDataType.VMPres:
                    return 3;
                case EnumDataType.VMMag:
                    return 3 * (Resolution == 0b01010101 ? 2 : 1);
                case EnumDataType.VPMag:
                    return 3 * (Resolution == 0 ? 2 : 1);
                case EnumDataType.VMLight:
                case EnumDataType.VMTemp:
                    return 2;
                default:
                    throw new ArgumentException("Unexpected DataType: " + enumDataType);
            }
        }
    }
}
