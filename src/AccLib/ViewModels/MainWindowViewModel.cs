/*
 * The view model behind the main window: it holds the loaded bin files, shared settings and the
 * Output text, and creates the file-collection, selected-day and export view models, each of which
 * receives this instance. Opening files runs InitOpenBinFiles, then OpenBinFilesTask on a worker
 * thread, which parses every import path in parallel, splits each file into days, validates device
 * and data types and sets export defaults; PrintOpenBinFiles then checks headers across files and
 * writes a summary to Output. UpdateDataForSelectedDay loads one day and asks the selected-day
 * view model for plot, table and raw data. Parsing progress is summed into ProgressBinding, which
 * is reset to zero after each load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AccLib.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {
        public MainWindowViewModel()
        {
            LogHelper.Log.Info("\n\n---------------Application started------------------");
            LogHelper.Log.Info("Current culture: " + CultureInfo.CurrentCulture.Name);
            LogHelper.Log.Info("Current UI culture: " + CultureInfo.CurrentUICulture.Name);

            // Copying the current cultures into the thread defaults lets threads that have no
            // culture set explicitly, such as workers that may run the Task.Run and
            // Parallel.ForEach code below, format and parse numbers and dates like the UI thread.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture;

            //Init the commands
            OpenBinFileCommand = new RelayCommand();
            DoExportCommand = new RelayCommand();
            HelpCommand = new RelayCommand();
            AboutCommand = new RelayCommand();

            //Other inits
            BinFiles = new List<BinFile>();
            // The child view models receive this instance so they can reach the shared state held
            // here; BinFiles is created first so it already exists when they are constructed.
            BinFileCollectionVm = new BinFileCollectionViewModel(this);
            SelectedDayVm = new SelectedDayViewModel(this);
            ExportVm = new ExportViewModel(this);
            
            IsMenuOpenEnabled = true;
            IsBinFilesLoaded = false;
            IntervalSizeSeconds = 2;
            ShowRawData = false;
            Output = "";
            // Progress<T> captures the SynchronizationContext that is current at construction, so
            // the handler runs on that context even when a BinFile reports from a worker thread.
            // Each reported value is added rather than assigned, so reports are treated as
            // increments, and OpenBinFiles sets the total back to 0.0 once loading ends.
            Progress = new Progress<double>(value => ProgressBinding += value);
        }

        #region public members

        /// <summary>
        /// Every setter returns early when the value is unchanged, so PropertyChanged is raised
        /// only on a real change.
        /// </summary>
        public List<BinFile> BinFiles { get => binFiles; set { if (Equals(binFiles, value)) return; binFiles = value; NotifyPropertyChanged(); } }
        public bool IsBinFilesLoaded { get => isBinFilesLoaded; set { if (isBinFilesLoaded == value) return; isBinFilesLoaded = value; NotifyPropertyChanged(); } }
        public SelectedDayViewModel SelectedDayVm { get => selectedDayVm; set { if (Equals(selectedDayVm, value)) return; selectedDayVm = value; NotifyPropertyChanged(); } }
        public BinFileCollectionViewModel BinFileCollectionVm { get => binFileCollectionVm; set { if (Equals(binFileCollectionVm, value)) return; binFileCollectionVm = value; NotifyPropertyChanged(); } }
        public ExportViewModel ExportVm { get => exportVm; set { if (Equals(exportVm, value)) return; exportVm = value; NotifyPropertyChanged(); } }
        public BinFile.EnumDeviceType DeviceType { get => deviceType; set { if (deviceType == value) return; deviceType = value; NotifyPropertyChanged(); } }
        public string Output { get => output; set { if (string.Equals(output, value, StringComparison.Ordinal)) return; output = value; NotifyPropertyChanged(); } }
        public string AboutText { get => aboutText; set { if (string.Equals(aboutText, value, StringComparison.Ordinal)) return; aboutText = value; NotifyPropertyChanged(); } }
        public string HelpText { get => helpText; set { if (string.Equals(helpText, value, StringComparison.Ordinal)) return; helpText = value; NotifyPropertyChanged(); } }
        
        public double ProgressBinding { get => progressBinding; set { if (progressBinding == value) return; progressBinding = value; NotifyPropertyChanged(); } }
        public bool IsMenuOpenEnabled { get => isMenuOpenEnabled; set { if (isMenuOpenEnabled == value) return; isMenuOpenEnabled = value; NotifyPropertyChanged(); } }
        public bool IsCursorWaiting { get => isCursorWaiting; set { if (isCursorWaiting == value) return; isCursorWaiting = value; NotifyPropertyChanged(); } }
        public int IntervalSizeSeconds { get => intervalSizeSeconds; set { if (intervalSizeSeconds == value) return; intervalSizeSeconds = value; NotifyPropertyChanged(); } }
        public bool ShowRawData { get => showRawData; set { if (showRawData == value) return; showRawData = value; NotifyPropertyChanged(); } }
        public DateTime DateOfFirstData { get => dateOfFirstData; set { if (DateTime.Equals(dateOfFirstData, value)) return; dateOfFirstData = value; NotifyPropertyChanged(); } }
        public DateTime DateOfLastData { get => dateOfLastData; set { if (DateTime.Equals(dateOfLastData, value)) return; dateOfLastData = value; NotifyPropertyChanged(); } }


        /// <summary>
        /// Runs synchronously on the caller's thread. A new SelectedDay replaces the previous one,
        /// and only the date part of the argument is kept, so any time of day is dropped. The data
        /// must be read from the bin files before the three Get calls, which build plot, reduced
        /// table and raw tables from it.
        /// </summary>
        public void UpdateDataForSelectedDay(DateTime selectedDay)
        {
            IsCursorWaiting = true;

            //Read data from files for selected day
            SelectedDayVm.SelectedDay = new Model.SelectedDay(this);
            SelectedDayVm.SelectedDay.Date = selectedDay.Date;
            SelectedDayVm.SelectedDay.GetDataFromBinFiles(false);

            SelectedDayVm.GetPlotData();
            SelectedDayVm.GetReducedTableData();
            SelectedDayVm.GetRawDataTables();

            IsCursorWaiting = false;
        }

        /// <summary>
        /// Opens the .bin files by checking every file part of the pattern and prints the loaded files and device informations
        /// </summary>
        public async void OpenBinFiles()
        {
            LogHelper.Log.Info("Loading file...\n");
            Output += "Loading file...\n";

            try
            {
                // The stopwatch is started in InitOpenBinFiles and stopped in PrintOpenBinFiles,
                // so the reported time covers parsing, validation and the summary.
                Stopwatch stopwatch = new Stopwatch();
                InitOpenBinFiles(stopwatch);

                // Parsing runs on the thread pool so the UI stays responsive; after the await the
                // method continues on the captured context. Validation errors thrown by
                // OpenBinFilesTask are caught inside the task, reported, and BinFiles is emptied,
                // so PrintOpenBinFiles then reports that no file was loaded.
                await Task.Run(() =>
                {
                    try
                    {
                        OpenBinFilesTask();
                    }
                    catch (Exception e)
                    {
                        LogHelper.Log.Error("Error message: " + e.Message + "\nDetails:\n" + e.StackTrace);
                        Output += "Error.\nError message: " + e.Message + "\n";
                        BinFiles.Clear();
                    }
                });
                ProgressBinding = 0.0;

                // PrintOpenBinFiles throws FileLoadException when device IDs, firmware versions or
                // header presence differ between files; the outer catch then clears the list and
                // marks nothing as loaded.
                PrintOpenBinFiles(stopwatch);
            }
            catch (Exception e)
            {
                LogHelper.Log.Error("Error message: " + e.Message + "\nDetails:\n" + e.StackTrace);
                Output += "Error.\nError message: " + e.Message + "\n";
                BinFiles.Clear();
                IsBinFilesLoaded = false;
            }
            finally
            {
                // Runs on success and on failure, so the Open menu is enabled again and the wait
                // cursor is cleared either way.
                IsMenuOpenEnabled = true;
                IsCursorWaiting = false;
            }
        }

        public void OpenBinFilesTask()
        {
            // Files are parsed concurrently. Each BinFile receives the total number of paths and
            // the shared Progress. Because List<T> is not thread-safe, every Add happens under a
            // lock on BinFiles. The list ends up in completion order, not path order, so
            // BinFiles[0] is whichever file finished first.
            Parallel.ForEach(BinFileCollectionVm.ImportPaths, (importPath) =>
            {
                try
                {
                    BinFile binFile = new BinFile(importPath, BinFileCollectionVm.ImportPaths.Count, Progress);
                    lock (BinFiles)
                    {
                        BinFiles.Add(binFile);
                    }
                }
                catch(Exception e)
                {
                    // A file that fails to parse is logged and reported but skipped, and the other
                    // files keep loading. The Output append is locked as well, because
                    // concatenating a string is a read-modify-write that concurrent failures could
                    // interleave.
                    LogHelper.Log.Error("Error message: " + e.Message + "\nDetails:\n" + e.StackTrace);
                    lock (BinFiles)
                    {
                        Output += "Error.\nError message: " + e.Message + "\n";
                    }
                }
            });

            //Get and save all the dates where the day starts in a collection for every day of type loaded
            if (BinFiles.Count > 0)
            {
                // Each file's daily splits must be computed here, because GetDefaultExportDates
                // below reads FirstSectorsOfDay.
                foreach(var binfile in BinFiles)
                {
                    // Create list of a list of sectors presenting the sectors and there respective busy indicator (gaps in data)
                    binfile.FirstSectorsOfDay = binfile.GetFirstSectorsOfTimeSplits(ExportViewModel.EnumFileSplitOptions.Daily);

                    // Create collection of days without data
                    binfile.LoadDaysWithoutData();
                }

                // The first list entry fixes the device type. CheckFirmwareVersion depends on it,
                // so it must be set before that call. Any other file with a different type throws,
                // which aborts the whole load.
                DeviceType = BinFiles[0].DeviceType;
                CheckFirmwareVersion();
                foreach (var binfile in BinFiles)
                {
                    if (DeviceType != binfile.DeviceType) throw(new FileLoadException("Loaded files must be of the same device type. "));
                }

                // Each file adds the type of its first data sector, and files without sectors add
                // nothing. For example, two accelerometer files give two equal entries but one
                // distinct value, 2 != 1, so the load is rejected.
                List<DataSector.EnumDataType> dataTypesLoaded = new List<DataSector.EnumDataType>();
                foreach (var binfile in BinFiles)
                {
                    if (binfile.DataSectors.Count > 0) dataTypesLoaded.Add(binfile.DataSectors[0].DataType);
                }
                if (dataTypesLoaded.Count != dataTypesLoaded.Distinct().Count()) throw (new FileLoadException("Loaded files must be of different data types. (Acc, Mag, Temp, Light, ..)"));

                GetDefaultExportDates();
                SetDefaultExportSettings();
            }
        }

        /// <summary>
        /// Only Vertex Plus files are considered, and only the first file's first sector decides.
        /// VPAcc turns on XYZ acceleration export and VPMag turns on XYZ magnetometer export. Other
        /// types change nothing, and no existing flag is ever switched off here.
        /// </summary>
        private void SetDefaultExportSettings()
        {
            if(DeviceType == BinFile.EnumDeviceType.VertexPlus && BinFiles[0].DataSectors.Count > 0)
            {
                if(BinFiles[0].DataSectors[0].DataType == DataSector.EnumDataType.VPAcc)
                    ExportVm.IsAccXYZExported = true;
                else if(BinFiles[0].DataSectors[0].DataType == DataSector.EnumDataType.VPMag)
                    ExportVm.IsMagXYZExported = true;
            }
        }

        /// <summary>
        /// Gets default export start date and end date depennding on the binFiles recorded dates
        /// </summary>
        private void GetDefaultExportDates()
        {
            // The seeds are "now" for the earliest day and Globals.Dt2000 for the latest day, so
            // the first real day found narrows both bounds.
            DateOfFirstData = DateTime.Now;
            DateOfLastData = Globals.Dt2000;
            foreach (BinFile binfile in BinFiles)
            {
                if(binfile.FirstSectorsOfDay.Count > 0)
                {
                    // The first and last entries of FirstSectorsOfDay are taken as the file's
                    // earliest and latest days. For example, with one file spanning days 3 to 5
                    // and another spanning days 4 to 8, the range becomes day 3 to day 8.
                    if (binfile.FirstSectorsOfDay[0].StartTime.Date < DateOfFirstData) DateOfFirstData = binfile.FirstSectorsOfDay[0].StartTime.Date;
                    if (binfile.FirstSectorsOfDay[binfile.FirstSectorsOfDay.Count - 1].StartTime.Date > DateOfLastData) DateOfLastData = binfile.FirstSectorsOfDay[binfile.FirstSectorsOfDay.Count - 1].StartTime.Date;
                }
            }

            // If no file has any day split, DateOfLastData still equals the Dt2000 seed, and both
            // export dates fall back to today.
            if (DateOfLastData != Globals.Dt2000)
            {
                ExportVm.ExportDateStart = DateOfFirstData;
                ExportVm.ExportDateEnd = DateOfLastData;
            }
            else
            {
                ExportVm.ExportDateStart = DateTime.Now;
                ExportVm.ExportDateEnd = DateTime.Now;
            }
        }

        /// <summary>
        /// Checks apply only to Vertex Plus, and only the first file's header is read.
        /// System.Version compares each component numerically, so 2.10.0 ranks above 2.7.39. For
        /// example, 2.5.0 passes the 2.1.25 check but is below 2.7.39 and gets the milliseconds
        /// warning. The warnings do not stop loading. A string that Version cannot parse throws and
        /// aborts the load.
        /// </summary>
        private void CheckFirmwareVersion()
        {
            if (DeviceType == BinFile.EnumDeviceType.VertexPlus)
            {
                if (BinFiles[0].BinFileHeader.HeaderFound)
                {
                    if(new Version(BinFiles[0].BinFileHeader.FwVersion.ToString()) < new Version(2, 1, 25))
                    {
                        string txt = "This software does not support the firmware version older than 2.1.25. \nThere might be errors in displaying and exporting data. \n";
                        Output += txt;
                        LogHelper.Log.Info(txt);
                    }
                    else if (new Version(BinFiles[0].BinFileHeader.FwVersion.ToString()) < new Version(2, 7, 39))
                    {
                        string txt = "This software does not fully support the firmware version older than 2.7.39. \nThe milliseconds of acceleration data might be incorrect. \n";
                        Output += txt;
                        LogHelper.Log.Info(txt);
                    }
                }
                else
                {
                    string txt = "No information about firmware version available. \nIf the collar firmware is older than 2.7.39 the milliseconds of acceleration data might be incorrect. \nIf the collar firmware is older than 2.1.25 there might be errors in displaying and exporting data. \n";
                    Output += txt;
                    LogHelper.Log.Info(txt);
                }
            }
        }

        #endregion

        #region public ICommand

        public RelayCommand OpenBinFileCommand { get => openBinFileCommand; set { if (Equals(openBinFileCommand, value)) return; openBinFileCommand = value; NotifyPropertyChanged(); } }
        public RelayCommand DoExportCommand { get => doExportCommand; set { if (Equals(doExportCommand, value)) return; doExportCommand = value; NotifyPropertyChanged(); } }
        public RelayCommand HelpCommand { get => helpCommand; set { if (Equals(helpCommand, value)) return; helpCommand = value; NotifyPropertyChanged(); } }
        public RelayCommand AboutCommand { get => aboutCommand; set { if (Equals(aboutCommand, value)) return; aboutCommand = value; NotifyPropertyChanged(); } }

        #endregion

        #region private members

        private List<BinFile> binFiles;
        private bool isBinFilesLoaded;
        private SelectedDayViewModel selectedDayVm;
        private BinFileCollectionViewModel binFileCollectionVm;
        private ExportViewModel exportVm;
        private BinFile.EnumDeviceType deviceType;
        private string output, aboutText, helpText;
        /// <summary>
        /// This is the same instance handed to every BinFile in OpenBinFilesTask, so all files
        /// report into the one ProgressBinding total.
        /// </summary>
        public Progress<double> Progress;
        private double progressBinding;
        private bool isMenuOpenEnabled, isCursorWaiting;
        private int intervalSizeSeconds;
        private bool showRawData;
        private DateTime dateOfFirstData, dateOfLastData;

        #endregion

        #region private ICommand definitions

        private RelayCommand openBinFileCommand;
        private RelayCommand doExportCommand;
        private RelayCommand helpCommand;
        private RelayCommand aboutCommand;

        #endregion

        #region private functions

        #region OpenBinFile

        /// <summary>
        /// The Open menu is disabled while a load runs so a second load cannot start on top of it.
        /// Raw data display is turned off before new files arrive.
        /// </summary>
        private void InitOpenBinFiles(Stopwatch stopwatch)
        {
            ShowRawData = false;
            IsBinFilesLoaded = false;
            IsMenuOpenEnabled = false;
            IsCursorWaiting = true;
            stopwatch.Start();
        }

        private void PrintOpenBinFiles(Stopwatch stopwatch)
        {
            stopwatch.Stop();
            string message = "";

            // Files count as loaded only when the list is non-empty and contains no null entry.
            IsBinFilesLoaded = false;
            if (BinFiles.Count > 0)
            {
                IsBinFilesLoaded = true;
                foreach(var binfile in BinFiles)
                {
                    if (binfile == null) { IsBinFilesLoaded = false; break; }
                }
            }

            if (IsBinFilesLoaded)
            {
                foreach (BinFile binfile in BinFiles)
                {
                    BinFileCollectionVm.FileNames += "- " + Path.GetFileName(binfile.FileName) + ",\n";
                }

                // The int cast truncates the elapsed time, so 3.9 seconds is reported as "3 sec".
                message += "Successfully loaded files:\n" + BinFileCollectionVm.FileNames + " in " + ((int)stopwatch.Elapsed.TotalSeconds).ToString() + " sec";

                // Device ID, firmware and sensor range shown in the UI come from the first file's
                // header.
                if (BinFiles[0].BinFileHeader.HeaderFound)
                {
                    BinFileCollectionVm.DeviceID = BinFiles[0].BinFileHeader.DeviceID.ToString();

                    // Vertex Plus reads the firmware from the header. Other devices use the first
                    // data sector found across all files, and fall back to "Unknown" when no file
                    // has sectors.
                    BinFileCollectionVm.FwVersion = DeviceType.Equals(BinFile.EnumDeviceType.VertexPlus) ? BinFiles[0].BinFileHeader.FwVersion.ToString() : BinFiles.SelectMany(b => b.DataSectors).FirstOrDefault()?.VertexMotionFirmwareVersion.ToString() ?? "Unknown";

                    if (DeviceType.Equals(BinFile.EnumDeviceType.VertexPlus))
                    {
                        BinFileCollectionVm.SensorRange = "+/-" + BinFiles[0].BinFileHeader.VertexPlusSensorRange.ToString() + "g";
                    }
                    else
                    {
                        // SensorRange is appended once per file that has data. Acceleration files
                        // use their first sector's Resolution, magnetometer files add fixed text,
                        // and other types add nothing.
                        foreach(var binFile in BinFiles.Where(b => b.DataSectors.Count > 0))
                        {
                            if(binFile.DataSectors[0].DataType.Equals(DataSector.EnumDataType.VMAcc))
                            {
                                BinFileCollectionVm.SensorRange += "Acc: +/-" + binFile.DataSectors[0].Resolution + "g  ";
                            }
                            else if (binFile.DataSectors[0].DataType.Equals(DataSector.EnumDataType.VMMag))
                            {
                                BinFileCollectionVm.SensorRange += "Mag: +/-50G  ";
                            }
                        }
                    }

                    message += "\nDevice ID: " + BinFileCollectionVm.DeviceID + " with Firmware " + BinFileCollectionVm.FwVersion;
                }
                else
                {
                    BinFileCollectionVm.DeviceID = "Unknown";
                    BinFileCollectionVm.FwVersion = "Unknown";
                    BinFileCollectionVm.SensorRange = "Unknown";
                    message += "\nNo file header has been loaded!";
                }

                // Every file is compared with the values taken from the first file, and any
                // mismatch throws to the catch in OpenBinFiles.
                foreach (BinFile binfile in BinFiles)
                {
                    if (binfile.BinFileHeader.HeaderFound)
                    {
                        if (binfile.BinFileHeader.DeviceID.ToString() != BinFileCollectionVm.DeviceID) throw (new System.IO.FileLoadException("DeviceId of all loaded files must be equal."));
                        // The firmware is read the same way as for the first file. When a
                        // non-Vertex Plus file has no sectors, the stored value is compared with
                        // itself, so that file passes the check.
                        if ((DeviceType.Equals(BinFile.EnumDeviceType.VertexPlus) ? binfile.BinFileHeader.FwVersion.ToString() : binfile.DataSectors.FirstOrDefault()?.VertexMotionFirmwareVersion.ToString() ?? BinFileCollectionVm.FwVersion) != BinFileCollectionVm.FwVersion) throw (new System.IO.FileLoadException("Firmware version of all loaded files must be equal."));
                    } 
                    else
                    {
                        if (BinFiles[0].BinFileHeader.HeaderFound) throw (new System.IO.FileLoadException("If one file has a header, every file has to has a header. "));
                    }
                }

                // Only files with data sectors are counted, and their count of invalid sectors is
                // logged.
                int dataFilesNr = 0;
                foreach (BinFile binfile in BinFiles)
                {
                    if(binfile.DataSectors.Count > 0)
                    {
                        dataFilesNr++;

                        LogHelper.Log.Info(string.Format("Invalid data sectors in {0}: {1}", Path.GetFileName(binfile.FileName), binfile.InvalidDataSectors));
                    }
                }
                if (dataFilesNr > 0) message += "\nData loaded from " + dataFilesNr.ToString() + " files. ";
                else message += "\nNo data has been loaded!";
            }
            else
            {
                message += "\nNo file has been loaded!";
            }

            // The summary goes both to the log and to Output, after any earlier error or firmware
            // lines.
            LogHelper.Log.Info(message);
            Output += message;
        }

        #endregion #OpenBinFile

        #endregion #private functions
    }
}
