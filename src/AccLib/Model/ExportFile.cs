/*
 * Writes one CSV export for a group of data sectors. The object's position among the view model's
 * export files decides where its range of days ends. Export2Csv first builds the target path and
 * folders and writes the header. It then either walks calendar days through SelectedDay for
 * processed or activity data, or walks the bin file's sectors for raw data. Output is added with
 * File.AppendAllText. When the Excel-optimized option is on, a row counter starts a new numbered
 * part file with its own header. GetCsvPath must run before CreateFileWithHeader, because the
 * header is appended at CsvPath.
 */
using AccLib.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;


namespace AccLib.Model
{
    public class ExportFile
    {
        #region Constructor

        /// <summary>
        /// Supplies every export setting, the list of all export files and the device type; these
        /// are read from it each time they are used.
        /// </summary>
        private readonly MainWindowViewModel _vm;
        /// <summary>
        /// firstSectors needs at least one entry: the first sector gives BinFile, the start date
        /// used in folder and file names, and the raw starting sector index. position is this
        /// object's index in ExportVm.ExportFiles.
        /// </summary>
        public ExportFile(MainWindowViewModel vm, List<DataSector> firstSectors, int position)
        {
            _vm = vm;
            FirstSectors = firstSectors;
            Position = position;
            BinFile = firstSectors[0].BinFile;
        }


        public BinFile BinFile { get; set; }


        public List<DataSector> FirstSectors { get; set; }
        public int Position { get; set; }

        #endregion


