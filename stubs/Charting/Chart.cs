// Plain stand-in for the WinForms charting namespace (System.Windows.Forms.DataVisualization.Charting);
// Mono's copy throws NotImplementedException. Used by PelvaNix's charts: the Chart control, which
// paints titles, legends and chart areas itself and handles cursor selection, zoom and scrolling.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        private const float TickLength = 5;
        private const float ScrollBarHeight = 12;
        private const float LegendSwatchWidth = 24;

        /// <summary>
        /// Series with no colour take the next of these eight fixed colours by their index in
        /// Series, whereas the library takes default colours from the chart's Palette property,
        /// which is BrightPastel unless changed.
        /// </summary>
        private static readonly Color[] PaletteColors =
        {
            Color.SteelBlue, Color.DarkOrange, Color.ForestGreen, Color.Crimson,
            Color.MediumPurple, Color.SaddleBrown, Color.Teal, Color.Goldenrod
        };

        private static readonly double[] DateStepSeconds =
        {
            1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200,
            86400, 172800, 432000, 604800, 1209600, 2592000, 7776000, 15552000, 31536000
        };

        private Size layoutSize;
        private ChartArea dragArea;
        private bool dragScroll;
        private float dragStartX;
        private double dragStartViewMinimum;

        public Chart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            ChartAreas = new ChartAreaCollection(this);
            Series = new SeriesCollection(this);
            Titles = new TitleCollection(this);
            Legends = new LegendCollection(this);
        }

        /// <summary>Raised after the user zoomed (by a drag selection) or scrolled an axis.</summary>
        public event EventHandler<ViewEventArgs> AxisViewChanged;

        /// <summary>Raised after the user finished a drag selection with a cursor.</summary>
        public event EventHandler<CursorEventArgs> SelectionRangeChanged;

        public ChartAreaCollection ChartAreas { get; }
        public SeriesCollection Series { get; }
        public TitleCollection Titles { get; }
        public LegendCollection Legends { get; }
        /// <summary>Colour of a one-pixel frame around the chart; Empty draws none.</summary>
        public Color BorderlineColor { get; set; } = Color.Empty;

        /// <summary>Writes the chart as a PNG, painted as on screen (Paint event included) at its current size.</summary>
        public void SaveImage(Stream imageStream, ChartImageFormat format)
        {
            using (var bitmap = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height)))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    OnPaint(new PaintEventArgs(graphics, new Rectangle(Point.Empty, bitmap.Size)));
                }

                // The format argument is ignored and the image is always encoded as PNG, while the
                // library's SaveImage writes the ChartImageFormat it is given.
                bitmap.Save(imageStream, ImageFormat.Png);
            }
        }

        internal void OnElementsChanged()
        {
            if (!IsDisposed)
            {
                Invalidate();
            }
        }

        /// <summary>The area a series is drawn in: by name, or the first area when the name is empty.</summary>
        internal ChartArea FindArea(Series series) => string.IsNullOrEmpty(series.ChartArea)
            ? ChartAreas.FirstOrDefault()
            : ChartAreas.FirstOrDefault(area => area.Name == series.ChartArea);

        /// <summary>Lays the chart out without painting when no paint has done it for the current size.</summary>
        internal void EnsureLayout()
        {
            if (layoutSize == ClientSize && ChartAreas.All(area => area.HasLayout)) return;

            using (var bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                Render(graphics, ClientRectangle, false);
            }
        }

        /// <summary>Smallest distance between neighbouring X values of the area's column series (1 if none).</summary>
        internal static double GetColumnSpacing(ChartArea area)
        {
            double[] xs = area.GetSeries()
                .Where(series => series.ChartType == SeriesChartType.Column)
                .SelectMany(series => series.Points.Select(point => point.XValue))
                .Where(x => !double.IsNaN(x) && !double.IsInfinity(x))
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
            double spacing = double.MaxValue;
            for (int i = 1; i < xs.Length; i++)
            {
                spacing = Math.Min(spacing, xs[i] - xs[i - 1]);
            }

            return spacing == double.MaxValue ? 1 : spacing;
        }

        /// <summary>1, 2 or 5 times a power of ten, at least rawStep.</summary>
        internal static double NiceStep(double rawStep)
        {
            if (!(rawStep > 0) || double.IsInfinity(rawStep)) return 1;

            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
            foreach (double factor in new[] { 1.0, 2.0, 5.0 })
            {
                if (factor * magnitude >= rawStep * (1 - 1e-9)) return factor * magnitude;
            }

            return 10 * magnitude;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Render(e.Graphics, ClientRectangle, true);
            base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            dragArea = null;
            if (e.Button != MouseButtons.Left) return;

            ChartArea area = ChartAreas.FirstOrDefault(item => item.HasLayout && item.PlotRectangle.Contains(e.Location));
            if (area == null) return;

            if (GetScrollBarRectangle(area).Contains(e.Location))
            {
                // Dragging along the scroll bar moves the zoomed view by the same share of the whole axis.
                area.AxisX.GetViewRange(out dragStartViewMinimum, out _);
                dragArea = area;
                dragScroll = true;
                dragStartX = e.X;
                return;
            }

            if (area.CursorX.IsUserEnabled || area.CursorX.IsUserSelectionEnabled)
            {
                dragArea = area;
                dragScroll = false;
                dragStartX = ClampToPlot(area, e.X);
                if (area.CursorX.IsUserSelectionEnabled)
                {
                    double start = area.AxisX.PixelPositionToValue(dragStartX);
                    area.CursorX.SelectionStart = start;
                    area.CursorX.SelectionEnd = start;
                    Invalidate();
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragArea != null && dragScroll)
            {
                Axis axis = dragArea.AxisX;
                axis.GetFullRange(out double fullMinimum, out double fullMaximum);
                double shift = (e.X - dragStartX) / dragArea.PlotRectangle.Width * (fullMaximum - fullMinimum);
                ScrollView(dragArea, dragStartViewMinimum + shift);
            }
            else if (dragArea != null && dragArea.CursorX.IsUserSelectionEnabled)
            {
                dragArea.CursorX.SelectionEnd = dragArea.AxisX.PixelPositionToValue(ClampToPlot(dragArea, e.X));
                Invalidate();
            }

            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            ChartArea area = dragArea;
            dragArea = null;
            if (area != null && e.Button == MouseButtons.Left)
            {
                if (dragScroll)
                {
                    AxisViewChanged?.Invoke(this, new ViewEventArgs(area.AxisX));
                }
                else
                {
                    FinishSelection(area, ClampToPlot(area, e.X));
                }

                Invalidate();
            }

            base.OnMouseUp(e);
        }

        /// <summary>
        /// A drag of more than three pixels selects a range and zooms a zoomable axis to it; a shorter
        /// one is a click, which places the cursor.
        /// </summary>
        private void FinishSelection(ChartArea area, float endX)
        {
            Cursor cursor = area.CursorX;
            double start = area.AxisX.PixelPositionToValue(dragStartX);
            if (cursor.IsUserSelectionEnabled && Math.Abs(endX - dragStartX) > 3)
            {
                double end = area.AxisX.PixelPositionToValue(endX);
                double selectionStart = Math.Min(start, end);
                double selectionEnd = Math.Max(start, end);
                cursor.SelectionStart = selectionStart;
                cursor.SelectionEnd = selectionEnd;
                SelectionRangeChanged?.Invoke(this, new CursorEventArgs(area, area.AxisX, selectionStart, selectionEnd));
                if (area.AxisX.ScaleView.Zoomable)
                {
                    area.AxisX.ScaleView.Zoom(selectionStart, selectionEnd);
                    cursor.SelectionStart = double.NaN;
                    cursor.SelectionEnd = double.NaN;
                    AxisViewChanged?.Invoke(this, new ViewEventArgs(area.AxisX));
                }

                return;
            }

            cursor.SelectionStart = double.NaN;
            cursor.SelectionEnd = double.NaN;
            if (cursor.IsUserEnabled)
            {
                cursor.SetCursorPosition(start);
            }
        }

        /// <summary>Moves the zoomed view of the X axis to start at viewMinimum, kept inside the axis range.</summary>
        private static void ScrollView(ChartArea area, double viewMinimum)
        {
            Axis axis = area.AxisX;
            axis.GetFullRange(out double fullMinimum, out double fullMaximum);
            axis.GetViewRange(out double oldMinimum, out double oldMaximum);
            double size = oldMaximum - oldMinimum;
            viewMinimum = Math.Max(fullMinimum, Math.Min(fullMaximum - size, viewMinimum));
            axis.ScaleView.SetView(viewMinimum, viewMinimum + size);
        }

        private static float ClampToPlot(ChartArea area, float x) =>
            Math.Max(area.PlotRectangle.Left, Math.Min(area.PlotRectangle.Right, x));

        private static RectangleF GetScrollBarRectangle(ChartArea area)
        {
            // Shown only while the zoomed view is narrower than the whole axis, so there is something to scroll.
            Axis axis = area.AxisX;
            if (!axis.ScaleView.IsZoomed || !axis.ScrollBar.Enabled) return RectangleF.Empty;
            axis.GetFullRange(out double fullMinimum, out double fullMaximum);
            axis.GetViewRange(out double viewMinimum, out double viewMaximum);
            if (viewMinimum <= fullMinimum && viewMaximum >= fullMaximum) return RectangleF.Empty;

            RectangleF plot = area.PlotRectangle;
            return new RectangleF(plot.Left, plot.Bottom - ScrollBarHeight, plot.Width, ScrollBarHeight);
        }

        private static RectangleF GetScrollThumb(ChartArea area)
        {
            RectangleF bar = GetScrollBarRectangle(area);
            area.AxisX.GetFullRange(out double fullMinimum, out double fullMaximum);
            area.AxisX.GetViewRange(out double viewMinimum, out double viewMaximum);
            double span = fullMaximum - fullMinimum;
            float left = bar.Left + (float)(Math.Max(0, (viewMinimum - fullMinimum) / span) * bar.Width);
            float right = bar.Left + (float)(Math.Min(1, (viewMaximum - fullMinimum) / span) * bar.Width);
            right = Math.Max(right, Math.Min(bar.Right, left + 8));
            return new RectangleF(left, bar.Top + 2, Math.Max(1, right - left), bar.Height - 4);
        }

        /// <summary>Lays out titles, legends and chart areas within bounds and, when draw is set, paints them.</summary>
        private void Render(Graphics graphics, Rectangle bounds, bool draw)
        {
            if (draw)
            {
                using (var background = new SolidBrush(BackColor))
                {
                    graphics.FillRectangle(background, bounds);
                }
            }

            var rest = new RectangleF(bounds.X + 4, bounds.Y + 4, Math.Max(1, bounds.Width - 8), Math.Max(1, bounds.Height - 8));
            using (var titleFont = new Font(Font.FontFamily, Font.Size * 1.5f, FontStyle.Bold))
            using (var textBrush = new SolidBrush(ForeColor))
            using (var centered = new StringFormat { Alignment = StringAlignment.Center })
            {
                foreach (Title title in Titles.Where(item => !string.IsNullOrEmpty(item.Text)))
                {
                    SizeF size = graphics.MeasureString(title.Text, titleFont, (int)rest.Width);
                    if (draw)
                    {
                        graphics.DrawString(title.Text, titleFont, textBrush, new RectangleF(rest.X, rest.Y, rest.Width, size.Height), centered);
                    }

                    rest.Y += size.Height + 2;
                    rest.Height = Math.Max(1, rest.Height - size.Height - 2);
                }

                foreach (Legend legend in Legends)
                {
                    rest = RenderLegend(graphics, legend, rest, draw, textBrush);
                }
            }

            List<ChartArea> areas = ChartAreas.ToList();
            float areaHeight = rest.Height / Math.Max(1, areas.Count);
            for (int i = 0; i < areas.Count; i++)
            {
                RenderArea(graphics, areas[i], new RectangleF(rest.X, rest.Y + i * areaHeight, rest.Width, areaHeight), draw);
            }

            layoutSize = bounds.Size;
            // The frame is drawn whenever a colour is set. The library draws it only when
            // BorderlineDashStyle is also set to something other than NotSet.
            if (draw && !BorderlineColor.IsEmpty)
            {
                using (var border = new Pen(BorderlineColor))
                {
                    graphics.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                }
            }
        }

        /// <summary>Places (and draws) one legend at its docking side and returns the space left over.</summary>
        private RectangleF RenderLegend(Graphics graphics, Legend legend, RectangleF rest, bool draw, Brush textBrush)
        {
            bool isFirst = Legends.Count > 0 && Legends[0] == legend;
            List<Series> items = Series
                .Where(series => series.IsVisibleInLegend && (series.Legend == legend.Name || (string.IsNullOrEmpty(series.Legend) && isFirst)))
                .ToList();
            if (items.Count == 0) return rest;

            float lineHeight = Font.GetHeight(graphics) + 4;
            List<float> widths = items.Select(series => LegendSwatchWidth + 4 + graphics.MeasureString(series.Name, Font).Width + 10).ToList();
            if (legend.Docking == Docking.Top || legend.Docking == Docking.Bottom)
            {
                // One row of items centred across the chart.
                float top = legend.Docking == Docking.Top ? rest.Top : rest.Bottom - lineHeight;
                float x = Math.Max(rest.Left, rest.Left + (rest.Width - widths.Sum()) / 2);
                for (int i = 0; draw && i < items.Count; x += widths[i], i++)
                {
                    DrawLegendItem(graphics, items[i], x, top, lineHeight, textBrush);
                }

                return legend.Docking == Docking.Top
                    ? new RectangleF(rest.Left, rest.Top + lineHeight, rest.Width, Math.Max(1, rest.Height - lineHeight))
                    : new RectangleF(rest.Left, rest.Top, rest.Width, Math.Max(1, rest.Height - lineHeight));
            }

            // Left or right: one item per line, vertically centred beside the chart areas.
            float width = Math.Min(widths.Max(), rest.Width / 3);
            float left = legend.Docking == Docking.Right ? rest.Right - width : rest.Left;
            if (draw)
            {
                float y = rest.Top + Math.Max(0, (rest.Height - items.Count * lineHeight) / 2);
                foreach (Series series in items)
                {
                    DrawLegendItem(graphics, series, left, y, lineHeight, textBrush);
                    y += lineHeight;
                }
            }

            return legend.Docking == Docking.Right
                ? new RectangleF(rest.Left, rest.Top, Math.Max(1, rest.Width - width - 4), rest.Height)
                : new RectangleF(rest.Left + width + 4, rest.Top, Math.Max(1, rest.Width - width - 4), rest.Height);
        }

        private void DrawLegendItem(Graphics graphics, Series series, float x, float y, float lineHeight, Brush textBrush)
        {
            Color color = GetSeriesColor(series);
            float middle = y + lineHeight / 2;
            if (series.ChartType == SeriesChartType.Column)
            {
                using (var brush = new SolidBrush(color))
                {
                    graphics.FillRectangle(brush, x + 4, y + 3, LegendSwatchWidth - 8, lineHeight - 6);
                }
            }
            else if (series.ChartType == SeriesChartType.Point)
            {
                DrawMarker(graphics, series, color, x + LegendSwatchWidth / 2, middle);
            }
            else
            {
                using (Pen pen = CreatePen(color, Math.Min(series.BorderWidth, 4), series.BorderDashStyle))
                {
                    graphics.DrawLine(pen, x, middle, x + LegendSwatchWidth, middle);
                }
            }

            graphics.DrawString(series.Name, Font, textBrush, x + LegendSwatchWidth + 4, y + 2);
        }

        /// <summary>Lays out (and draws) one chart area: plot rectangle, grid, series, axes, labels, cursor and scroll bar.</summary>
        private void RenderArea(Graphics graphics, ChartArea area, RectangleF bounds, bool draw)
        {
            area.HasLayout = true;
            if (bounds.Width < 20 || bounds.Height < 20)
            {
                // Too small to plot: an empty plot rectangle makes PixelPositionToValue return NaN.
                area.PlotRectangle = RectangleF.Empty;
                return;
            }

            Axis axisX = area.AxisX;
            Axis axisY = area.AxisY;
            Font labelFontX = axisX.LabelStyle.Font ?? Font;
            Font labelFontY = axisY.LabelStyle.Font ?? Font;
            Font titleFontX = axisX.TitleFont ?? Font;
            Font titleFontY = axisY.TitleFont ?? Font;
            float labelHeightX = labelFontX.GetHeight(graphics);
            float titleHeightX = string.IsNullOrEmpty(axisX.Title) ? 0 : titleFontX.GetHeight(graphics) + 2;
            float titleWidthY = string.IsNullOrEmpty(axisY.Title) ? 0 : titleFontY.GetHeight(graphics) + 2;

            float top = bounds.Top + labelFontY.GetHeight(graphics) / 2 + 2;
            float bottom = Math.Max(top + 1, bounds.Bottom - TickLength - labelHeightX - titleHeightX - 2);
            List<KeyValuePair<double, string>> labelsY = GetLabels(graphics, axisY, bottom - top, labelFontY, out List<double> ticksY);
            float labelWidthY = labelsY.Count == 0 ? 0 : labelsY.Max(label => graphics.MeasureString(label.Value, labelFontY).Width);
            float left = bounds.Left + 2 + titleWidthY + labelWidthY + TickLength;

            // The X labels are measured twice: once to leave room for half of the last label, then for the final width.
            List<KeyValuePair<double, string>> labelsX = GetLabels(graphics, axisX, Math.Max(1, bounds.Right - left - 8), labelFontX, out _);
            float lastWidth = labelsX.Count == 0 ? 0 : graphics.MeasureString(labelsX[labelsX.Count - 1].Value, labelFontX).Width;
            float right = Math.Max(left + 1, bounds.Right - Math.Max(8, lastWidth / 2 + 2));
            labelsX = GetLabels(graphics, axisX, right - left, labelFontX, out List<double> ticksX);

            var plot = RectangleF.FromLTRB(left, top, right, bottom);
            area.PlotRectangle = plot;
            if (!draw) return;

            axisX.GetViewRange(out double minimumX, out double maximumX);
            axisY.GetViewRange(out double minimumY, out double maximumY);
            Func<double, float> toX = value => (float)(plot.Left + (value - minimumX) / (maximumX - minimumX) * plot.Width);
            Func<double, float> toY = value => (float)(plot.Bottom - (value - minimumY) / (maximumY - minimumY) * plot.Height);

            DrawGrid(graphics, axisX, plot, ticksX.Select(toX));
            DrawGrid(graphics, axisY, plot, ticksY.Select(toY));
            GraphicsState state = graphics.Save();
            graphics.SetClip(plot);
            foreach (Series series in area.GetSeries())
            {
                DrawSeries(graphics, area, series, plot, toX, toY, minimumY, maximumY, maximumX - minimumX);
            }

            graphics.Restore(state);
            DrawAxisLine(graphics, axisX, plot, ticksX.Select(toX));
            DrawAxisLine(graphics, axisY, plot, ticksY.Select(toY));
            using (var textBrush = new SolidBrush(ForeColor))
            {
                float lastRight = float.MinValue;
                foreach (KeyValuePair<double, string> label in labelsX)
                {
                    SizeF size = graphics.MeasureString(label.Value, labelFontX);
                    float x = toX(label.Key) - size.Width / 2;
                    if (x > lastRight + 2)
                    {
                        graphics.DrawString(label.Value, labelFontX, textBrush, x, plot.Bottom + TickLength);
                        lastRight = x + size.Width;
                    }
                }

                float lastTop = float.MaxValue;
                foreach (KeyValuePair<double, string> label in labelsY)
                {
                    SizeF size = graphics.MeasureString(label.Value, labelFontY);
                    float y = toY(label.Key) - size.Height / 2;
                    if (y + size.Height < lastTop + 1)
                    {
                        graphics.DrawString(label.Value, labelFontY, textBrush, plot.Left - TickLength - size.Width, y);
                        lastTop = y;
                    }
                }

                if (titleHeightX > 0)
                {
                    SizeF size = graphics.MeasureString(axisX.Title, titleFontX);
                    graphics.DrawString(axisX.Title, titleFontX, textBrush, plot.Left + (plot.Width - size.Width) / 2, plot.Bottom + TickLength + labelHeightX);
                }

                if (titleWidthY > 0)
                {
                    SizeF size = graphics.MeasureString(axisY.Title, titleFontY);
                    GraphicsState titleState = graphics.Save();
                    graphics.TranslateTransform(bounds.Left + 2, plot.Top + (plot.Height + size.Width) / 2);
                    graphics.RotateTransform(-90);
                    graphics.DrawString(axisY.Title, titleFontY, textBrush, 0, 0);
                    graphics.Restore(titleState);
                }
            }

            DrawCursor(graphics, area, plot, toX);
        }

        /// <summary>Major grid lines of one axis at the given pixel positions.</summary>
        private static void DrawGrid(Graphics graphics, Axis axis, RectangleF plot, IEnumerable<float> positions)
        {
            using (Pen pen = CreatePen(axis.MajorGrid.LineColor, axis.MajorGrid.LineWidth, axis.MajorGrid.LineDashStyle))
            {
                foreach (float position in positions)
                {
                    DrawAcross(graphics, pen, axis.IsX, position, axis.IsX ? plot.Top : plot.Left, axis.IsX ? plot.Bottom : plot.Right);
                }
            }
        }

        /// <summary>The axis line along the plot edge (bottom for X, left for Y) and its major tick marks.</summary>
        private static void DrawAxisLine(Graphics graphics, Axis axis, RectangleF plot, IEnumerable<float> positions)
        {
            TickMark tickMark = axis.MajorTickMark;
            float edge = axis.IsX ? plot.Bottom : plot.Left;
            float outside = axis.IsX ? plot.Bottom + TickLength : plot.Left - TickLength;
            using (Pen line = CreatePen(axis.LineColor, axis.LineWidth, axis.LineDashStyle))
            using (Pen tick = CreatePen(tickMark.LineColor, tickMark.LineWidth, tickMark.LineDashStyle))
            {
                DrawAcross(graphics, line, !axis.IsX, edge, axis.IsX ? plot.Left : plot.Top, axis.IsX ? plot.Right : plot.Bottom);
                foreach (float position in positions)
                {
                    DrawAcross(graphics, tick, axis.IsX, position, edge, outside);
                }
            }
        }

        /// <summary>A vertical line at x = position from y = from to to, or a horizontal one at y = position.</summary>
        private static void DrawAcross(Graphics graphics, Pen pen, bool vertical, float position, float from, float to)
        {
            if (vertical)
            {
                graphics.DrawLine(pen, position, from, position, to);
            }
            else
            {
                graphics.DrawLine(pen, from, position, to, position);
            }
        }

        private void DrawCursor(Graphics graphics, ChartArea area, RectangleF plot, Func<double, float> toX)
        {
            Cursor cursor = area.CursorX;
            if (!double.IsNaN(cursor.SelectionStart) && !double.IsNaN(cursor.SelectionEnd))
            {
                float x1 = Math.Max(plot.Left, Math.Min(plot.Right, toX(cursor.SelectionStart)));
                float x2 = Math.Max(plot.Left, Math.Min(plot.Right, toX(cursor.SelectionEnd)));
                using (var brush = new SolidBrush(Color.FromArgb(80, Color.SkyBlue)))
                {
                    graphics.FillRectangle(brush, Math.Min(x1, x2), plot.Top, Math.Abs(x2 - x1), plot.Height);
                }
            }

            float cursorX = double.IsNaN(cursor.Position) ? float.NaN : toX(cursor.Position);
            if (cursorX >= plot.Left && cursorX <= plot.Right)
            {
                using (Pen pen = CreatePen(cursor.LineColor, cursor.LineWidth, cursor.LineDashStyle))
                {
                    graphics.DrawLine(pen, cursorX, plot.Top, cursorX, plot.Bottom);
                }
            }

            RectangleF bar = GetScrollBarRectangle(area);
            if (!bar.IsEmpty)
            {
                using (var track = new SolidBrush(Color.FromArgb(230, 230, 230)))
                using (var thumb = new SolidBrush(Color.FromArgb(160, 160, 160)))
                {
                    // The scroll bar here is only a track and a draggable thumb. The library's
                    // scroll bar also shows small-scroll and reset-zoom buttons by default.
                    graphics.FillRectangle(track, bar);
                    graphics.FillRectangle(thumb, GetScrollThumb(area));
                }
            }
        }

        private void DrawSeries(Graphics graphics, ChartArea area, Series series, RectangleF plot,
            Func<double, float> toX, Func<double, float> toY, double minimumY, double maximumY, double spanX)
        {
            Color color = GetSeriesColor(series);
            if (series.ChartType == SeriesChartType.Column)
            {
                float width = Math.Max(1, (float)(GetColumnSpacing(area) / spanX * plot.Width * 0.8));
                float baseline = toY(Math.Max(minimumY, Math.Min(maximumY, 0)));
                using (var brush = new SolidBrush(color))
                {
                    foreach (DataPoint point in series.Points.Where(IsDrawable))
                    {
                        float x = toX(point.XValue);
                        float y = Math.Max(plot.Top - 1, Math.Min(plot.Bottom + 1, toY(point.YValues[0])));
                        if (x + width > plot.Left && x - width < plot.Right)
                        {
                            graphics.FillRectangle(brush, x - width / 2, Math.Min(y, baseline), width, Math.Abs(baseline - y));
                        }
                    }
                }

                return;
            }

            // Only the Column, Line and Point types get their own drawing. Any other chart type,
            // such as Area, Spline or Pie, draws just its markers here, or nothing when
            // MarkerStyle is None, whereas the library renders each type in its own way.
            if (series.ChartType == SeriesChartType.Line)
            {
                DrawLines(graphics, series, color, plot, toX, toY);
            }

            if (series.ChartType == SeriesChartType.Point || series.MarkerStyle != MarkerStyle.None)
            {
                RectangleF visible = RectangleF.Inflate(plot, series.MarkerSize, series.MarkerSize);
                foreach (DataPoint point in series.Points.Where(IsDrawable))
                {
                    var center = new PointF(toX(point.XValue), toY(point.YValues[0]));
                    if (visible.Contains(center))
                    {
                        DrawMarker(graphics, series, color, center.X, center.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the line through the points as polylines, clipping each segment to a box a little
        /// larger than the plot so deeply zoomed views do not hand huge coordinates to the renderer.
        /// A point with no valid value breaks the line.
        /// </summary>
        private static void DrawLines(Graphics graphics, Series series, Color color, RectangleF plot,
            Func<double, float> toX, Func<double, float> toY)
        {
            RectangleF box = RectangleF.Inflate(plot, 20, 20);
            var run = new List<PointF>();
            using (Pen pen = CreatePen(color, series.BorderWidth, series.BorderDashStyle))
            {
                pen.LineJoin = LineJoin.Round;
                void Flush()
                {
                    if (run.Count >= 2)
                    {
                        graphics.DrawLines(pen, run.ToArray());
                    }

                    run.Clear();
                }

                PointF? previous = null;
                foreach (DataPoint point in series.Points)
                {
                    if (!IsDrawable(point))
                    {
                        Flush();
                        previous = null;
                        continue;
                    }

                    var current = new PointF(toX(point.XValue), toY(point.YValues[0]));
                    if (previous.HasValue)
                    {
                        PointF a = previous.Value;
                        PointF b = current;
                        if (ClipSegment(ref a, ref b, box))
                        {
                            if (run.Count == 0 || run[run.Count - 1] != a)
                            {
                                Flush();
                                run.Add(a);
                            }

                            run.Add(b);
                        }
                        else
                        {
                            Flush();
                        }
                    }

                    previous = current;
                }

                Flush();
            }
        }

        /// <summary>Liang-Barsky clipping of the segment a-b to box; false when nothing of it is inside.</summary>
        private static bool ClipSegment(ref PointF a, ref PointF b, RectangleF box)
        {
            double dx = (double)b.X - a.X;
            double dy = (double)b.Y - a.Y;
            double t0 = 0;
            double t1 = 1;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.X - box.Left, box.Right - a.X, a.Y - box.Top, box.Bottom - a.Y };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    if (q[i] < 0) return false;

                    continue;
                }

                double t = q[i] / p[i];
                if (p[i] < 0)
                {
                    t0 = Math.Max(t0, t);
                }
                else
                {
                    t1 = Math.Min(t1, t);
                }

                if (t0 > t1) return false;
            }

            PointF start = a;
            if (t1 < 1)
            {
                b = new PointF((float)(start.X + t1 * dx), (float)(start.Y + t1 * dy));
            }

            if (t0 > 0)
            {
                a = new PointF((float)(start.X + t0 * dx), (float)(start.Y + t0 * dy));
            }

            return true;
        }

        private static bool IsDrawable(DataPoint point) =>
            point.YValues != null && point.YValues.Length > 0 &&
                !double.IsNaN(point.XValue) && !double.IsInfinity(point.XValue) &&
                !double.IsNaN(point.YValues[0]) && !double.IsInfinity(point.YValues[0]);

        private static void DrawMarker(Graphics graphics, Series series, Color color, float x, float y)
        {
            // Every marker style is drawn as a filled circle of MarkerSize. The library draws each
            // style's own shape, such as square, diamond, triangle, cross or star.
            float size = Math.Max(1, series.MarkerSize);
            using (var brush = new SolidBrush(color))
            {
                graphics.FillEllipse(brush, x - size / 2, y - size / 2, size, size);
            }
        }

        private Color GetSeriesColor(Series series) => series.Color.IsEmpty
            ? PaletteColors[Math.Max(0, Series.IndexOf(series)) % PaletteColors.Length]
            : series.Color;

        private static Pen CreatePen(Color color, float width, ChartDashStyle dashStyle)
        {
            var pen = new Pen(color, Math.Max(1, width));
            // Only Dash is turned into a dash pattern, so Dot, DashDot and DashDotDot draw solid
            // lines here, while the library draws them with their patterns.
            if (dashStyle == ChartDashStyle.Dash)
            {
                pen.DashStyle = DashStyle.Dash;
            }

            return pen;
        }

        /// <summary>
        /// Grid and tick values (multiples of the interval inside the view) and the labels to draw:
        /// the custom labels when the axis has any, else one per tick.
        /// </summary>
        private List<KeyValuePair<double, string>> GetLabels(Graphics graphics, Axis axis, float length, Font font, out List<double> ticks)
        {
            axis.GetViewRange(out double minimum, out double maximum);
            bool isDateTime = axis.IsDateTime;
            double step = axis.Interval;
            if (!(step > 0) || (maximum - minimum) / step > 500)
            {
                float spacing = axis.IsX
                    ? graphics.MeasureString(isDateTime ? "00:00:00" : FormatLabel(axis, maximum, 1, false), font).Width + 24
                    : font.GetHeight(graphics) * 2.5f;
                double rawStep = (maximum - minimum) / Math.Max(1, (int)(length / spacing));
                step = isDateTime ? GetDateStep(rawStep) : NiceStep(rawStep);
            }

            ticks = new List<double>();
            double first = Math.Ceiling(minimum / step - 1e-9) * step;
            for (int i = 0; i <= 1000; i++)
            {
                double value = first + i * step;
                if (value > maximum + step * 1e-9) break;

                ticks.Add(Math.Abs(value) < step * 1e-9 ? 0 : value);
            }

            if (axis.CustomLabels.Count > 0)
            {
                return axis.CustomLabels
                    .Select(label => new KeyValuePair<double, string>((label.FromPosition + label.ToPosition) / 2, label.Text ?? string.Empty))
                    .Where(label => label.Key >= minimum - 1e-9 * (maximum - minimum) && label.Key <= maximum + 1e-9 * (maximum - minimum))
                    .ToList();
            }

            return ticks.Select(value => new KeyValuePair<double, string>(value, FormatLabel(axis, value, step, isDateTime))).ToList();
        }

        private static double GetDateStep(double rawStepDays)
        {
            foreach (double seconds in DateStepSeconds)
            {
                if (seconds / 86400 >= rawStepDays) return seconds / 86400;
            }

            return NiceStep(rawStepDays);
        }

        /// <summary>Label text: LabelStyle.Format applied to the value, or to the date on DateTime axes.</summary>
        private static string FormatLabel(Axis axis, double value, double step, bool isDateTime)
        {
            string format = axis.LabelStyle.Format;
            if (isDateTime && value > -657435 && value < 2958466)
            {
                if (string.IsNullOrEmpty(format))
                {
                    format = step >= 1 ? "d" : step >= 1.0 / 1440 ? "t" : "T";
                }

                return DateTime.FromOADate(value).ToString(format, CultureInfo.CurrentCulture);
            }

            if (!string.IsNullOrEmpty(format)) return value.ToString(format, CultureInfo.CurrentCulture);

            int digits = Math.Max(0, Math.Min(12, 1 - (int)Math.Floor(Math.Log10(step))));
            return Math.Round(value, digits).ToString("G", CultureInfo.CurrentCulture);
        }
    }
}
