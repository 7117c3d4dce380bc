/*
 * Holds the export settings a view binds to (output format, data columns, an optional date window
 * and the file split period), turns the loaded bin files into a list of export jobs and writes
 * those jobs to CSV in parallel. DoExport is the entry point: it validates the settings, asks
 * before clearing an existing output folder, checks free disk space against EstimatedExportSize,
 * builds ExportFiles through GetExportFiles and AddAllData, and then runs ExportBinFiles2Csv on a
 * worker task. CalculateExportSize fills EstimatedExportSize from the loaded data and the chosen
 * columns, so the space check only uses a real figure after it has run. The shared
 * MainWindowViewModel supplies the bin files, device type and interval size, and it receives all
 * progress and error text through its Output property.
 */
using AccLib.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using System.Threading.Tasks;
using System.Windows.Forms;

namespace AccLib.ViewModels
{
    /// <summary>
    /// Every bindable property below follows the same setter pattern: an equal value returns early,
    /// so PropertyChanged is raised only on a real change.
    /// </summary>
    public class ExportViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared main view model, read for BinFiles, DeviceType, IntervalSizeSeconds and ExportVm,
        /// and written for Output, IsCursorWaiting and ProgressBinding.
        /// </summary>
        private readonly MainWindowViewModel _vm;

        /// <summary>
        /// Starts in raw data format with every data column off and the time span disabled, so
        /// DoExport rejects an export until the user picks at least one column.
        /// </summary>
        public ExportViewModel(MainWindowViewModel vm)
        {
            _vm = vm;

            IsExportTimeSpan = false;

            IsRawDataExported = true;
            IsProcessedDataExported = false;
            IsActivityDataExported = false;
            IsExportExcelOptimized = false;
            
            IsAccXYZExported = false;
            IsTemperatureExported = false;
            IsAccAbsoluteExported = false;
            IsAccVarianceExported = false;
            IsMagXYZExported = false;
            IsPressureExported = false;
            IsLightExported = false;
            IsMagAbsoluteExported = false;
            IsMagVarianceExported = false;

            // Both dates start at the current moment, so a time span that is enabled without being
            // edited covers only today.
            ExportDateStart = DateTime.Now;
            ExportDateEnd = DateTime.Now;

            FileSplitOption = EnumFileSplitOptions.Daily;
            // Zero until CalculateExportSize runs; with zero, CheckDiskAvailableSpace accepts any
            // ready drive that matches the export path.
            EstimatedExportSize = 0.0;
            EstimatedExportSizeLabel = "";

            // Cleared by DoExport while an export runs and set again in its finally block.
            IsNotExporting = true;
        }

        private string _ExportPath;
        /// <summary>
        /// Root folder for the export; DoExport requires it to be an existing directory, and
        /// DeleteExistingData and CheckDiskAvailableSpace build on it.
        /// </summary>
        public string ExportPath
        {
            get => _ExportPath;
            set
            {
                if (string.Equals(_ExportPath, value, StringComparison.Ordinal))
                    return;
                _ExportPath = value;
                OnPropertyChanged(nameof(ExportPath));
            }
        }


        private bool _IsExportTimeSpan;
        /// <summary>
        /// When false, the two dates are ignored by AddAllData, CalculateExportSize, GetDataRate
        /// and the range check in DoExport.
        /// </summary>
        public bool IsExportTimeSpan
        {
            get => _IsExportTimeSpan;
            set
            {
                if (_IsExportTimeSpan == value)
                    return;
                _IsExportTimeSpan = value;
                OnPropertyChanged(nameof(IsExportTimeSpan));
            }
        }


        private DateTime _ExportDateStart;
        public DateTime ExportDateStart
        {
            get => _ExportDateStart;
            set
            {
                if (DateTime.Equals(_ExportDateStart, value))
                    return;
                _ExportDateStart = value;
                OnPropertyChanged(nameof(ExportDateStart));
            }
        }

        private DateTime _ExportDateEnd;
        public DateTime ExportDateEnd
        {
            get => _ExportDateEnd;
            set
            {
                if (DateTime.Equals(_ExportDateEnd, value))
                    return;
                _ExportDateEnd = value;
                OnPropertyChanged(nameof(ExportDateEnd));
            }
        }