        #region Public 
        /// <summary>
        /// When it finishes, it reports 100 divided by the number of export files, so the reports
        /// from all files add up to 100. The report is skipped when progress is null.
        /// </summary>
        public void Export2Csv(Progress<double> progress)
        {
            GetCsvPath();
            CreateFileWithHeader();

            // Starts at 2 to count the device line and the column line written by
            // CreateFileWithHeader. The count only matters for splitting into parts.
            uint exportedLinesCount = 2; //Filesize not limited by Csv but Excel


            if (_vm.ExportVm.IsProcessedDataExported || _vm.ExportVm.IsActivityDataExported)
            {//No rawdata should be exported

                //Find first day to be exported
                DateTime currentDay = _vm.DateOfFirstData.Date;
                // Steps forward from the first recorded day until a day falls inside the chosen
                // export dates. When IsExportTimeSpan is off, the first day is accepted at once.
                while (!CurrentDayIsInExportTimeSpan(currentDay))
                    currentDay = currentDay.AddDays(1);

                //Find first day to be exported in file
                while (currentDay.Date < FirstSectors[0].StartTime.Date)
                    currentDay = currentDay.AddDays(1);

                //export data between start of File and End of FileTimeSpan
                while (DayIsBetweenFileStartAndEnd(currentDay))
                {
                    // Each day gets a fresh SelectedDay, which loads that day from the bin files
                    // and formats its rows.
                    var selectedDay = new SelectedDay(_vm);
                    selectedDay.Date = currentDay;

                    selectedDay.GetDataFromBinFiles(true);

                    // If both the processed and the activity flags are set, only processed data is
                    // written.
                    if (_vm.ExportVm.IsProcessedDataExported)
                        File.AppendAllText(CsvPath, selectedDay.ProcessedData2StringBuilder().ToString());

                    else if (_vm.ExportVm.IsActivityDataExported)
                        File.AppendAllText(CsvPath, selectedDay.ActivityData2StringBuilder().ToString());

                    exportedLinesCount += selectedDay.ExportedLinesCount;
                    // Splits early enough that a further full day of one-second rows still fits in
                    // the sheet. Once the count reaches MaxRowsInExcelSheet minus SecondsInDay,
                    // the next day goes to a new part.
                    if (exportedLinesCount >= Globals.MaxRowsInExcelSheet - Globals.SecondsInDay && _vm.ExportVm.IsExportExcelOptimized == true)
                    {
                        FileNumber++;
                        // Replaces the last seven characters, which are the three-digit part
                        // number and .csv. For example, ...-Part000.csv becomes ...-Part001.csv
                        // after FileNumber goes from 0 to 1.
                        CsvPath = CsvPath.Remove(CsvPath.Length - 7) + FileNumber.ToString("D3") + ".csv";
                        CreateFileWithHeader();
                        // Reset to 2 because the new part begins with its own two header lines.
                        exportedLinesCount = 2;
                    }

                    currentDay = currentDay.AddDays(1);
                }
            }
            else if (_vm.ExportVm.IsRawDataExported)
            {
                //No Motion and Activity Data should be exported
                DateTime firstDayInTimeSplit = BinFile.DataSectors[FirstSectors[0].TimePosition].StartTime.Date;

                LogHelper.Log.Info("Export of TimeSpan starting with " + firstDayInTimeSplit.Date.ToString());

                // Raw export starts at the first sector's TimePosition index. The day of that
                // sector sets which day, month or year this file covers.
                int sectorNum = FirstSectors[0].TimePosition;

                // Rows are collected in a buffer with room for 8388608 characters, so the file is
                // written in large chunks rather than once per sector.
                var sb = new StringBuilder(8388608);

                //Find first sector to be exported
                while (sectorNum < BinFile.DataSectors.Count && !SectorIsInExportTimeSpan(sectorNum))
                    sectorNum++;

                // The loop stops at the end of the sector list, at the first sector outside this
                // file's day, month or year, or at the first sector whose date is outside the
                // export range.
                while (sectorNum < BinFile.DataSectors.Count &&
                    SectorIsInTimeSplit(sectorNum, firstDayInTimeSplit) &&   //original Datafiles are earlier
                    SectorIsInExportTimeSpan(sectorNum))                           //Timewindow selection
                {
                    // Appends this sector's rows to sb and returns how many were added, which
                    // feeds the row count.
                    exportedLinesCount += BinFile.DataSectors[sectorNum].RawData2StringBuilder(sb,
                            _vm.ExportVm.IsTemperatureExported, _vm.ExportVm.FileSplitOption,
                            BinFile.BinFileHeader.DataType);
                    sectorNum++;

                    //Split files to match maximum size of .xls file
                    //file split (only for .xls since .csv can be infinite lines
                    //Some Dataline lines have to be left due to inaccuracy of SampleCount of first line
                    if (exportedLinesCount >= Globals.MaxRowsInExcelSheet - 166 &&
                        _vm.ExportVm.IsExportExcelOptimized == true)
                    {
                        // The buffer is flushed to the current part before CsvPath changes, so
                        // these rows stay in the part they were counted for.
                        File.AppendAllText(CsvPath, sb.ToString());
                        sb.Clear();
                        FileNumber++;
                        CsvPath = CsvPath.Remove(CsvPath.Length - 7) + FileNumber.ToString("D3") + ".csv";
                        CreateFileWithHeader();
                        exportedLinesCount = 2;
                    }
                    //Write to file when chunk becomes to big
                    else if (sb.Length > 8000000)
                    {
                        // Otherwise the buffer is flushed once it passes 8,000,000 characters,
                        // which is below its starting capacity.
                        File.AppendAllText(CsvPath, sb.ToString());
                        sb.Clear();
                    }
                }//while sector

                // Writes the rows left after the last sector; setting Capacity to zero afterwards
                // releases the large buffer.
                File.AppendAllText(CsvPath, sb.ToString());
                sb.Clear();
                sb.Capacity = 0;
            }

            (progress as IProgress<double>)?.Report(100.0 / _vm.ExportVm.ExportFiles.Count);
        }

        #endregion
        #region Private
        /// <summary>
        /// CsvPath is set by GetCsvPath and rewritten at each part split. FileNumber starts at 0
        /// and only increases.
        /// </summary>
        private string CsvPath { get; set; }
        private int FileNumber { get; set; }

