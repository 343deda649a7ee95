// Stand-in for the Visifire WPF chart control, with only what the meter client uses. It draws its
// series and trend lines itself, scaled to the control's size.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Visifire.Charts
{
    /// <summary>
    /// How a series is drawn.
    /// </summary>
    public enum RenderAs
    {
        Column,
        SplineArea
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double YValue { get; set; }
    }

    public class TrendLine
    {
        public double LineThickness { get; set; }
        public Brush LineColor { get; set; }
        public double Value { get; set; }
    }

    public class DataSeries
    {
        private RenderAs renderAs;

        public DataSeries()
        {
            DataPoints = new ObservableCollection<DataPoint>();
            DataPoints.CollectionChanged += (sender, e) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public RenderAs RenderAs
        {
            get { return renderAs; }
            set
            {
                renderAs = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public ObservableCollection<DataPoint> DataPoints { get; private set; }

        internal event EventHandler Changed;
    }

    /// <summary>
    /// Draws each series as columns or a filled area and each trend line as a horizontal line,
    /// redrawn whenever points, series or lines change.
    /// </summary>
    public class Chart : FrameworkElement
    {
        private static readonly Brush Fill = new SolidColorBrush(Color.FromArgb(160, 0x41, 0x69, 0xE1));

        public Chart()
        {
            Series = new ObservableCollection<DataSeries>();
            TrendLines = new ObservableCollection<TrendLine>();
            Series.CollectionChanged += Series_CollectionChanged;
            TrendLines.CollectionChanged += (sender, e) => InvalidateVisual();
        }

        public ObservableCollection<DataSeries> Series { get; private set; }
        public ObservableCollection<TrendLine> TrendLines { get; private set; }
        /// <summary>
        /// The value is stored but never read here, so no toolbar appears either way, unlike
        /// Visifire, which shows its chart toolbar when this is true.
        /// </summary>
        public bool ToolBarEnabled { get; set; }

        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (DataSeries series in e.NewItems)
                    series.Changed += (s, a) => InvalidateVisual();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight;
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));

            DataPoint[] points = Series.SelectMany(s => s.DataPoints).ToArray();
            double[] values = points.Select(p => p.YValue).Concat(TrendLines.Select(t => t.Value)).ToArray();
            if (values.Length == 0)
                return;
            double minY = Math.Min(0, values.Min()), maxY = Math.Max(values.Max(), minY + 1);
            Func<double, double> y = v => height - (v - minY) / (maxY - minY) * height;

            foreach (DataSeries series in Series)
            {
                int count = series.DataPoints.Count;
                if (count == 0)
                    continue;
                double minX = series.DataPoints.Min(p => p.XValue), maxX = series.DataPoints.Max(p => p.XValue);
                if (series.RenderAs == RenderAs.Column)
                {
                    // Columns share the width evenly in list order and XValue is ignored, unlike
                    // Visifire, which places each column at its XValue on the axis.
                    double slot = width / count;
                    for (int i = 0; i < count; i++)
                    {
                        double top = y(series.DataPoints[i].YValue), bottom = y(0);
                        dc.DrawRectangle(Fill, null, new Rect(i * slot + slot * 0.1, Math.Min(top, bottom),
                            slot * 0.8, Math.Abs(bottom - top)));
                    }
                }
                else
                {
                    Func<double, double> x = v => maxX > minX ? (v - minX) / (maxX - minX) * width : width / 2;
                    StreamGeometry area = new StreamGeometry();
                    using (StreamGeometryContext context = area.Open())
                    {
                        context.BeginFigure(new Point(x(series.DataPoints[0].XValue), y(0)), true, true);
                        foreach (DataPoint point in series.DataPoints)
                            context.LineTo(new Point(x(point.XValue), y(point.YValue)), true, false);
                        context.LineTo(new Point(x(series.DataPoints[count - 1].XValue), y(0)), true, false);
                    }
                    dc.DrawGeometry(Fill, null, area);
                }
            }

            foreach (TrendLine line in TrendLines)
                dc.DrawLine(new Pen(line.LineColor, line.LineThickness), new Point(0, y(line.Value)),
                    new Point(width, y(line.Value)));
        }
    }
}
