/*
 * Loads a logger binary file as a list of 512-byte data sectors. The constructor detects the
 * device type from the first bytes and parses the header block. It then builds one DataSector for
 * each remaining 512-byte block, drops sectors with invalid headers and numbers the rest by
 * position. For VertexPlus files it also sorts the sectors by start time and determines the sensor
 * range. GetFirstSectorsOfTimeSplits works on that filtered list and depends on each sector's
 * TimePosition matching its index.
 */
using AccLib.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;

namespace AccLib
{
    public class BinFile
    {
        /// <summary>
        /// creates a binfile object containing the logdata
        /// </summary>
        public BinFile(string openFilePath, int numOfBinFiles = 1, Progress<double> progress = null)
        {
            // The stream is read-only with read sharing, and every read during construction
            // happens inside this block, so the file is open only while the object is built.
            using (System.IO.FileStream fs = File.Open(openFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {

                FileName = openFilePath;
                // The device type is found first because BinFileHeader picks its layout from it;
                // BinFileHeader seeks back to position zero itself.
                DeviceType = GetDeviceType(fs);

                BinFileHeader = new BinFileHeader(fs, DeviceType);

                // With a header, the first 512-byte block is not a data sector: a 1536-byte file
                // gives 2 sectors with a header and 3 without one.
                int numberOfSectors = (int)(fs.Length / 512 - (BinFileHeader.HeaderFound ? 1 : 0));
                // Comparing the fractional quotient rejects sizes that are not whole multiples of
                // 512: 1600 bytes without a header gives 3.125 against 3, so it throws.
                if (fs.Length / 512.0 - (BinFileHeader.HeaderFound ? 1 : 0) != numberOfSectors)
                    throw new DataException("Unexpected file size: " + fs.Length + " (should be dividable by 512)");

                DataSectors = new List<DataSector>();
                for (uint i = 0; i < numberOfSectors; i++)
                {
                    DataSectors.Add(new DataSector(i, this, fs));

                    // Requiring at least 64 sectors guards the modulo, since numberOfSectors / 64
                    // would otherwise be zero, so smaller files report nothing here. Each report
                    // carries 90/64 divided by the file count. With 128 sectors it reports at i =
                    // 2, 4, ... 126, which is 63 reports and about 88.6 for a single file.
                    if ((numberOfSectors >= 64) && (i % (numberOfSectors / 64) == 0) && (progress != null) && (i!=0))
                        ((IProgress<double>)progress).Report((1.0 / 64) / numOfBinFiles * 90);
                }

                if (DeviceType == EnumDeviceType.VertexPlus)
                {
                    // BinFileHeader never sets DataType for VertexPlus, so it is taken from the
                    // first sector as read, before filtering, and a mismatch throws; this indexes
                    // DataSectors[0], so the file needs at least one sector.
                    if (BinFileHeader.DataType == DataSector.EnumDataType.Undefined)
                        BinFileHeader.DataType = DataSectors[0].DataType;
                    else if (BinFileHeader.DataType != DataSectors[0].DataType)
                        throw new DataException("Datatype in binfile header does not match with datatype in sector");
                }

                // Filtering and sorting must come before the sensor-range scan, which indexes into
                // the middle of the filtered list.
                SortAndFilterDataSectors();
                if (progress != null) ((IProgress<double>)progress).Report(10.0 / numOfBinFiles);

                if (DeviceType == EnumDeviceType.VertexPlus)
                {
                    GetVertexPlusSensorRange(fs);
                    // Dividing the range by 128 converts a raw signed byte into sensor units; with
                    // range 4, one count is 0.03125.
                    SByte2VertexPlusSensorRange = VertexPlusSensorRange / 128.0f; 
                }
            }
        }


        private EnumDeviceType GetDeviceType(FileStream fs)
        {
            try
            {
                EnumDeviceType deviceType;
                byte[] Hdr_Str = new byte[15];
                // Only the first 13 of the 15 bytes are compared, and the position left here does
                // not matter because BinFileHeader seeks back to zero.
                fs.Read(Hdr_Str, 0, 15);
                System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                // Any other text, including a file too short to fill the buffer, is treated as
                // VertexPlus, so Unknown is never returned.
                if (ascii.GetString(Hdr_Str, 0, 13).Equals("VERTEX LOGGER") || ascii.GetString(Hdr_Str, 0, 13).Equals("VERTEX MOTION"))
                    deviceType = EnumDeviceType.VertexMotion;
                else
                    deviceType = EnumDeviceType.VertexPlus;
                return deviceType;
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown unchanged, so construction aborts.
                LogHelper.Log.Error("Error in getting DeviceType: " + ex);
                throw;
            }
        }

        private void GetVertexPlusSensorRange(FileStream fs)
        {
            // 4 remains the result when there is no header and no sector matches, including lists
            // shorter than four sectors, where the scan loop never runs.
            VertexPlusSensorRange = 4; // default value
            if (BinFileHeader.HeaderFound)
            {
                // The header byte is used as is, with no check against 2, 4 or 8.
                VertexPlusSensorRange = BinFileHeader.VertexPlusSensorRange;
                LogHelper.Log.Info("Sensor range was estimated from file header.");
            }
            else
            { // Get VertexPlusSensorRange
                int i = 0;
                bool sensorRangeFound = false;
                // Up to a quarter of the sectors are scanned, starting at the middle of the list,
                // so index Count/2 + i stays below three quarters of Count and within range.
                while (i < DataSectors.Count / 4 && !sensorRangeFound)
                {
                    byte[] bData = new byte[498];
                    // Skips the first 14 bytes of the sector and reads the remaining 498 as 166
                    // groups of three signed bytes.
                    fs.Position = DataSectors[DataSectors.Count / 2 + i].StorageAddress + 14;
                    fs.Read(bData, 0, 498);
                    List<double> list = new List<double>();
                    int j = 0;
                    // A group of three 0xFF bytes ends the samples early; each magnitude is the
                    // Euclidean length of the three signed values, e.g. (16, 0, 0) gives 16.
                    while (j < 166 && !(bData[3 * j] == 255 && bData[3 * j + 1] == 255 && bData[3 * j + 2] == 255))
                    { list.Add(Math.Sqrt(((sbyte)bData[3 * j]) * ((sbyte)bData[3 * j]) + ((sbyte)bData[3 * j + 1]) * ((sbyte)bData[3 * j + 1]) + ((sbyte)bData[3 * j + 2]) * ((sbyte)bData[3 * j + 2]))); j++; }
                    double mean = list.DefaultIfEmpty().Average();
                    // Only sectors whose 166 groups are all filled are judged; a partly filled
                    // sector is skipped and the next one tried.
                    if (j == 166)
                    {
                        // Each window brackets 128 divided by the range: 16 for 8, 32 for 4, 64
                        // for 2. A mean outside every window keeps the search going.
                        if (mean > 12 && mean < 20) { sensorRangeFound = true; VertexPlusSensorRange = 8; }
                        else if (mean > 23 && mean < 41) { sensorRangeFound = true; VertexPlusSensorRange = 4; }
                        else if (mean > 48 && mean < 80) { sensorRangeFound = true; VertexPlusSensorRange = 2; }
                        if (sensorRangeFound)
                        {
                            LogHelper.Log.Info("Sensor range was estimated from sector at address" +
                                DataSectors[DataSectors.Count / 2 + i].StorageAddress + " \nstarting at " + DataSectors[DataSectors.Count / 2 + i].StartTime +
                                "\n after " + i + " retries. ");
                        }
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Sorts data sectors, removes data sectors with invalid headers and sets Timepositions
        /// </summary>
        public void SortAndFilterDataSectors()
        {
            // Throw out every sector with invalid header
            InvalidDataSectors = 0;
            // The index advances only when nothing is removed, because RemoveAt shifts the next
            // sector into position i.
            for (int i = 0; i < DataSectors.Count;)
                if (DataSectors[i].HasValidHeader == false)
                {
                    DataSectors.RemoveAt(i);
                    // Only sectors removed by this call are counted, so a repeated call finds none
                    // and leaves zero.
                    InvalidDataSectors++;
                }
                else
                    i++;

            // Only VertexPlus sectors are sorted by start time; VertexMotion sectors keep their
            // file order.
            if (DeviceType == EnumDeviceType.VertexPlus)
                DataSectors = DataSectors.OrderBy(o => o.StartTime).ToList();
            for (int i = 0; i < DataSectors.Count; i++)
            {
                // TimePosition equals the list index, and GetFirstSectorsOfTimeSplits uses it to
                // find a chosen sector again.
                DataSectors[i].TimePosition = i;
            }

        }

        /// <summary>
        /// Returns the first data sector of every day, month or year, depending on the split option
        /// </summary>
        public List<DataSector> GetFirstSectorsOfTimeSplits(ExportViewModel.EnumFileSplitOptions fileSplitOption)
        {
            List<DataSector> firstSectors = new List<DataSector>();

            // An empty sector list yields an empty result.
            if (DataSectors.Count > 0)
            {
                firstSectors.Add(DataSectors[0]);

                for (int i = 0; i < DataSectors.Count; i++)
                {
                    // The last chosen sector is found again through its TimePosition, so the list
                    // must be unchanged since SortAndFilterDataSectors, and sectors are assumed to
                    // be in ascending time.
                    DateTime lastSplitDay = DataSectors[firstSectors[firstSectors.Count - 1].TimePosition].StartTime.Date;

                    // Any other split option adds nothing beyond the first sector.
                    switch (fileSplitOption)
                    {
                        case ExportViewModel.EnumFileSplitOptions.Daily:
                            // A sector starts a new split once its date reaches the day after the
                            // last split day, so a gap of several days still starts just one
                            // split.
                            if (DataSectors[i].StartTime.Date >= lastSplitDay.AddDays(1))
                                firstSectors.Add(DataSectors[i]);
                            break;
                        case ExportViewModel.EnumFileSplitOptions.Monthly:
                            DateTime nextMonth = lastSplitDay.AddMonths(1);
                            // The threshold is the first of the month after the last split: a
                            // split on the 15th waits for the 1st of the next month, not the 15th.
                            DateTime firstDayOfNextMonth = new DateTime(nextMonth.Year, nextMonth.Month, 1, 0, 0, 0, nextMonth.Kind);
                            if (DataSectors[i].StartTime.Date >= firstDayOfNextMonth)
                                firstSectors.Add(DataSectors[i]);
                            break;
                        case ExportViewModel.EnumFileSplitOptions.Yearly:
                            DateTime nextYear = lastSplitDay.AddYears(1);
                            // In the same way, the threshold is January 1 of the year after the
                            // last split.
                            DateTime firstDayOfNextYear = new DateTime(nextYear.Year, 1, 1, 0, 0, 0, nextYear.Kind);
                            if (DataSectors[i].StartTime.Date >= firstDayOfNextYear)
                                firstSectors.Add(DataSectors[i]);
                            break;
                    }
                }
            }

            return firstSectors;
        }

        /// <summary>
        /// Lists each calendar day between the first and last entries of FirstSectorsOfDay that has
        /// no entry. FirstSectorsOfDay is not set in this class and must be assigned first, with
        /// one sector per day in ascending date order; otherwise the inner loop never reaches a
        /// matching date.
        /// </summary>
        public void LoadDaysWithoutData()
        {
            DaysWithoutData = new ObservableCollection<DateTime>();

            if (FirstSectorsOfDay.Count > 0)
            {
                DateTime currentDay = FirstSectorsOfDay[0].StartTime.Date;

                foreach (DataSector d in FirstSectorsOfDay)
                {
                    // Entries on days 1, 2 and 5 add days 3 and 4; after each match, currentDay
                    // steps one day past it.
                    while (currentDay.Date != d.StartTime.Date)
                    {
                        DaysWithoutData.Add(currentDay.Date);
                        currentDay = currentDay.AddDays(1);
                    }

                    currentDay = currentDay.AddDays(1);
                }
            }
        }


        public EnumDeviceType DeviceType { get; set; }   
        public BinFileHeader BinFileHeader { get; set; }
        public List<DataSector> DataSectors { get; set; } // all valid data sectors
        public List<DataSector> FirstSectorsOfDay { get; set; }
        public string FileName { get; set; }
        public short VertexPlusSensorRange { get; set; } // sensor range +-
        internal float SByte2VertexPlusSensorRange { get; set; } // 8bit max value converted to sensor range
        public int InvalidDataSectors { get; private set; } // number of sectors with an invalid header
        /// <summary>
        /// Replaced by a new collection on each LoadDaysWithoutData call.
        /// </summary>
        public ObservableCollection<DateTime> DaysWithoutData { get; set; }
        


        /// <summary>
        /// GetDeviceType never produces Unknown.
        /// </summary>
        public enum EnumDeviceType
        {
            Unknown,
            VertexPlus,
            VertexMotion
        }
    }
}