        /// <summary>
        /// Builds ExportPath\ActivityData_ or MotionData_ followed by the first bin file's device
        /// ID. Raw VertexMotion data adds a sensor subfolder, and then year, month and day folders
        /// follow as the split option requires. For example, Daily for day 5 of March in year Y,
        /// when Excel-optimized, gives ...\Y\03 Mar\05\Y-03-05-Part000.csv.
        /// </summary>
        private void GetCsvPath()
        {

            string csvDir = _vm.ExportVm.ExportPath;

            if (_vm.ExportVm.IsActivityDataExported)
                csvDir += "\\" + "ActivityData_" + _vm.BinFiles[0].BinFileHeader.DeviceID.ToString(); //first device for filename;
            else
                csvDir += "\\" + "MotionData_" + _vm.BinFiles[0].BinFileHeader.DeviceID.ToString(); //first device for filename;

            if (_vm.ExportVm.IsRawDataExported && _vm.DeviceType == AccLib.BinFile.EnumDeviceType.VertexMotion)
            {
                switch (BinFile.BinFileHeader.DataType)
                {
                    case DataSector.EnumDataType.VMAcc: csvDir += "\\Acceleration"; break;
                    case DataSector.EnumDataType.VMMag: csvDir += "\\Magnetic"; break;
                    case DataSector.EnumDataType.VMTemp: csvDir += "\\Temperature"; break;
                    case DataSector.EnumDataType.VMPres: csvDir += "\\Pressure"; break;
                    case DataSector.EnumDataType.VMLight: csvDir += "\\Light"; break;
                }
            }

            csvDir += "\\" + FirstSectors[0].StartTime.Year.ToString();

            // Yearly stops after the year folder, Monthly adds the month folder and Daily also
            // adds the day folder. Any other option throws before a directory is created.
            if (_vm.ExportVm.FileSplitOption != ViewModels.ExportViewModel.EnumFileSplitOptions.Yearly)
            {
                // With the invariant culture, "MM MMM" gives names like "03 Mar", so the folders
                // sort by month number.
                csvDir += "\\" + FirstSectors[0].StartTime.ToString("MM MMM", CultureInfo.InvariantCulture);

                if (_vm.ExportVm.FileSplitOption != ViewModels.ExportViewModel.EnumFileSplitOptions.Monthly)
                {
                    csvDir += "\\" + FirstSectors[0].StartTime.Day.ToString("D2");

                    if (_vm.ExportVm.FileSplitOption != ViewModels.ExportViewModel.EnumFileSplitOptions.Daily)
                        throw new Exception("Unexpected export split option!");
                }
            }

            // Creates every missing folder on the path and does nothing for folders that already
            // exist.
            Directory.CreateDirectory(csvDir);

            CsvPath = csvDir + "\\";
            CsvPath += GetDateForHeader();

            //FileTimeSpan of Excel 2003 only 65000 lines, therefore split optimized for excel files
            if (_vm.ExportVm.IsExportExcelOptimized)
                CsvPath += "-" + "Part" + FileNumber.ToString("D3") + ".csv";
            else
                CsvPath += ".csv";
        }

        /// <summary>
        /// Formats the first sector's start as yyyy, yyyy-MM or yyyy-MM-dd to match the split
        /// option. The result is used both in the file name and in the header's Date field.
        /// </summary>
        private string GetDateForHeader()
        {
            switch (_vm.ExportVm.FileSplitOption)
            {
                case ExportViewModel.EnumFileSplitOptions.Yearly: return FirstSectors[0].StartTime.ToString("yyyy");
                case ExportViewModel.EnumFileSplitOptions.Monthly: return FirstSectors[0].StartTime.ToString("yyyy-MM");
                case ExportViewModel.EnumFileSplitOptions.Daily: return FirstSectors[0].StartTime.ToString("yyyy-MM-dd");
                default: throw new Exception("Unexpected FileSplitOption");
            }
        }