        /// <summary>
        /// The split period decides how GetFirstSectorsOfTimeSplits groups sectors into files, how
        /// far AddAllData widens the window's lower bound, and how many date characters
        /// CalculateExportSize counts per row.
        /// </summary>
        public enum EnumFileSplitOptions
        {
            Daily,
            Monthly,
            Yearly
        }

        private EnumFileSplitOptions _FileSplitOption;
        public EnumFileSplitOptions FileSplitOption
        {
            get => _FileSplitOption;
            set
            {
                if (_FileSplitOption == value)
                    return;
                _FileSplitOption = value;
                OnPropertyChanged(nameof(FileSplitOption));
            }
        }


        private bool _IsProcessedDataExported;
        /// <summary>
        /// Selects a single combined format built from the first bin file only; when set,
        /// GetExportFiles skips the per data type selection.
        /// </summary>
        public bool IsProcessedDataExported
        {
            get => _IsProcessedDataExported;
            set
            {
                if (_IsProcessedDataExported == value)
                    return;
                _IsProcessedDataExported = value;
                OnPropertyChanged(nameof(IsProcessedDataExported));
            }
        }

        private bool _IsRawDataExported;
        public bool IsRawDataExported
        {
            get => _IsRawDataExported;
            set
            {
                if (_IsRawDataExported == value)
                    return;
                _IsRawDataExported = value;
                OnPropertyChanged(nameof(IsRawDataExported));
            }
        }

        private bool _IsActivityDataExported;
        public bool IsActivityDataExported
        {
            get => _IsActivityDataExported;
            set
            {
                if (_IsActivityDataExported == value)
                    return;
                _IsActivityDataExported = value;
                OnPropertyChanged(nameof(IsActivityDataExported));
            }
        }

        private bool _IsExportExcelOptimized;
        /// <summary>
        /// Stored and announced, but no export path in this class reads it.
        /// </summary>
        public bool IsExportExcelOptimized
        {
            get => _IsExportExcelOptimized;
            set
            {
                if (_IsExportExcelOptimized == value)
                    return;
                _IsExportExcelOptimized = value;
                OnPropertyChanged(nameof(IsExportExcelOptimized));
            }
        }


        private bool _IsAccXYZExported;
        public bool IsAccXYZExported
        {
            get => _IsAccXYZExported;
            set
            {
                if (_IsAccXYZExported == value)
                    return;
                _IsAccXYZExported = value;
                OnPropertyChanged(nameof(IsAccXYZExported));
            }
        }
        private bool _IsAccAbsoluteExported;
        public bool IsAccAbsoluteExported
        {
            get => _IsAccAbsoluteExported;
            set
            {
                if (_IsAccAbsoluteExported == value)
                    return;
                _IsAccAbsoluteExported = value;
                OnPropertyChanged(nameof(IsAccAbsoluteExported));
            }
        }
        private bool _IsAccVarianceExported;
        public bool IsAccVarianceExported
        {
            get => _IsAccVarianceExported;
            set
            {
                if (_IsAccVarianceExported == value)
                    return;
                _IsAccVarianceExported = value;
                OnPropertyChanged(nameof(IsAccVarianceExported));
            }
        }

        private bool _IsMagXYZExported;
        public bool IsMagXYZExported
        {
            get => _IsMagXYZExported;
            set
            {
                if (_IsMagXYZExported == value)
                    return;
                _IsMagXYZExported = value;
                OnPropertyChanged(nameof(IsMagXYZExported));
            }
        }
        private bool _IsMagAbsoluteExported;
        public bool IsMagAbsoluteExported
        {
            get => _IsMagAbsoluteExported;
            set
            {
                if (_IsMagAbsoluteExported == value)
                    return;
                _IsMagAbsoluteExported = value;
                OnPropertyChanged(nameof(IsMagAbsoluteExported));
            }
        }
        private bool _IsMagVarianceExported;
        public bool IsMagVarianceExported
        {
            get => _IsMagVarianceExported;
            set
            {
                if (_IsMagVarianceExported == value)
                    return;
                _IsMagVarianceExported = value;
                OnPropertyChanged(nameof(IsMagVarianceExported));
            }
        }


