// Plain stand-in for the WinForms charting namespace (System.Windows.Forms.DataVisualization.Charting);
// Mono's copy throws NotImplementedException. Used by PelvaNix's charts: areas, axes, series, points,
// titles, legends and their collections. Painting and mouse handling live in Chart.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>A list of chart elements that repaints its chart when it changes.</summary>
    public abstract class ChartElementCollection<T> : Collection<T>
    {
        internal ChartElementCollection(Chart chart) => Chart = chart;

        internal Chart Chart { get; }

        internal virtual void Attach(T item) { }

        protected override void InsertItem(int index, T item)
        {
            Attach(item);
            base.InsertItem(index, item);
            Chart?.OnElementsChanged();
        }

        protected override void SetItem(int index, T item)
        {
            Attach(item);
            base.SetItem(index, item);
            Chart?.OnElementsChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            Chart?.OnElementsChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Chart?.OnElementsChanged();
        }
    }

    public class ChartAreaCollection : ChartElementCollection<ChartArea>
    {
        internal ChartAreaCollection(Chart chart) : base(chart) { }

        internal override void Attach(ChartArea item)
        {
            item.Chart = Chart;
            item.HasLayout = false;
        }
    }

    public class SeriesCollection : ChartElementCollection<Series>
    {
        internal SeriesCollection(Chart chart) : base(chart) { }

        internal override void Attach(Series item) => item.Chart = Chart;
    }

    public class TitleCollection : ChartElementCollection<Title>
    {
        internal TitleCollection(Chart chart) : base(chart) { }

        /// <summary>Adds a title showing the given text and returns it.</summary>
        public Title Add(string text)
        {
            var title = new Title(text);
            Add(title);
            return title;
        }
    }

    public class LegendCollection : ChartElementCollection<Legend>
    {
        internal LegendCollection(Chart chart) : base(chart) { }
    }

    public class CustomLabelsCollection : ChartElementCollection<CustomLabel>
    {
        internal CustomLabelsCollection(Chart chart) : base(chart) { }
    }

    public class Title
    {
        public Title(string text) => Text = text;

        public string Text { get; set; }
    }

    public class Legend
    {
        public Legend(string name) => Name = name;

        public string Name { get; set; }
        public Docking Docking { get; set; } = Docking.Right;
    }

    public class ChartArea
    {
        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis(this, AxisName.X);
            AxisY = new Axis(this, AxisName.Y);
            CursorX = new Cursor(AxisX);
            CursorY = new Cursor(AxisY);
        }

        public string Name { get; set; }
        public Axis AxisX { get; }
        public Axis AxisY { get; }
        public Cursor CursorX { get; }
        public Cursor CursorY { get; }
        internal Chart Chart { get; set; }
        /// <summary>Plot rectangle (inside the axes) of the last layout, in client pixels.</summary>
        internal RectangleF PlotRectangle { get; set; }
        internal bool HasLayout { get; set; }

        /// <summary>Axis ranges follow the data on every paint; this only asks for a repaint.</summary>
        public void RecalculateAxesScale() => Chart?.OnElementsChanged();

        internal IEnumerable<Series> GetSeries() => Chart == null
            ? Enumerable.Empty<Series>()
            : Chart.Series.Where(series => Chart.FindArea(series) == this);

        internal RectangleF GetPlotRectangle()
        {
            if (Chart == null)
            {
                throw new InvalidOperationException("The chart area is not part of a chart.");
            }

            Chart.EnsureLayout();
            return PlotRectangle;
        }
    }

    public class LabelStyle
    {
        /// <summary>.NET format string for the labels; a DateTime format on DateTime axes.</summary>
        public string Format { get; set; } = string.Empty;
        /// <summary>Label font; null uses the chart's font.</summary>
        public Font Font { get; set; }
    }

    public class Grid
    {
        public Color LineColor { get; set; } = Color.Black;
        public int LineWidth { get; set; } = 1;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
    }

    public class TickMark : Grid
    {
    }

    public class CustomLabel
    {
        public double FromPosition { get; set; }
        public double ToPosition { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    public class AxisScrollBar
    {
        public bool Enabled { get; set; } = true;
    }

    public class Axis
    {
        internal Axis(ChartArea area, AxisName axisName)
        {
            Area = area;
            AxisName = axisName;
            ScaleView = new AxisScaleView(this);
            CustomLabels = new CustomLabelsCollection(null);
        }

        internal ChartArea Area { get; }
        public AxisName AxisName { get; }
        public string Title { get; set; } = string.Empty;
        /// <summary>Title font; null uses the chart's font.</summary>
        public Font TitleFont { get; set; }
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        /// <summary>Fixed lower end of the axis; NaN takes it from the data.</summary>
        public double Minimum { get; set; } = double.NaN;
        /// <summary>Fixed upper end of the axis; NaN takes it from the data.</summary>
        public double Maximum { get; set; } = double.NaN;
        /// <summary>Distance between labels and grid lines in axis units (days on DateTime axes); 0 is automatic.</summary>
        public double Interval { get; set; }
        public DateTimeIntervalType IntervalType { get; set; } = DateTimeIntervalType.Auto;
        /// <summary>With an automatic range, makes the value axis include zero.</summary>
        public bool IsStartedFromZero { get; set; } = true;
        public Color LineColor { get; set; } = Color.Black;
        public int LineWidth { get; set; } = 1;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        public Grid MajorGrid { get; } = new Grid { LineColor = Color.Silver };
        /// <summary>Kept for the callers; minor grid lines are not drawn.</summary>
        public Grid MinorGrid { get; } = new Grid();
        public TickMark MajorTickMark { get; } = new TickMark();
        /// <summary>Kept for the callers; minor tick marks are not drawn.</summary>
        public TickMark MinorTickMark { get; } = new TickMark();
        public AxisScaleView ScaleView { get; }
        public AxisScrollBar ScrollBar { get; } = new AxisScrollBar();
        public CustomLabelsCollection CustomLabels { get; }
        internal bool IsX => AxisName == AxisName.X;

        /// <summary>True when a series on this axis has DateTime values (stored as OLE automation dates).</summary>
        internal bool IsDateTime =>
            Area.GetSeries().Any(series => (IsX ? series.XValueType : series.YValueType) == ChartValueType.DateTime);

        /// <summary>Converts an axis value to a client pixel position over the painted plot area.</summary>
        public double ValueToPixelPosition(double axisValue)
        {
            RectangleF plot = Area.GetPlotRectangle();
            GetViewRange(out double minimum, out double maximum);
            double fraction = (axisValue - minimum) / (maximum - minimum);
            return IsX ? plot.Left + fraction * plot.Width : plot.Bottom - fraction * plot.Height;
        }

        /// <summary>Converts a client pixel position to an axis value; the exact inverse of ValueToPixelPosition.</summary>
        public double PixelPositionToValue(double position)
        {
            RectangleF plot = Area.GetPlotRectangle();
            if (plot.Width <= 0 || plot.Height <= 0) return double.NaN;

            GetViewRange(out double minimum, out double maximum);
            double fraction = IsX ? (position - plot.Left) / plot.Width : (plot.Bottom - position) / plot.Height;
            return minimum + fraction * (maximum - minimum);
        }

        /// <summary>The range currently shown: the zoomed view, else the full axis range.</summary>
        internal void GetViewRange(out double minimum, out double maximum)
        {
            if (ScaleView.IsZoomed)
            {
                minimum = ScaleView.ZoomMinimum;
                maximum = ScaleView.ZoomMaximum;
                return;
            }

            GetFullRange(out minimum, out maximum);
        }

        /// <summary>
        /// The whole axis range: Minimum and Maximum where set, the rest from the data of the series
        /// on this axis. An automatic value axis is rounded out to whole intervals.
        /// </summary>
        internal void GetFullRange(out double minimum, out double maximum)
        {
            minimum = Minimum;
            maximum = Maximum;
            if (!double.IsNaN(minimum) && !double.IsNaN(maximum) && maximum > minimum) return;

            double dataMinimum = double.MaxValue;
            double dataMaximum = double.MinValue;
            bool hasColumns = false;
            foreach (Series series in Area.GetSeries())
            {
                hasColumns |= series.ChartType == SeriesChartType.Column;
                foreach (DataPoint point in series.Points)
                {
                    double value = IsX ? point.XValue : point.YValues.Length > 0 ? point.YValues[0] : double.NaN;
                    if (double.IsNaN(value) || double.IsInfinity(value)) continue;

                    dataMinimum = Math.Min(dataMinimum, value);
                    dataMaximum = Math.Max(dataMaximum, value);
                }
            }

            bool hasData = dataMinimum <= dataMaximum;
            if (!hasData)
            {
                dataMinimum = 0;
                dataMaximum = 1;
            }
            else if (IsX && hasColumns)
            {
                double halfWidth = Chart.GetColumnSpacing(Area) / 2;
                dataMinimum -= halfWidth;
                dataMaximum += halfWidth;
            }
            else if (!IsX && IsStartedFromZero)
            {
                dataMinimum = Math.Min(dataMinimum, 0);
                dataMaximum = Math.Max(dataMaximum, 0);
            }

            if (dataMaximum <= dataMinimum)
            {
                double pad = IsDateTime ? 1.0 / 1440 : 1;
                dataMinimum -= pad;
                dataMaximum += pad;
            }

            if (!IsX && hasData)
            {
                double step = Interval > 0 ? Interval : Chart.NiceStep((dataMaximum - dataMinimum) / 5);
                dataMinimum = Math.Floor(dataMinimum / step + 1e-9) * step;
                dataMaximum = Math.Ceiling(dataMaximum / step - 1e-9) * step;
            }

            if (double.IsNaN(minimum))
            {
                minimum = double.IsNaN(maximum) || dataMinimum < maximum ? dataMinimum : maximum - (dataMaximum - dataMinimum);
            }

            if (double.IsNaN(maximum))
            {
                maximum = dataMaximum > minimum ? dataMaximum : minimum + (dataMaximum - dataMinimum);
            }

            if (maximum <= minimum)
            {
                maximum = minimum + 1;
            }
        }
    }

    /// <summary>The visible part of an axis. Zoom narrows it, ZoomReset goes back through earlier zooms.</summary>
    public class AxisScaleView
    {
        private readonly Axis axis;
        private readonly Stack<KeyValuePair<double, double>> history = new Stack<KeyValuePair<double, double>>();

        internal AxisScaleView(Axis axis) => this.axis = axis;

        public bool Zoomable { get; set; } = true;
        /// <summary>Kept for the callers; scrolling moves the view freely.</summary>
        public DateTimeIntervalType SmallScrollMinSizeType { get; set; } = DateTimeIntervalType.Auto;
        internal double ZoomMinimum { get; private set; } = double.NaN;
        internal double ZoomMaximum { get; private set; } = double.NaN;
        internal bool IsZoomed => !double.IsNaN(ZoomMinimum);

        /// <summary>Lower end of the visible range (the axis minimum when not zoomed).</summary>
        public double ViewMinimum
        {
            get
            {
                axis.GetViewRange(out double minimum, out _);
                return minimum;
            }
        }

        /// <summary>Upper end of the visible range (the axis maximum when not zoomed).</summary>
        public double ViewMaximum
        {
            get
            {
                axis.GetViewRange(out _, out double maximum);
                return maximum;
            }
        }

        /// <summary>Shows only viewStart to viewEnd; the previous view is kept for ZoomReset.</summary>
        public void Zoom(double viewStart, double viewEnd)
        {
            if (double.IsNaN(viewStart) || double.IsNaN(viewEnd) || viewStart == viewEnd) return;

            history.Push(new KeyValuePair<double, double>(ZoomMinimum, ZoomMaximum));
            SetView(Math.Min(viewStart, viewEnd), Math.Max(viewStart, viewEnd));
        }

        /// <summary>Undoes the last zoom.</summary>
        public void ZoomReset() => ZoomReset(1);

        /// <summary>Undoes the last numberOfViews zooms; 0 goes back to the whole axis.</summary>
        public void ZoomReset(int numberOfViews)
        {
            var view = new KeyValuePair<double, double>(double.NaN, double.NaN);
            if (numberOfViews <= 0)
            {
                history.Clear();
            }
            else
            {
                for (int i = 0; i < numberOfViews && history.Count > 0; i++)
                {
                    view = history.Pop();
                }
            }

            SetView(view.Key, view.Value);
        }

        internal void SetView(double minimum, double maximum)
        {
            ZoomMinimum = minimum;
            ZoomMaximum = maximum;
            axis.Area.Chart?.OnElementsChanged();
        }
    }

    /// <summary>A cursor line and range selection along one axis of a chart area.</summary>
    public class Cursor
    {
        internal Cursor(Axis axis) => Axis = axis;

        internal Axis Axis { get; }
        /// <summary>Lets a click place the cursor.</summary>
        public bool IsUserEnabled { get; set; }
        /// <summary>Lets a drag select a range (and zoom a zoomable axis to it).</summary>
        public bool IsUserSelectionEnabled { get; set; }
        /// <summary>Kept for the callers; cursor and selection are not snapped.</summary>
        public double Interval { get; set; } = 1;
        public Color LineColor { get; set; } = Color.Red;
        public int LineWidth { get; set; } = 1;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        public double SelectionStart { get; set; } = double.NaN;
        public double SelectionEnd { get; set; } = double.NaN;

        /// <summary>Axis value of the cursor line; NaN hides it.</summary>
        internal double Position { get; private set; } = double.NaN;

        public void SetCursorPosition(double newPosition)
        {
            Position = newPosition;
            Axis.Area.Chart?.OnElementsChanged();
        }

        /// <summary>Places the cursor at a client pixel; roundToBoundary keeps it inside the view.</summary>
        public void SetCursorPixelPosition(PointF point, bool roundToBoundary)
        {
            double value = Axis.PixelPositionToValue(Axis.IsX ? point.X : point.Y);
            if (roundToBoundary && !double.IsNaN(value))
            {
                Axis.GetViewRange(out double minimum, out double maximum);
                value = Math.Max(minimum, Math.Min(maximum, value));
            }

            SetCursorPosition(value);
        }
    }

    public class Series : IDisposable
    {
        public Series(string name)
        {
            Name = name;
            Points = new DataPointCollection(this);
        }

        public string Name { get; set; }
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Line;
        /// <summary>Name of the chart area; empty uses the chart's first area.</summary>
        public string ChartArea { get; set; } = string.Empty;
        /// <summary>Name of the legend; empty uses the chart's first legend.</summary>
        public string Legend { get; set; } = string.Empty;
        public bool IsVisibleInLegend { get; set; } = true;
        /// <summary>Line, marker and column colour; Empty picks one from the chart's palette.</summary>
        public Color Color { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public MarkerStyle MarkerStyle { get; set; } = MarkerStyle.None;
        public int MarkerSize { get; set; } = 5;
        public ChartValueType XValueType { get; set; } = ChartValueType.Auto;
        public ChartValueType YValueType { get; set; } = ChartValueType.Auto;
        /// <summary>Kept for the callers; points are always placed by their X value.</summary>
        public bool IsXValueIndexed { get; set; }
        /// <summary>Kept for the callers; no tooltips are shown.</summary>
        public string ToolTip { get; set; } = string.Empty;
        /// <summary>Kept for the callers; value labels are not drawn.</summary>
        public bool IsValueShownAsLabel { get; set; }
        public DataPointCollection Points { get; }
        internal Chart Chart { get; set; }

        public void Dispose() { }
    }

    public class DataPoint
    {
        internal DataPoint(double xValue, double[] yValues)
        {
            XValue = xValue;
            YValues = yValues;
        }

        /// <summary>X value; DateTime values are stored as OLE automation dates.</summary>
        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public object Tag { get; set; }
        /// <summary>Kept for the callers; point labels are not drawn.</summary>
        public string Label { get; set; } = string.Empty;
        /// <summary>Kept for the callers; axis labels come from the axis or its custom labels.</summary>
        public string AxisLabel { get; set; } = string.Empty;
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Series series;

        internal DataPointCollection(Series series) => this.series = series;

        /// <summary>Adds a point and returns its index. DateTime values are stored with ToOADate.</summary>
        public int AddXY(object xValue, params object[] yValue)
        {
            Add(new DataPoint(ToDouble(xValue, true), yValue.Select(value => ToDouble(value, false)).ToArray()));
            series.Chart?.OnElementsChanged();
            return Count - 1;
        }

        /// <summary>Replaces all points with pairs taken from the X values and the Y value lists.</summary>
        public void DataBindXY(IEnumerable xValue, params IEnumerable[] yValues)
        {
            Clear();
            List<object> xs = xValue.Cast<object>().ToList();
            List<List<object>> ys = yValues.Select(values => values.Cast<object>().ToList()).ToList();
            for (int i = 0; i < xs.Count; i++)
            {
                double[] y = ys.Select(values => i < values.Count ? ToDouble(values[i], false) : double.NaN).ToArray();
                Add(new DataPoint(ToDouble(xs[i], true), y));
            }

            series.Chart?.OnElementsChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            series.Chart?.OnElementsChanged();
        }

        private double ToDouble(object value, bool isX)
        {
            if (value is DateTime dateTime)
            {
                if (isX && series.XValueType == ChartValueType.Auto)
                {
                    series.XValueType = ChartValueType.DateTime;
                }
                else if (!isX && series.YValueType == ChartValueType.Auto)
                {
                    series.YValueType = ChartValueType.DateTime;
                }

                return dateTime.ToOADate();
            }

            return value == null ? double.NaN : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
