// Stand-in for OxyPlot.Wpf's PlotView (OxyPlot.Wpf is not served by NuGet here).
// Only a bindable Model; it draws each visible line series of the model as a plain polyline over the control, without axes or legend.
using OxyPlot.Series;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Scales all visible, non-empty line series to the control by the data's own extremes, unlike
    /// OxyPlot, which maps points through the model's axes, and redraws only when Model itself is
    /// replaced, not on InvalidatePlot.
    /// </summary>
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        private static readonly Brush[] LineBrushes = { Brushes.Blue, Brushes.Red, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Brown };

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            var series = Model?.Series.OfType<LineSeries>().Where(s => s.IsVisible && s.Points.Count > 0).ToList();
            if (series == null || series.Count == 0) return;

            var points = series.SelectMany(s => s.Points).ToList();
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            Point ToScreen(DataPoint p) => new Point(
                maxX > minX ? (p.X - minX) / (maxX - minX) * ActualWidth : ActualWidth / 2,
                maxY > minY ? (maxY - p.Y) / (maxY - minY) * ActualHeight : ActualHeight / 2);

            for (int i = 0; i < series.Count; i++)
            {
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(ToScreen(series[i].Points[0]), false, false);
                    context.PolyLineTo(series[i].Points.Skip(1).Select(ToScreen).ToList(), true, false);
                }
                drawingContext.DrawGeometry(null, new Pen(LineBrushes[i % LineBrushes.Length], 1), geometry);
            }
        }
    }
}