        private bool _IsPressureExported;
        public bool IsPressureExported
        {
            get => _IsPressureExported;
            set
            {
                if (_IsPressureExported == value)
                    return;
                _IsPressureExported = value;
                OnPropertyChanged(nameof(IsPressureExported));
            }
        }

        private bool _IsLightExported;
        public bool IsLightExported
        {
            get => _IsLightExported;
            set
            {
                if (_IsLightExported == value)
                    return;
                _IsLightExported = value;
                OnPropertyChanged(nameof(IsLightExported));
            }
        }

        private bool _IsTemperatureExported;
        public bool IsTemperatureExported
        {
            get => _IsTemperatureExported;
            set
            {
                if (_IsTemperatureExported == value)
                    return;
                _IsTemperatureExported = value;
                OnPropertyChanged(nameof(IsTemperatureExported));
            }
        }


        private List<ExportFile> _ExportFiles;
        /// <summary>
        /// The setter compares list references, so filling or changing the same list in place
        /// raises no notification; DoExport assigns a new list before each export.
        /// </summary>
        public List<ExportFile> ExportFiles
        {
            get => _ExportFiles;
            set
            {
                if (Equals(_ExportFiles, value))
                    return;
                _ExportFiles = value;
                OnPropertyChanged(nameof(ExportFiles));
            }
        }


        /// <summary>
        /// Builds one ExportFile per time split for every bin file that the chosen format and
        /// columns need; the returned list is not yet stored in ExportFiles.
        /// </summary>
        public List<ExportFile> GetExportFiles()
        {
            List<ExportFile> exportFiles = new List<ExportFile>();

            // Processed format uses only BinFiles[0], so with an empty BinFiles list this index
            // throws.
            if (IsProcessedDataExported)
            {
                //All Data in same File
                AddAllData(_vm.BinFiles[0], ref exportFiles);
            }
            else
            {
                //One File per DataType
                foreach (BinFile binFile in _vm.BinFiles)
                {
                    //Activity is computed from acceleration only
                    if (IsActivityDataExported && binFile.BinFileHeader.DataType != DataSector.EnumDataType.VPAcc && binFile.BinFileHeader.DataType != DataSector.EnumDataType.VMAcc)
                        continue;
                    // When activity export is on, every file that is not VPAcc or VMAcc has
                    // already been skipped above, so only the two acceleration cases can add
                    // files. Each case then adds its file only if one of its columns is chosen;
                    // for example, temperature alone pulls in VPAcc, VPMag and VMTemp files.
                    switch (binFile.BinFileHeader.DataType)
                    {
                        case DataSector.EnumDataType.VPAcc:
                            // The flags are read through _vm.ExportVm rather than this instance,
                            // so they take effect only when that reference points back to this
                            // view model.
                            if (_vm.ExportVm.IsAccXYZExported 
                                || _vm.ExportVm.IsTemperatureExported
                                || _vm.ExportVm.IsAccAbsoluteExported
                                || _vm.ExportVm.IsAccVarianceExported
                                || _vm.ExportVm.IsActivityDataExported)
                            {
                                AddAllData(binFile, ref exportFiles);
                            }
                            break;
                        case DataSector.EnumDataType.VPMag:
                            if (_vm.ExportVm.IsMagXYZExported 
                                || _vm.ExportVm.IsTemperatureExported
                                || _vm.ExportVm.IsMagAbsoluteExported
                                || _vm.ExportVm.IsMagVarianceExported)
                            {
                                AddAllData(binFile, ref exportFiles);
                            }
                            break;
                        case DataSector.EnumDataType.VMAcc:
                            if (_vm.ExportVm.IsAccXYZExported 
                                || _vm.ExportVm.IsAccAbsoluteExported
                                || _vm.ExportVm.IsAccVarianceExported
                                || _vm.ExportVm.IsActivityDataExported)
                            {
                                AddAllData(binFile, ref exportFiles);
                            }
                            break;
                        case DataSector.EnumDataType.VMMag:
                            if (_vm.ExportVm.IsMagXYZExported 
                                || _vm.ExportVm.IsMagAbsoluteExported
                                || _vm.ExportVm.IsMagVarianceExported)
                            {
                                AddAllData(binFile, ref exportFiles);
                            }
                            break;
                        case DataSector.EnumDataType.VMPres:
                            if (_vm.ExportVm.IsPressureExported)
                            {
                                AddAllData(binFile, ref exportFiles);
                            }
                            break;
                        case DataSector.EnumDataType.VMLight:
                            if (_vm.ExportVm.IsLightExported)
                            {
                                AddAllData(binFile, ref exportFiles);
                            }
                            break;
                        case DataSector.EnumDataType.VMTemp:
                            if (_vm.ExportVm.IsTemperatureExported)
                            {
                                AddAllData(binFile, ref exportFiles);
                            }
                            break;
                        // Data types outside the seven cases produce no export file.
                        default:
                            break;
                    }
                }
            }

            return exportFiles;
        }

