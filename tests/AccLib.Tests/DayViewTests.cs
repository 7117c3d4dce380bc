/*
 * Opens generated logger files through MainWindowViewModel, selects a day and checks what
 * SelectedDayViewModel builds from it. It checks the plot line names and counts, the series of the
 * plot model before and after a line is deselected, and the reduced and raw tables. The second
 * test mixes data types from several VERTEX MOTION files.
 */
using OxyPlot.Series;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static AccLib.Tests.Logger;

namespace AccLib.Tests
{
    public class DayViewTests
    {
        [Fact]
        public async Task ShowsPlotLinesAndTablesOfSelectedDay()
        {
            var vm = await Open(VertexPlusFile(NewFolder()));
            vm.UpdateDataForSelectedDay(Day1.AddHours(15));

            var lines = vm.SelectedDayVm.PlotLines.ToDictionary(line => line.Name);
            Assert.Equal(Enum.GetNames(typeof(Globals.Line)), vm.SelectedDayVm.PlotLines.Select(line => line.Name));
            var accX = lines["AccX"];
            // 166 samples at 2 Hz span 83 s, which is 41.5 intervals of 2 s, so the last, partial
            // interval makes 42.
            Assert.Equal(42, accX.Line.Count); // 166 samples at 2 Hz in intervals of 2 s
            // interval 10:00:10 holds the samples 20 to 23
            Assert.Equal(10 + 10 / 3600.0, accX.Line[5].X, 9);
            Assert.Equal(Enumerable.Range(20, 4).Average(k => Varying(k)[0] / 32.0), accX.Line[5].Y, 9);
            // The sector was written at 21 degrees Celsius.
            Assert.Equal(21, lines["Temperature"].Line[0].Y);
            Assert.True(lines["AccAbsolute"].Line[5].Y > 0 && lines["AccVariance"].Line[5].Y > 0);
            Assert.False(lines["MagX"].IsVisible);
            Assert.False(lines["Pressure"].IsVisible);

            string[] shown = { "AccX", "AccY", "AccZ", "AccAbsolute", "AccVariance", "Temperature" };
            Assert.Equal(shown, vm.SelectedDayVm.PlotModel.Series.Select(series => series.Title));
            // Deselecting fires the handler that rebuilds the plot model.
            accX.IsSelected = false;
            Assert.Equal(shown.Skip(1), vm.SelectedDayVm.PlotModel.Series.Select(series => series.Title));
            // AccY is now the first series, still with all 42 points.
            Assert.Equal(42, ((LineSeries)vm.SelectedDayVm.PlotModel.Series[0]).Points.Count);

            Assert.Equal(42, vm.SelectedDayVm.ReducedTable.Rows.Count);
            Assert.Equal("10:00:10", vm.SelectedDayVm.ReducedTable.Rows[5]["Time"]);
            var raw = vm.SelectedDayVm.RawDataTables.Single();
            Assert.Equal(166, raw.Rows.Count);
            Assert.Equal("10:00:00.500", raw.Rows[1]["Time"]);
            Assert.Equal(Varying(1)[2] / 32.0, raw.Rows[1]["Acc Z [g]"]);

            // No sector starts on Day1 + 1, so every line is empty.
            vm.UpdateDataForSelectedDay(Day1.AddDays(1));
            Assert.All(vm.SelectedDayVm.PlotLines, line => Assert.Empty(line.Line));
        }

        [Fact]
        public async Task ShowsPressureAndLightOfVertexMotionDay()
        {
            var vm = await Open(VertexMotionFiles(NewFolder(), VMAcc, VMPres, VMLight));
            vm.UpdateDataForSelectedDay(Day1);

            var lines = vm.SelectedDayVm.PlotLines.ToDictionary(line => line.Name);
            Assert.Equal(83, lines["Pressure"].Line.Count); // 166 samples at 1 Hz
            Assert.Equal(125, lines["Light"].Line.Count); // 249 samples at 1 Hz
            // 166 samples at 10 Hz span 16.6 s, so there are 9 intervals of 2 s.
            Assert.Equal(9, lines["AccX"].Line.Count); // 166 samples at 10 Hz
            Assert.False(lines["Temperature"].IsVisible);
            // One raw table for each of the three loaded files.
            Assert.Equal(3, vm.SelectedDayVm.RawDataTables.Count);
        }
    }
}
