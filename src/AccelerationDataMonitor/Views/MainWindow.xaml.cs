/*
 * Creates MainWindowViewModel, sets it as DataContext and fills the interval and file split
 * choices. It also attaches the window's dialogs to the view model's commands. It then listens for
 * property changes: loading files resets the calendar and its blackout days, and changing the
 * interval re-reduces the shown day. Changing an export option re-estimates the export size.
 * Picking a calendar day loads that day's data into the view model.
 */
using AccLib;
using AccLib.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace AccelerationDataMonitor
{
    /// <summary>
    /// The main window: its DataContext is the MainWindowViewModel, whose commands get their actions here
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _vm;

        public MainWindow()
        {
            InitializeComponent();
            _vm = new MainWindowViewModel();
            DataContext = _vm;
            IntervalSizes.ItemsSource = new[] { 1, 2, 5, 10, 30, 60 };
            FileSplitOptions.ItemsSource = Enum.GetValues(typeof(ExportViewModel.EnumFileSplitOptions));

            _vm.OpenBinFileCommand.AddAction(OpenBinFiles);
            // The export receives the view model's Progress to report to.
            _vm.DoExportCommand.AddAction(() => _vm.ExportVm.DoExport(_vm.Progress));
            _vm.HelpCommand.AddAction(ShowHelp);
            _vm.AboutCommand.AddAction(ShowAbout);
            _vm.PropertyChanged += MainWindowViewModel_PropertyChanged;
            _vm.ExportVm.PropertyChanged += ExportViewModel_PropertyChanged;
        }

        private void OpenBinFiles()
        {
            var dialog = new OpenFileDialog { Filter = "Logger files (*.bin)|*.bin", Multiselect = true };
            // A cancelled dialog leaves the loaded files as they are.
            if (dialog.ShowDialog(this) != true) return;

            // The file list and collection view model are replaced before OpenBinFiles, which
            // loads the paths set in ImportPaths.
            _vm.BinFiles = new List<BinFile>();
            _vm.BinFileCollectionVm = new BinFileCollectionViewModel(_vm) { ImportPaths = dialog.FileNames.ToList() };
            _vm.OpenBinFiles();
        }

        private void ShowHelp()
        {
            _vm.HelpText = "1. File > Open: choose the .bin files of one collar (one file per data type).\n"
                + "2. Pick a day in the calendar to see its data as a plot and as tables.\n"
                + "3. Choose the export (raw, processed or activity), its columns and the export folder, then press Export.";
            MessageBox.Show(this, _vm.HelpText, "Help");
        }

        private void ShowAbout()
        {
            _vm.AboutText = "AccelerationDataMonitor " + Assembly.GetExecutingAssembly().GetName().Version;
            MessageBox.Show(this, _vm.AboutText, "About");
        }

        private void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Acts only when loading finishes, not when IsBinFilesLoaded turns false.
            if (e.PropertyName == nameof(MainWindowViewModel.IsBinFilesLoaded) && _vm.IsBinFilesLoaded)
            {
                // Days on which no loaded file has data cannot be picked
                DayCalendar.SelectedDate = null;
                DayCalendar.BlackoutDates.Clear();
                // A day is blacked out if some file lists it without data and no file has a first
                // sector on it. For example, a day missing from the acc file but present in the
                // mag file stays selectable.
                foreach (DateTime day in _vm.BinFiles.SelectMany(binFile => binFile.DaysWithoutData).Distinct()
                    .Where(day => !_vm.BinFiles.Any(binFile => binFile.FirstSectorsOfDay.Any(sector => sector.StartTime.Date == day))))
                    DayCalendar.BlackoutDates.Add(new CalendarDateRange(day));
                _vm.ExportVm.CalculateExportSize();
            }
            else if (e.PropertyName == nameof(MainWindowViewModel.IntervalSizeSeconds))
            {
                // The export size estimate depends on the interval.
                _vm.ExportVm.CalculateExportSize();
                // the shown day is reduced to the new interval
                if (DayCalendar.SelectedDate.HasValue)
                    _vm.UpdateDataForSelectedDay(DayCalendar.SelectedDate.Value);
            }
        }

        private void ExportViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // && binds tighter than ||, so the IsNotExporting exclusion applies only to the "Is"
            // prefix test. That flag changes during export and does not change the estimate.
            if (e.PropertyName.StartsWith("Is") && e.PropertyName != nameof(ExportViewModel.IsNotExporting)
                || e.PropertyName == nameof(ExportViewModel.FileSplitOption) || e.PropertyName.StartsWith("ExportDate"))
                _vm.ExportVm.CalculateExportSize();
        }

        private void DayCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection also raises this event; the HasValue check skips it.
            if (DayCalendar.SelectedDate.HasValue)
                _vm.UpdateDataForSelectedDay(DayCalendar.SelectedDate.Value);
        }

        private void BrowseExportPath_Click(object sender, RoutedEventArgs e)
        {
            // A null export path starts the dialog with an empty path.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = _vm.ExportVm.ExportPath ?? "" })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    _vm.ExportVm.ExportPath = dialog.SelectedPath;
            }
        }
    }
}