        /// <summary>
        /// For each first sector of a time split, either adds one ExportFile that starts at that
        /// sector or drops the split when it falls outside the date window. A file's index is the
        /// list's count at the moment it is added, so indexes keep rising across all bin files that
        /// share the list.
        /// </summary>
        void AddAllData(BinFile binFile, ref List<ExportFile> exportFiles)
        {
            // Each sector returned here starts a new output file for the chosen period (a day, a
            // month or a year).
            IEnumerable<DataSector> firstSectorsOfFileSplit = binFile.GetFirstSectorsOfTimeSplits(FileSplitOption);
            foreach (DataSector sector in firstSectorsOfFileSplit)
            {
                bool isExported = false;

                switch (FileSplitOption)
                {
                    // Daily split: both bounds are inclusive on the date alone, so with a window
                    // of 3 to 5 May, the sectors of 3, 4 and 5 May are kept and the time of day is
                    // ignored.
                    case EnumFileSplitOptions.Daily:
                        if (sector.StartTime.Date >= ExportDateStart.Date && sector.StartTime.Date <= ExportDateEnd.Date)
                            isExported = true;
                        break;

                    // Monthly split: the lower bound moves back to the first of the start month,
                    // because a month file's first sector can start before the chosen day; with a
                    // start date of 15 March, a split beginning on 1 March is still kept.
                    case EnumFileSplitOptions.Monthly:
                        if (sector.StartTime.Date >= new DateTime(ExportDateStart.Year, ExportDateStart.Month, 1) && sector.StartTime.Date <= ExportDateEnd.Date)
                            isExported = true;
                        break;

                    // Yearly split: the lower bound moves back to 1 January of the start year, for
                    // the same reason as the monthly case.
                    case EnumFileSplitOptions.Yearly:
                        if (sector.StartTime.Date >= new DateTime(ExportDateStart.Year, 1, 1) && sector.StartTime.Date <= ExportDateEnd.Date)
                            isExported = true;
                        break;

                    default:
                        break;
                }

                //isChecked
                if (!IsExportTimeSpan||(IsExportTimeSpan&isExported))
                {
                    // A split is kept when no time span is set, or when the window check above
                    // passed. The new file gets a fresh list holding only its first sector.
                    List<DataSector> firstSectors = new List<DataSector>();
                    firstSectors.Add(sector);
                    exportFiles.Add(new ExportFile(_vm, firstSectors, exportFiles.Count));
                }
            }
        }

        /// <summary>
        /// Runs Export2Csv for every entry in ExportFiles, up to one at a time per processor core,
        /// and returns false if any single file or the loop itself failed. ExportFiles has to be
        /// set before the call, which DoExport does.
        /// </summary>
        public bool ExportBinFiles2Csv(Progress<double> progress = null)
        {
            bool isExported = true;
            try
            {
                //One Export per Parallel Task
                ParallelOptions po = new ParallelOptions();
                po.MaxDegreeOfParallelism = Environment.ProcessorCount;
                LogHelper.Log.Info("Number of cores: " + po.MaxDegreeOfParallelism);
                // Each iteration catches its own exception, so one failing file is logged and
                // reported while the remaining files still export.
                Parallel.For(0, ExportFiles.Count,
                    po,
                    numExportFile =>
                    {
                        try
                        {
                            ExportFiles[numExportFile].Export2Csv(progress);
                        }

                        catch (Exception e)
                        {
                            LogHelper.Log.Error("Error.\n\nError message: " + e.Message + "\nDetails:\n" + e.StackTrace);
                            // The lock serialises the shared flag and the string appends to
                            // Output, which several worker threads can reach at the same moment.
                            lock (ExportFiles)
                            {
                                isExported = false;
                                _vm.Output += "Error while export file: " + ExportFiles[numExportFile].BinFile.FileName + "\n";
                                _vm.Output += "Error.\nError message: " + e.Message + "\n";
                            }
                        }
                    });
            }
            catch(Exception e)
            {
                LogHelper.Log.Error("Error.\n\nError message: " + e.Message + "\nDetails:\n" + e.StackTrace);
                _vm.Output += "Error while exporting files\n";               
                isExported = false;
            }
            return isExported;
        }

