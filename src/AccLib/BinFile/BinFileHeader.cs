/*
 * Parses the first 512-byte block of a log file into device ID, firmware version, sensor range,
 * temperature mode or data type, with a layout chosen by device type. A VertexPlus header counts
 * as present only when the block starts with 14 bytes of 0xFF. A VertexMotion header is always
 * taken as present.
 */
using System;
using System.Data;
using System.IO;

namespace AccLib
{
    public class BinFileHeader
    {
        public BinFileHeader(FileStream fs, BinFile.EnumDeviceType deviceType)
        {
            try
            {
                byte[] bTemp = new byte[512];
                // Seeks to zero whatever position the caller left, so the first block is always
                // the one parsed.
                fs.Position = 0;
                fs.Read(bTemp, 0, 512);
                switch (deviceType)
                {
                    case BinFile.EnumDeviceType.VertexPlus:
                        HeaderFound = true;
                        for (int i = 0; i < 14; i++)
                        {
                            // Any byte other than 0xFF among the first 14 means the file starts
                            // with data, and the other fields keep their defaults.
                            if (bTemp[i] == 0xFF) continue;
                            else
                            {
                                LogHelper.Log.Info("No VertexPlus file header found");
                                HeaderFound = false;
                                break;
                            }
                        }
                        if (!HeaderFound)
                            break;
                        LogHelper.Log.Info("Read File Header");
                        FwVersion = new FwVersion();
                        // The four bytes are reversed before conversion, so on a little-endian
                        // machine byte 508 is the most significant and the ID is stored
                        // big-endian.
                        DeviceID = BitConverter.ToUInt32(new byte[] { bTemp[511], bTemp[510], bTemp[509], bTemp[508] }, 0);
                        FwVersion.Release = bTemp[507];
                        FwVersion.Minor = bTemp[506];
                        FwVersion.Major = bTemp[505];
                        // Fields are read backwards from the end of the block, and byte 504 is not
                        // read.
                        VertexPlusSensorRange = bTemp[503];
                        TemperatureMode = bTemp[502];
                        break;
                    case BinFile.EnumDeviceType.VertexMotion:
                        // No marker is checked for VertexMotion, so BinFile always excludes the
                        // first block from the sector count.
                        HeaderFound = true;
                        DeviceID = BitConverter.ToUInt32(new byte[] { bTemp[14], bTemp[15], bTemp[16], bTemp[17] }, 0);
                        // Each data type is a single bit value; combinations or any other value
                        // throw.
                        switch (bTemp[18])
                        {
                            case 1: DataType = DataSector.EnumDataType.VMAcc; break;
                            case 2: DataType = DataSector.EnumDataType.VMMag; break;
                            case 4: DataType = DataSector.EnumDataType.VMPres; break;
                            case 8: DataType = DataSector.EnumDataType.VMLight; break;
                            case 16: DataType = DataSector.EnumDataType.VMTemp; break;
                            default: throw new DataException("Unexpected DataType " + bTemp[18] + " in header");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so a bad header aborts BinFile construction.
                LogHelper.Log.Error("Error in reading File Header: " + ex);
                throw;
            }
        }


        public bool HeaderFound { get; set; }
        public uint DeviceID { get; set; }
        public byte VertexPlusSensorRange { get; set; }
        public byte TemperatureMode { get; set; }
        public FwVersion FwVersion { get; set; }
        public DataSector.EnumDataType DataType { get; set; }
    }

    public class FwVersion
    {
        public int Release { get; set; }
        public int Minor { get; set; }
        public int Major { get; set; }

        public override String ToString()
        {
            // Major 2, Minor 1 and Release 0 give "2.1.0".
            return Major + "." + Minor + "." + Release;
        }

    }
}
