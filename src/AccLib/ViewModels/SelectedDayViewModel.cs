/*
 * Turns the loaded data sets of the selected day into three views: one named line of plot points
 * per Globals.Line, an OxyPlot model of the selected lines, and tables of reduced and raw values.
 * GetPlotData must run before GetReducedTableData, because the reduced table is built from
 * PlotLines and not from the data sets. Every property setter skips an equal value and raises
 * PropertyChanged, so the view rebinds only when a new object is assigned. Toggling IsSelected on
 * any line rebuilds the plot model.
 */
using AccLib.Model;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace AccLib.ViewModels
{
    public class SelectedDayViewModel : BaseViewModel
    {
        private SelectedDay _selectedDay;
        private List<DataPointLines> _plotLines;
        private PlotModel _plotModel;
        private DataTable _reducedTable;
        private List<DataTable> _rawDataTables;

        public SelectedDayViewModel(MainWindowViewModel vm)
        {
            SelectedDay = new SelectedDay(vm);
            PlotLines = new List<DataPointLines>();
            PlotModel = new PlotModel();
        }

        #region properties

        public SelectedDay SelectedDay
        {
            get => _selectedDay;
            set
            {
                // Equals on these reference types compares identity, so assigning the same object
                // again raises no event.
                if (Equals(_selectedDay, value)) return;
                _selectedDay = value;
                OnPropertyChanged(nameof(SelectedDay));
            }
        }
        public List<DataPointLines> PlotLines
        {
            get => _plotLines;
            set
            {
                if (Equals(_plotLines, value)) return;
                _plotLines = value;
                OnPropertyChanged(nameof(PlotLines));
            }
        }
        public PlotModel PlotModel
        {
            get => _plotModel;
            set
            {
                if (Equals(_plotModel, value)) return;
                _plotModel = value;
                OnPropertyChanged(nameof(PlotModel));
            }
        }
        public DataTable ReducedTable
        {
            get => _reducedTable;
            set
            {
                if (Equals(_reducedTable, value)) return;
                _reducedTable = value;
                OnPropertyChanged(nameof(ReducedTable));
            }
        }
        public List<DataTable> RawDataTables
        {
            get => _rawDataTables;
            set
            {
                if (Equals(_rawDataTables, value)) return;
                _rawDataTables = value;
                OnPropertyChanged(nameof(RawDataTables));
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Creates a line of the reduced intervals of the day for every Globals.Line, x in hours of the day
        /// </summary>
        public void GetPlotData()
        {
            // A data set that also carries temperature is taken in place of the plain one when it
            // exists.
            DailyDataSet acc = SelectedDay.DailyAccTmpSet.Exist ? SelectedDay.DailyAccTmpSet : SelectedDay.DailyAccSet;
            DailyDataSet mag = SelectedDay.DailyMagTmpSet.Exist ? SelectedDay.DailyMagTmpSet : SelectedDay.DailyMagSet;
            // Temperature comes from the first existing set among AccTmp, MagTmp and Temp, in that
            // order.
            DailyDataSet temperature = SelectedDay.DailyAccTmpSet.Exist ? SelectedDay.DailyAccTmpSet : SelectedDay.DailyMagTmpSet.Exist ? SelectedDay.DailyMagTmpSet : SelectedDay.DailyTempSet;
            // In the combined sets temperature follows x, y, z, so it is column 3. The plain
            // temperature set has one value, column 0.
            int temperatureIndex = temperature == SelectedDay.DailyTempSet ? 0 : 3;

            var lines = new List<DataPointLines>();
            // Lines are made in the declaration order of Globals.Line, which is also the order of
            // the plot series and the table columns.
            foreach (Globals.Line line in Enum.GetValues(typeof(Globals.Line)))
            {
                List<DataPoint> points;
                switch (line)
                {
                    case Globals.Line.AccX: points = GetPoints(acc, i => acc.ReducedData[i].Data[0]); break;
                    case Globals.Line.AccY: points = GetPoints(acc, i => acc.ReducedData[i].Data[1]); break;
                    case Globals.Line.AccZ: points = GetPoints(acc, i => acc.ReducedData[i].Data[2]); break;
                    case Globals.Line.AccAbsolute: points = GetPoints(acc, i => acc.Absolutes[i]); break;
                    case Globals.Line.AccVariance: points = GetPoints(acc, i => acc.Variances[i]); break;
                    case Globals.Line.MagX: points = GetPoints(mag, i => mag.ReducedData[i].Data[0]); break;
                    case Globals.Line.MagY: points = GetPoints(mag, i => mag.ReducedData[i].Data[1]); break;
                    case Globals.Line.MagZ: points = GetPoints(mag, i => mag.ReducedData[i].Data[2]); break;
                    case Globals.Line.MagAbsolute: points = GetPoints(mag, i => mag.Absolutes[i]); break;
                    case Globals.Line.MagVariance: points = GetPoints(mag, i => mag.Variances[i]); break;
                    case Globals.Line.Pressure: points = GetPoints(SelectedDay.DailyPresSet, i => SelectedDay.DailyPresSet.ReducedData[i].Data[0]); break;
                    case Globals.Line.Light: points = GetPoints(SelectedDay.DailyLightSet, i => SelectedDay.DailyLightSet.ReducedData[i].Data[0]); break;
                    // Every Line not named above takes the temperature column.
                    default: points = GetPoints(temperature, i => temperature.ReducedData[i].Data[temperatureIndex]); break;
                }

                var dataPointLines = new DataPointLines(line.ToString(), points);
                // A line without points is neither shown nor selected. This keeps it out of the
                // plot and out of the reduced table.
                dataPointLines.IsVisible = points.Count > 0;
                dataPointLines.IsSelected = dataPointLines.IsVisible;
                // Each new line gets a handler that rebuilds the plot when the line is selected or
                // deselected.
                dataPointLines.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(DataPointLines.IsSelected)) UpdatePlotModel(); };
                lines.Add(dataPointLines);
            }

            // PlotLines must be assigned before UpdatePlotModel, which reads it.
            PlotLines = lines;
            UpdatePlotModel();
        }

        /// <summary>
        /// Creates a table with a row for every interval of the day with data and a column for every line with data
        /// </summary>
        public void GetReducedTableData()
        {
            var table = new DataTable();
            table.Columns.Add("Time");
            // Only lines with data become columns.
            var linesWithData = PlotLines.Where(line => line.IsVisible).ToList();
            foreach (var line in linesWithData)
                table.Columns.Add(line.Name, typeof(double));

            // Rows are keyed by X in hours and kept sorted, so rows come out in time order while
            // the lines are walked one after another. A line without a point at some X leaves that
            // cell DBNull.
            var rows = new SortedDictionary<double, DataRow>();
            foreach (var line in linesWithData)
            {
                foreach (var point in line.Line)
                {
                    if (!rows.TryGetValue(point.X, out DataRow row))
                    {
                        row = table.NewRow();
                        // For X = 10 + 10/3600 the Time cell reads "10:00:10".
                        row[0] = TimeSpan.FromHours(point.X).ToString(@"hh\:mm\:ss");
                        rows.Add(point.X, row);
                    }
                    row[line.Name] = point.Y;
                }
            }
            foreach (var row in rows.Values)
                table.Rows.Add(row);

            ReducedTable = table;
        }

        /// <summary>
        /// Creates a table of the raw samples of the day for every loaded data type
        /// </summary>
        public void GetRawDataTables()
        {
            // A table is added only for each data set that exists, in this fixed order. The number
            // of labels is the number of values read from each sample.
            var tables = new List<DataTable>();
            AddRawDataTable(tables, SelectedDay.DailyAccTmpSet, "Acc X [g]", "Acc Y [g]", "Acc Z [g]", "Temperature [Celsius]");
            AddRawDataTable(tables, SelectedDay.DailyAccSet, "Acc X [g]", "Acc Y [g]", "Acc Z [g]");
            AddRawDataTable(tables, SelectedDay.DailyMagTmpSet, "Mag X [G]", "Mag Y [G]", "Mag Z [G]", "Temperature [Celsius]");
            AddRawDataTable(tables, SelectedDay.DailyMagSet, "Mag X [G]", "Mag Y [G]", "Mag Z [G]");
            AddRawDataTable(tables, SelectedDay.DailyPresSet, "Pressure [bar]");
            AddRawDataTable(tables, SelectedDay.DailyLightSet, "Light [Lux]");
            AddRawDataTable(tables, SelectedDay.DailyTempSet, "Temperature [Celsius]");
            RawDataTables = tables;
        }

        /// <summary>
        /// Returns no points when the set does not exist. An interval with null reduced data is
        /// skipped, so the selector sees only intervals with data. X is the interval start in
        /// hours: Time 36010 s gives 10.0028.
        /// </summary>
        private static List<DataPoint> GetPoints(DailyDataSet dailyDataSet, Func<int, double> value)
        {
            var points = new List<DataPoint>();
            if (dailyDataSet.Exist)
            {
                for (int i = 0; i < dailyDataSet.ReducedData.Length; i++)
                {
                    if (dailyDataSet.ReducedData[i] != null)
                        points.Add(new DataPoint(dailyDataSet.ReducedData[i].Time / 3600.0, value(i)));
                }
            }
            return points;
        }

        /// <summary>
        /// A new PlotModel is built each time and assigned, so the setter's notification makes the
        /// view redraw. Only selected lines become series.
        /// </summary>
        private void UpdatePlotModel()
        {
            var plotModel = new PlotModel();
            foreach (var line in PlotLines.Where(line => line.IsSelected))
            {
                var series = new LineSeries { Title = line.Name };
                series.Points.AddRange(line.Line);
                plotModel.Series.Add(series);
            }
            PlotModel = plotModel;
        }

        private static void AddRawDataTable(List<DataTable> tables, DailyDataSet dailyDataSet, params string[] columns)
        {
            if (!dailyDataSet.Exist) return;

            // The table is named after the data type of the day's first sector.
            var table = new DataTable(dailyDataSet.FirstSector.DataType.ToString());
            table.Columns.Add("Time");
            foreach (string column in columns)
                table.Columns.Add(column, typeof(double));

            foreach (DataLine dataLine in dailyDataSet.UnprocessedData)
            {
                object[] values = new object[columns.Length + 1];
                // Time is in seconds since midnight, so 36000.5 becomes "10:00:00.500".
                values[0] = TimeSpan.FromSeconds(dataLine.Time).ToString(@"hh\:mm\:ss\.fff");
                for (int j = 0; j < columns.Length; j++)
                    values[j + 1] = dataLine.Data[j];
                table.Rows.Add(values);
            }
            tables.Add(table);
        }

        #endregion
    }
}