        private bool _IsNotExporting;
        public bool IsNotExporting
        {
            get => _IsNotExporting;
            set
            {
                if (_IsNotExporting == value)
                    return;
                _IsNotExporting = value;
                OnPropertyChanged(nameof(IsNotExporting));
            }
        }

        /// <summary>
        /// async void, so callers cannot await it, and every error has to be caught here. The
        /// validation steps throw, and the catch turns them into a message in Output. The finally
        /// block resets the cursor and IsNotExporting even after a failure or a declined overwrite.
        /// </summary>
        public async void DoExport(Progress<double> progress = null)
        {
            try
            {
                //Checks if BinFiles are loaded
                bool dataLoaded = false;
                // Counts as loaded if at least one entry is non-null; an empty BinFiles list ends
                // up in the exception below.
                foreach (BinFile binFile in _vm.BinFiles)
                {
                    if (binFile != null)
                    {
                        dataLoaded = true;
                    }
                }
                if (!dataLoaded)
                    throw new Exception("No file has been loaded!");

                // Directory.Exists returns false for a null or empty path, so an unset ExportPath
                // stops here before the later steps read it.
                if (!Directory.Exists(ExportPath))
                    throw new Exception("Invalid export path!");

                // Activity data counts as a selectable column here, so activity alone is enough to
                // pass this check.
                if (!IsAccXYZExported && !IsTemperatureExported && !IsAccAbsoluteExported && !IsAccVarianceExported
                    && !IsMagXYZExported && !IsMagAbsoluteExported && !IsMagVarianceExported && !IsLightExported
                    && !IsPressureExported && !IsActivityDataExported)
                    throw new Exception("No data column is selected for export!");

                // The date order is checked only when the time span is enabled; equal start and
                // end dates pass.
                if (IsExportTimeSpan && ExportDateStart > ExportDateEnd)
                    throw new Exception("Invalid timespan selected!");

                IsNotExporting = false;
                // Both checks can stop the export without an error: DeleteExistingData returns
                // false when the user declines the overwrite, and because of short-circuiting the
                // space check then never runs. When files are deleted, the space check reads free
                // space after the deletion.
                if (DeleteExistingData() && CheckDiskAvailableSpace())
                {
                    LogHelper.Log.Info("Exporting file...");
                    _vm.Output += "Exporting file...\n";
                    _vm.IsCursorWaiting = true;
                    Stopwatch stopwatch = new Stopwatch();
                    // The list is built on the calling thread and assigned to ExportFiles before
                    // the worker starts, because ExportBinFiles2Csv reads the property instead of
                    // taking a parameter.
                    stopwatch.Start();

                    //Create exportFiles
                    ExportFiles = GetExportFiles();

                    //Exports files parallel
                    bool isExported = await Task.Run(() => ExportBinFiles2Csv(progress));

                    stopwatch.Stop();
                    // The progress bar is reset whether or not every file was exported; on failure
                    // only the elapsed time is reported, because the per-file errors are already
                    // in Output.
                    _vm.ProgressBinding = 0.0;
                    if (isExported)
                    {
                        LogHelper.Log.Info("File successfully exported to " + ExportPath + " in " + ((int)stopwatch.Elapsed.TotalSeconds).ToString() + " sec");
                        _vm.Output += "File successfully exported to " + ExportPath + "\n";
                    }
                    _vm.Output += "Export time: " + ((int)stopwatch.Elapsed.TotalSeconds) + " seconds" + "\n";
                }
            }
            catch (Exception e)
            {
                LogHelper.Log.Error("\nError.\nError message: " + e.Message + "\nDetails:\n" + e.StackTrace);
                _vm.Output += "\nError.\nError message: " + e.Message + "\n";
            }
            finally
            {
                _vm.IsCursorWaiting = false;
                IsNotExporting = true;
            }

        }