        /// <summary>
        /// Appends a device line and a column line at CsvPath. Columns are joined with the current
        /// culture's list separator, so a culture whose separator is ";" gets ";"-separated
        /// columns.
        /// </summary>
        private void CreateFileWithHeader()
        {
            //for german excel
            string sep = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator;
            // The device line is written only when a bin file header exists. It shows FwVersion
            // for VertexPlus and the first sector's firmware otherwise, plus the expected sensor
            // range only for VertexPlus.
            var sb = new StringBuilder();

            //BinFileHeader could not be read in import process
            if (BinFile.BinFileHeader != null)
                sb.AppendLine("DeviceID: " + BinFile.BinFileHeader.DeviceID.ToString() + sep + "Firmware: "
                    + (_vm.DeviceType.Equals(AccLib.BinFile.EnumDeviceType.VertexPlus) ? BinFile.BinFileHeader.FwVersion : BinFile.DataSectors[0].VertexMotionFirmwareVersion)
                    + sep + ((_vm.DeviceType.Equals(AccLib.BinFile.EnumDeviceType.VertexPlus)) ? "Expected SensorRange: +/-" + BinFile.VertexPlusSensorRange.ToString() + "g" : "")
                    + sep + "Date: " + GetDateForHeader());

            string header = "";
            // Yearly files start with a month/day column and Monthly files with a day column,
            // because the date-time column alone does not say which day a row belongs to.
            if (_vm.ExportVm.FileSplitOption == ViewModels.ExportViewModel.EnumFileSplitOptions.Yearly)
                header += "UTC Date[mm/dd]" + sep;
            else if (_vm.ExportVm.FileSplitOption == ViewModels.ExportViewModel.EnumFileSplitOptions.Monthly)
                header += "UTC Date[dd]" + sep;

            header += "UTC DateTime";

            // A Milliseconds column is added only for raw acceleration or magnetic data.
            if (_vm.ExportVm.IsRawDataExported &&
                (BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VMAcc) ||
                BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VPAcc) ||
                BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VPMag) ||
                BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VMMag)))
                header += sep + "Milliseconds";


            // Processed columns follow the chosen flags in a fixed order. For raw data, a flag
            // also needs the bin file's data type to match.
            if (_vm.ExportVm.IsProcessedDataExported)
            {
                if (_vm.ExportVm.IsAccXYZExported) header += sep + "Acc X [g]" + sep + "Acc Y [g]" + sep + "Acc Z [g]";
                if (_vm.ExportVm.IsAccAbsoluteExported) header += sep + "Acc Absolute [g]";
                if (_vm.ExportVm.IsAccVarianceExported) header += sep + "Acc Variance [g^2]";

                if (_vm.ExportVm.IsMagXYZExported) header += sep + "Mag X [G]" + sep + "Mag Y [G]" + sep + "Mag Z [G]";
                if (_vm.ExportVm.IsMagAbsoluteExported) header += sep + "Mag Absolute [G]";
                if (_vm.ExportVm.IsMagVarianceExported) header += sep + "Mag Variance [G^2]";

                if (_vm.ExportVm.IsTemperatureExported) header += sep + "Temperature [Celsius]";
                if (_vm.ExportVm.IsPressureExported) header += sep + "Pressure [bar]";
                if (_vm.ExportVm.IsLightExported) header += sep + "Light [Lux]";
            }
            else if (_vm.ExportVm.IsRawDataExported)
            {
                if (_vm.ExportVm.IsAccXYZExported && (BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VMAcc)
                    || BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VPAcc)))
                    header += sep + "Acc X [g]" + sep + "Acc Y [g]" + sep + "Acc Z [g]";

                if (_vm.ExportVm.IsMagXYZExported && (BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VMMag) ||
                    BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VPMag)))
                    header += sep + "Mag X [G]" + sep + "Mag Y [G]" + sep + "Mag Z [G]";

                // Temperature is exported with VertexPlus acceleration and magnetic files as well
                // as with VertexMotion temperature files.
                if (_vm.ExportVm.IsTemperatureExported && (BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VMTemp)
                    || BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VPAcc) ||
                    BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VPMag)))
                    header += sep + "Temperature [Celsius]";

                if (_vm.ExportVm.IsPressureExported && (BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VMPres)))
                    header += sep + "Pressure [bar]";

                if (_vm.ExportVm.IsLightExported && (BinFile.BinFileHeader.DataType.Equals(DataSector.EnumDataType.VMLight)))
                    header += sep + "Light [Lux]";
            }
            else if (_vm.ExportVm.IsActivityDataExported)
            {
                // Activity columns are always three axes, each in the range 0 to 255.
                header += sep + "Activity X[0..255]" + sep + "Activity Y[0..255]" + sep + "Activity Z[0..255]";
            }

            sb.AppendLine(header);
            File.AppendAllText(CsvPath, sb.ToString());
        }

        /// <summary>
        /// Compares the sector's start with the split's first day at the level the split option
        /// sets: same day and year, same month and year, or same year. Any other option yields
        /// false.
        /// </summary>
        private bool SectorIsInTimeSplit(int sectorNum, DateTime firstDayInTimeSplit)
        {
            bool sectorIsInTimeSplit = false;
            switch (_vm.ExportVm.FileSplitOption)
            {
                case ViewModels.ExportViewModel.EnumFileSplitOptions.Daily:
                    sectorIsInTimeSplit = (firstDayInTimeSplit.DayOfYear == BinFile.DataSectors[sectorNum].StartTime.DayOfYear
                        && firstDayInTimeSplit.Year == BinFile.DataSectors[sectorNum].StartTime.Year);
                    break;
                case ViewModels.ExportViewModel.EnumFileSplitOptions.Monthly:
                    sectorIsInTimeSplit = (firstDayInTimeSplit.Month == BinFile.DataSectors[sectorNum].StartTime.Month &&
                        firstDayInTimeSplit.Year == BinFile.DataSectors[sectorNum].StartTime.Year);
                    break;
                case ViewModels.ExportViewModel.EnumFileSplitOptions.Yearly:
                    sectorIsInTimeSplit = (firstDayInTimeSplit.Year == BinFile.DataSectors[sectorNum].StartTime.Year);
                    break;
                default:
                    new Exception("Unexpected File split option. ");
                    break;
            }
            return sectorIsInTimeSplit;
        }

        /// <summary>
        /// Compares dates only, inclusive at both ends; when the time span option is off, every
        /// sector qualifies.
        /// </summary>
        private bool SectorIsInExportTimeSpan(int sectorNum)
        {
            if (!_vm.ExportVm.IsExportTimeSpan)
                return true;
            else if (BinFile.DataSectors[sectorNum].StartTime.Date >= _vm.ExportVm.ExportDateStart.Date &&
                BinFile.DataSectors[sectorNum].StartTime.Date <= _vm.ExportVm.ExportDateEnd.Date)
                return true;
            return false;
        }

        /// <summary>
        /// A day belongs to this file when it is on or after the file's first sector and is either
        /// before the next export file's start or, for the last file, not later than ExportDateEnd.
        /// With files starting on day 1 and day 10, the first takes days 1 to 9.
        /// </summary>
        private bool DayIsBetweenFileStartAndEnd(DateTime currentDay)
        {
            bool isAfterFileStart = currentDay.Date >= FirstSectors[0].StartTime.Date;
            bool dayIsBeforeNextFile = Position < _vm.ExportVm.ExportFiles.Count - 1 &&
                currentDay.Date < _vm.ExportVm.ExportFiles[Position + 1].FirstSectors[0].StartTime.Date;
            // ExportDateEnd is compared without .Date here, so a time of day on it still lets that
            // day in.
            bool dayIsInLastFile = Position == _vm.ExportVm.ExportFiles.Count - 1 &&
                currentDay.Date <= _vm.ExportVm.ExportDateEnd;
            return isAfterFileStart && (dayIsBeforeNextFile || dayIsInLastFile);
        }

        /// <summary>
        /// currentDay is compared as given; the caller passes midnight values derived from
        /// DateOfFirstData.Date.
        /// </summary>
        private bool CurrentDayIsInExportTimeSpan(DateTime currentDay)
        {
            if (!_vm.ExportVm.IsExportTimeSpan)
                return true;
            else if (currentDay >= _vm.ExportVm.ExportDateStart.Date && currentDay <= _vm.ExportVm.ExportDateEnd.Date)
                return true;
            return false;
        }

        #endregion
    }
}