        /// <summary>
        /// Estimates the export size in GByte as days selected × bytes per second of data × a fixed
        /// factor, then writes the value and its label. It does nothing while no data is loaded,
        /// and errors only end up in the log and in Output.
        /// </summary>
        public void CalculateExportSize()
        {
            try
            {
                //Checks if BinFiles with data are loaded
                if (_vm.BinFiles.Count > 0 && _vm.BinFiles[0].FirstSectorsOfDay.Count > 0)
                {
                    // The fraction of recorded days inside the time span, counted on the first bin
                    // file; for example, 4 of 10 days in the window gives 0.4. Without a span it
                    // stays 1.0.
                    double percentageSelected = 1.0;
                    if (IsExportTimeSpan)
                    {
                        int i = 0;
                        foreach (DataSector currentSector in _vm.BinFiles[0].FirstSectorsOfDay)
                        {
                            if ((currentSector.StartTime.Date >= ExportDateStart.Date) && (currentSector.StartTime.Date <= ExportDateEnd))
                                i++;
                        }
                        percentageSelected = (double)i / _vm.BinFiles[0].FirstSectorsOfDay.Count;
                    }

                    //Size of time prefix
                    double dateSize = 11.0;
                    // The date prefix of every row: 11 characters in processed format, 15 in the
                    // per data type format, plus the month or year extra from the switch below.
                    if (!IsProcessedDataExported)
                        dateSize += 4;
                    switch (FileSplitOption)
                    {
                        case EnumFileSplitOptions.Daily:
                            break;

                        case EnumFileSplitOptions.Monthly:
                            dateSize += 3;//"2020_01" + delimiter
                            break;
                        case EnumFileSplitOptions.Yearly:
                            dateSize += 6;//"2020" + delimiter
                            break;
                    }

                    //Size of value + delimiter
                    double exportSize = 0.0;

                    // Processed format writes a single row per interval holding all chosen
                    // columns, so the per-row widths are summed once and then scaled by rows per
                    // second. Example: AccXYZ and AccAbsolute with a Daily split give 11 + 16.5 +
                    // 5 = 32.5, and an interval of 0.2 seconds multiplies that by 5 to give 162.5.
                    if (IsProcessedDataExported)
                    {
                        exportSize = dateSize;
                        if (IsAccXYZExported) exportSize += 16.5;// "+0.000;-0.000;+0.000" + delimiter
                        if (IsTemperatureExported)
                        {
                            // Temperature width depends on the device; for a device that is
                            // neither VertexPlus nor VertexMotion it adds nothing.
                            if (_vm.DeviceType == BinFile.EnumDeviceType.VertexPlus)
                                exportSize += 2.5;
                            else if (_vm.DeviceType == BinFile.EnumDeviceType.VertexMotion)
                                exportSize += 4.5; //+3200;+3200;+3200" + delimiter
                            else
                            exportSize += 0.0;
                        }
                        if (IsAccVarianceExported) exportSize += 6.0;//+65.535" + delimiter
                        if (IsAccAbsoluteExported) exportSize += 5.0; // "65.535" + delimiter
                        if (IsMagXYZExported) exportSize += 19.5; // "+23.000;+23.000;+23.000" + delimiter
                        if (IsMagAbsoluteExported) exportSize += 5.0; // "65.535" + delimiter
                        if (IsMagVarianceExported) exportSize += 6.0; //+65.535" + delimiter
                        if (IsLightExported) exportSize += 5.5; //72340.17
                        if (IsPressureExported) exportSize += 6.0; //1044400.0
                        exportSize *= (1.0 / _vm.IntervalSizeSeconds);//Daten pro Sekunde => 0.2 entspricht 5Werten pro Sekunde
                    }
                    else //1 Datei pro DATAType
                    {
                        // The per data type format writes one file per sensor, so each row's width
                        // (value plus date prefix) is multiplied by that sensor's average sample
                        // rate. Example: AccXYZ at 50 Hz with a Daily split gives (16.5 + 15) × 50
                        // = 1575.
                        if (IsAccXYZExported)
                        {
                            if (_vm.DeviceType == BinFile.EnumDeviceType.VertexPlus)
                                exportSize += (16.5 + dateSize) * GetDataRate(DataSector.EnumDataType.VPAcc);
                            else
                                exportSize += (16.5 + dateSize) * GetDataRate(DataSector.EnumDataType.VMAcc);
                        }

                        if (IsMagXYZExported)
                        {
                            if (_vm.DeviceType == BinFile.EnumDeviceType.VertexPlus)
                                exportSize += (19.5 + dateSize) * GetDataRate(DataSector.EnumDataType.VPMag);
                            else
                                exportSize += (19.5 + dateSize) * GetDataRate(DataSector.EnumDataType.VMMag);
                        }

                        // Light and pressure add one row width with no sample rate factor.
                        if (IsLightExported)
                            exportSize += 5.5 + dateSize;

                        if (IsPressureExported)// dateSize + preisValue + delimiter
                            exportSize += 6.5 + dateSize;

                        // On VertexPlus, temperature is counted at the higher of the acceleration
                        // and magnetometer rates, with no date prefix of its own: acceleration at
                        // 50 and magnetometer at 100 give 2.5 × 100 = 250. Other devices add a
                        // single row width including the prefix.
                        if (IsTemperatureExported)
                        {
                            if (_vm.DeviceType == BinFile.EnumDeviceType.VertexPlus)
                            {
                                ushort tempSampleRate = 0;
                                ushort accSampleRate = GetDataRate(DataSector.EnumDataType.VPAcc);
                                ushort magSampleRate = GetDataRate(DataSector.EnumDataType.VPMag);
                                if (magSampleRate > accSampleRate)
                                {
                                    tempSampleRate = GetDataRate(DataSector.EnumDataType.VPMag);
                                }
                                else
                                {
                                    tempSampleRate = GetDataRate(DataSector.EnumDataType.VPAcc);
                                }
                                exportSize += 2.5 * tempSampleRate;
                            }
                            else // +3200" + delimiter
                                exportSize += 5.5 + dateSize;
                        }
                    }

                    // The per-second size is scaled by the number of selected days and by the
                    // fixed factor; the label rounds to one decimal, so 1.234 shows as "~1.2
                    // GByte".
                    EstimatedExportSize = (_vm.BinFiles[0].FirstSectorsOfDay.Count * percentageSelected) * exportSize * 0.00007759757895553658;//GByte
                    EstimatedExportSizeLabel = "~" + EstimatedExportSize.ToString("F1") + " GByte";
                }

            }
            catch (Exception e)
            {
                LogHelper.Log.Error("Error in calculation of export size: " + e.Message + "\nDetails:\n" + e.StackTrace);
                _vm.Output += "Error in calculation of export size.\nError message: " + e.Message + "\n";
            }
        }

        private double _EstimatedExportSize;
        public double EstimatedExportSize
        {
            get => _EstimatedExportSize;
            set
            {
                if (_EstimatedExportSize == value)
                    return;
                _EstimatedExportSize = value;
                OnPropertyChanged(nameof(EstimatedExportSize));
            }
        }

        private string _EstimatedExportSizeLabel;
        public string EstimatedExportSizeLabel
        {
            get => _EstimatedExportSizeLabel;
            set
            {
                if (string.Equals(_EstimatedExportSizeLabel, value, StringComparison.Ordinal))
                    return;
                _EstimatedExportSizeLabel = value;
                OnPropertyChanged(nameof(EstimatedExportSizeLabel));
            }
        }

        /// <summary>
        /// Returns the average SampleRate of the first-of-day sectors of the bin file whose first
        /// sector has the given data type, counting only days inside the time span when the span is
        /// on. The cast truncates, so rates of 50, 50 and 100 give 66. If no file matches, the
        /// result is 1; if several match, the last one wins.
        /// </summary>
        private ushort GetDataRate(DataSector.EnumDataType dataType)
        {
            ushort exportRate = 1;
            foreach (BinFile currentBinFile in _vm.BinFiles)
            {
                if (currentBinFile.DataSectors.Count > 0 && currentBinFile.DataSectors[0].DataType == dataType)
                {
                    double sum = 0.0;
                    int counter = 0;
                    foreach (DataSector sector in currentBinFile.FirstSectorsOfDay)
                    {
                        // Without a time span, every sector counts.
                        if (IsExportTimeSpan ? (IsExportTimeSpan && sector.StartTime.Date >= ExportDateStart.Date && sector.StartTime.Date <= ExportDateEnd) : true)
                        {
                            sum += sector.SampleRate;
                            counter++;
                        }
                    }
                    exportRate = (ushort)(sum / counter);
                }
            }
            return exportRate;
        }

        /// <summary>
        /// Makes sure the target folder, named after the export kind and the first file's DeviceID,
        /// is empty before an export. It returns true when the folder does not exist or its
        /// contents were removed after the user agreed, and false when the path is null or the user
        /// declines.
        /// </summary>
        private bool DeleteExistingData()
        {
            bool hasDeleted = false;
            if (ExportPath != null)
            {
                string dataDir;
                // Raw and processed formats share one folder name, and activity gets its own; with
                // none of the three set, the exception is caught by DoExport.
                if (IsRawDataExported || IsProcessedDataExported)
                    dataDir = "MotionData";
                else if (IsActivityDataExported)
                    dataDir = "ActivityData";
                else
                    throw new Exception("Unhandled export option");

                DirectoryInfo dir = new DirectoryInfo(ExportPath + "\\" + dataDir + "_" + _vm.BinFiles[0].BinFileHeader.DeviceID.ToString());
                if (dir.Exists)
                {
                    // Asks with a modal Yes/No dialog, so this method has to run on the UI thread,
                    // which DoExport provides by calling it before the worker task starts.
                    if (MessageBox.Show("Existing files in " + ExportPath + "\\" + dataDir + "_" + _vm.BinFiles[0].BinFileHeader.DeviceID.ToString() + " will be overwritten!\n",
                        "Overwrite", MessageBoxButtons.YesNo, MessageBoxIcon.Warning).Equals(DialogResult.Yes))
                    {
                        //Directory already exists > Delete existing files
                        FileInfo[] files = dir.GetFiles();
                        // Only the folder's contents are removed: files first, then each subfolder
                        // recursively. The folder itself stays.
                        foreach (FileInfo file in files)
                        {
                            file.Delete();
                        }
                        DirectoryInfo[] subDirectories = dir.GetDirectories();
                        foreach (DirectoryInfo subDirectory in subDirectories)
                        {
                            subDirectory.Delete(true);
                        }
                        LogHelper.Log.Info("Files in " + ExportPath + "\\" + dataDir + " have been deleted.");
                        _vm.Output += "Files in " + ExportPath + "\\" + dataDir + " have been deleted.";
                        hasDeleted = true;
                    }
                }
                else
                    hasDeleted = true;
            }
            return hasDeleted;
        }

        /// <summary>
        /// Returns true for network paths, or for the first ready drive whose root prefixes
        /// ExportPath (ignoring case) and has more free bytes than the estimate. Otherwise it
        /// reports the shortage and returns false, which stops DoExport.
        /// </summary>
        private bool CheckDiskAvailableSpace()
        {
            if (ExportPath.StartsWith(@"\\")) // network path: no drive of this machine to check
                return true;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // The GByte estimate is scaled by 1024³ to compare in bytes with
                // AvailableFreeSpace; with an estimate of 0, any matching ready drive passes.
                if (d.IsReady == true && ExportPath.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase) && d.AvailableFreeSpace > (_vm.ExportVm.EstimatedExportSize * 1073741824.0))
                {
                    LogHelper.Log.Info("Available space on " + d.Name + ": " + d.AvailableFreeSpace + "bytes. " + "\nNeeded space: <" + _vm.ExportVm.EstimatedExportSize + "GByte.");
                    return true;
                }
            }
            _vm.Output += "Not enough free space for the export on the drive of " + ExportPath + "\n";
            return false;
        }

        private RelayCommand _DoExportCommand;
        /// <summary>
        /// Command object a view can bind to; assigning it raises the change notification like the
        /// other properties.
        /// </summary>
        public RelayCommand DoExportCommand
        {
            get => _DoExportCommand;
            set
            {
                if (Equals(_DoExportCommand, value))
                    return;
                _DoExportCommand = value;
                OnPropertyChanged(nameof(DoExportCommand));
            }
        }
    }
}
