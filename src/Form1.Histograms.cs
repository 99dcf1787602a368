/*
 * Builds three percentage histograms (speed, lateral and longitudinal acceleration) on Windows
 * Forms charts, lays four charts out in a two-by-two grid, styles axes, and stores a de-duplicated
 * list of report data paths. Each plot method turns a count array into percentages, sizes the
 * axes, fills a column series, and stores each column's formatted percentage in the point's Tag. A
 * matching Paint handler, attached once per chart, reads those Tags after the chart draws and
 * paints them as rotated text above the zero line. The label font lives in a form field shared by
 * the plot method, which recreates it, and the handler, which uses it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Font = System.Drawing.Font;

namespace PelvaNix
{
    public partial class Form1
    {
        /// <summary>
        /// Rebuilds ChartVhisto from SpeedHistogram, reusing the existing chart area and
        /// "SpeedHistogram" series when present so repeated calls replace points rather than stack
        /// series.
        /// </summary>
        private void PlotSpeedHistogram()
        {
            // Speed bins are 10 km/h wide starting at 5, and each bin is labelled by its upper
            // edge, except the last, which is open-ended. For i = 0 the lower bound is 5 and the
            // label is "10"; for i = 2 it is 25 and "30". If the array had 12 bins, the last (i =
            // 11) would read ">= 115".
            string GetBinLabel(Int32 binIndex)
            {
                int lowerBound = 5 + binIndex * 10;
                return binIndex == SpeedHistogram.Length - 1
                    ? $">= {lowerBound}"
                    : (lowerBound + 5).ToString();
            }

            // Plotting can be triggered after the chart is gone, so a missing or disposed chart
            // ends the call without touching anything.
            if (ChartVhisto == null || ChartVhisto.IsDisposed)
                return;

            // Layout is suspended for the many property changes below and always resumed in the
            // finally block, even if a step throws.
            ChartVhisto.SuspendLayout();
            try
            {
                ChartVhisto.Titles.Clear();
                ChartVhisto.Titles.Add("Speed Histogram");
                ChartVhisto.Legends.Clear();

                // Only the first chart area is used; one is created when the designer supplied
                // none, and the Paint handler looks it up the same way.
                ChartArea chartArea = ChartVhisto.ChartAreas.FirstOrDefault();
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    ChartVhisto.ChartAreas.Add(chartArea);
                }
                // Doubles the chart's font size for axis labels and titles, and only allocates a
                // new font when the sizes don't already match.
                ApplyAxisLabelFont(ChartVhisto, chartArea);

                chartArea.AxisX.Title = "Speed (km/h)";
                chartArea.AxisY.Title = "Share (%)";
                // Removing before adding keeps exactly one subscription, so replotting many times
                // never draws each rotated label more than once.
                ChartVhisto.Paint -= ChartVhisto_Paint;
                ChartVhisto.Paint += ChartVhisto_Paint;
                // Columns sit at integer x positions 0..Length-1; extending the range half a unit
                // past each end keeps the first and last columns fully inside the plot.
                chartArea.AxisX.Minimum = -0.5;
                chartArea.AxisX.Maximum = SpeedHistogram.Length - 0.5;
                chartArea.AxisX.Interval = 1;
                chartArea.AxisX.CustomLabels.Clear();
                // Sets width 2, solid dash and a dark gray on every axis line; the colour
                // assignments that follow must come after it, because it would otherwise overwrite
                // the lighter grid and tick colours with dark gray.
                ApplyAxisLineStyles(chartArea);
                Color histogramGridColor = Color.FromArgb(191, 191, 191);
                chartArea.AxisX.LineColor = Color.Black;
                chartArea.AxisY.LineColor = Color.Black;
                chartArea.AxisX.MajorGrid.LineColor = histogramGridColor;
                chartArea.AxisY.MajorGrid.LineColor = histogramGridColor;
                chartArea.AxisX.MinorGrid.LineColor = histogramGridColor;
                chartArea.AxisY.MinorGrid.LineColor = histogramGridColor;
                chartArea.AxisX.MajorTickMark.LineColor = histogramGridColor;
                chartArea.AxisY.MajorTickMark.LineColor = histogramGridColor;
                chartArea.AxisX.MinorTickMark.LineColor = histogramGridColor;
                chartArea.AxisY.MinorTickMark.LineColor = histogramGridColor;

                // One custom label per bin spans exactly that column's unit-wide slot, so the
                // chart shows the bin text instead of raw indices.
                for (int i = 0; i < SpeedHistogram.Length; i++)
                {
                    CustomLabel customLabel = new CustomLabel
                    {
                        FromPosition = i - 0.5,
                        ToPosition = i + 0.5,
                        Text = GetBinLabel(i)
                    };
                    chartArea.AxisX.CustomLabels.Add(customLabel);
                }

                // Counts become shares of the total; when the total is zero every share is 0 so no
                // division by zero occurs.
                double totalCount = SpeedHistogram.Sum();
                double[] PercentageHistogram = SpeedHistogram.Select(count => totalCount > 0 ? (count * 100.0 / totalCount) : 0).ToArray();
                // DefaultIfEmpty keeps Max from throwing on an empty histogram, giving 0 instead.
                double maximumValue = PercentageHistogram.DefaultIfEmpty(0.0).Max();
                chartArea.AxisY.Minimum = 0.0;
                // The top of the Y axis is the highest share rounded up to a multiple of 10, never
                // below 10. A peak of 37.2% gives 40 with gridlines every 4; an all-zero histogram
                // gives 10 with gridlines every 1.
                chartArea.AxisY.Maximum = Math.Max(10.0, Math.Ceiling(maximumValue / 10.0) * 10.0);
                chartArea.AxisY.Interval = chartArea.AxisY.Maximum / 10.0;
                // The quoted percent sign is a literal, so a tick at 40 reads "40%" rather than
                // being multiplied by 100.
                chartArea.AxisY.LabelStyle.Format = "0'%'";

                // This chart's series collection is not cleared, so the named series from an
                // earlier call is found and reused; its type and area are reset in case they were
                // changed elsewhere.
                Series series = ChartVhisto.Series.FirstOrDefault(s => s.Name == "SpeedHistogram");
                if (series == null)
                {
                    series = new Series("SpeedHistogram")
                    {
                        ChartType = SeriesChartType.Column,
                        XValueType = ChartValueType.Int32,
                        YValueType = ChartValueType.Double,
                        ChartArea = chartArea.Name
                    };
                    ChartVhisto.Series.Add(series);
                }
                else
                {
                    series.Points.Clear();
                    series.ChartType = SeriesChartType.Column;
                    series.XValueType = ChartValueType.Int32;
                    series.YValueType = ChartValueType.Double;
                    series.ChartArea = chartArea.Name;
                }
                series.IsVisibleInLegend = false;
                series.IsValueShownAsLabel = false;

                // The previous font is disposed before being replaced so replots don't leak GDI
                // handles; the Paint handler reads this field.
                speedHistogramLabelFont?.Dispose();
                speedHistogramLabelFont = new Font("Segoe UI", 14f, FontStyle.Regular);

                for (int i = 0; i < SpeedHistogram.Length; i++)
                {
                    double percentage = PercentageHistogram[i];
                    // AddXY returns the new point's index, which is used to set that point's axis
                    // label and Tag.
                    int pointIndex = series.Points.AddXY(i, percentage);
                    series.Points[pointIndex].AxisLabel = GetBinLabel(i);
                    // The built-in label stays empty because the percentage is drawn rotated by
                    // the Paint handler from the Tag instead. A share of 12.34 gives "12.3%", 5.0
                    // gives "5%", and a zero share gets an empty Tag, which the handler skips.
                    series.Points[pointIndex].Label = string.Empty;
                    series.Points[pointIndex].Tag = percentage > 0 ? $"{percentage:0.#}%" : string.Empty;
                }

                // Forces a repaint so the Paint handler redraws the labels with the new points.
                ChartVhisto.Invalidate();
            }
            finally
            {
                ChartVhisto.ResumeLayout();
            }
        }

        /// <summary>
        /// Draws each non-zero column's percentage text rotated to read bottom-to-top, starting
        /// just above the zero line at the column's centre, on top of the chart's own rendering.
        /// </summary>
        private void ChartVhisto_Paint(object sender, PaintEventArgs e)
        {
            if (ChartVhisto == null || ChartVhisto.IsDisposed)
                return;

            ChartArea chartArea = ChartVhisto.ChartAreas.FirstOrDefault();
            if (chartArea == null)
                return;

            Series series = ChartVhisto.Series.FirstOrDefault(s => s.Name == "SpeedHistogram");
            // A chart drawn before the first plot has no series or font yet, so nothing is drawn.
            if (series == null || series.Points.Count == 0 || speedHistogramLabelFont == null)
                return;

            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            {
                Graphics g = e.Graphics;
                // Pixel row of Y = 0, the foot of every column, shared by all labels.
                float baselineY = (float)chartArea.AxisY.ValueToPixelPosition(0);

                foreach (DataPoint point in series.Points)
                {
                    // Only points whose Tag holds non-blank text and whose value is positive get a
                    // label, matching how the plot method filled the Tags.
                    if (!(point.Tag is string label) || string.IsNullOrWhiteSpace(label))
                        continue;

                    if (point.YValues == null || point.YValues.Length == 0 || point.YValues[0] <= 0)
                        continue;

                    float x = (float)chartArea.AxisX.ValueToPixelPosition(point.XValue);
                    // The measured height is used below to centre the text across the column after
                    // rotation.
                    SizeF labelSize = g.MeasureString(label, speedHistogramLabelFont);

                    // Moves the origin to 2 pixels above the baseline at the column's centre, then
                    // rotates -90 degrees so the text's x direction points up the screen.
                    g.TranslateTransform(x, baselineY - 2f);
                    g.RotateTransform(-90f);
                    // Drawing at negative half-height shifts the rotated text sideways by half its
                    // height so it sits centred on the column rather than beside it.
                    g.DrawString(label, speedHistogramLabelFont, textBrush, 0, -labelSize.Height / 2f);
                    // Returns the Graphics to the identity transform so the next label's translate
                    // starts from the control origin instead of compounding.
                    g.ResetTransform();
                }
            }
        }

        /// <summary>
        /// Rebuilds ChartIMUlat from IMUlatHisto as a symmetric acceleration histogram whose bins
        /// are MapAccelerationXColorMaximumG wide and start at -1.0.
        /// </summary>
        private void PlotIMUlatHistogram(double yMax)
        {
            if (ChartIMUlat == null || ChartIMUlat.IsDisposed)
                return;

            ChartIMUlat.SuspendLayout();
            try
            {
                // All series and titles are cleared, so the chart is rebuilt from scratch on every
                // call.
                ChartIMUlat.Series.Clear();
                ChartIMUlat.Titles.Clear();

                ChartIMUlat.Titles.Add("IMU Lat Histogram");
                ChartIMUlat.Legends.Clear();

                ChartArea chartArea = ChartIMUlat.ChartAreas.FirstOrDefault();
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    ChartIMUlat.ChartAreas.Add(chartArea);
                }
                ApplyAxisLabelFont(ChartIMUlat, chartArea);

                chartArea.AxisX.Title = "g (m/s)";
                chartArea.AxisY.Title = "Share (%)";
                ChartIMUlat.Paint -= ChartIMUlat_Paint;
                ChartIMUlat.Paint += ChartIMUlat_Paint;
                ApplyAxisLineStyles(chartArea);
                Color histogramGridColor = Color.FromArgb(191, 191, 191);
                chartArea.AxisX.LineColor = Color.Black;
                chartArea.AxisY.LineColor = Color.Black;
                chartArea.AxisX.MajorGrid.LineColor = histogramGridColor;
                chartArea.AxisY.MajorGrid.LineColor = histogramGridColor;
                chartArea.AxisX.MinorGrid.LineColor = histogramGridColor;
                chartArea.AxisY.MinorGrid.LineColor = histogramGridColor;
                chartArea.AxisX.MajorTickMark.LineColor = histogramGridColor;
                chartArea.AxisY.MajorTickMark.LineColor = histogramGridColor;
                chartArea.AxisX.MinorTickMark.LineColor = histogramGridColor;
                chartArea.AxisY.MinorTickMark.LineColor = histogramGridColor;

                // With no histogram the chart keeps its title and styled axes but no series, and
                // is repainted empty.
                if (IMUlatHisto == null)
                {
                    ChartIMUlat.Invalidate();
                    return;
                }

                double totalCount = IMUlatHisto.Sum();
                double[] PercentageHistogram = IMUlatHisto.Select(count => totalCount > 0 ? (count * 100.0 / totalCount) : 0).ToArray();
                double maximumValue = PercentageHistogram.DefaultIfEmpty(0.0).Max();

                // The X range is the largest absolute bin centre among non-empty bins, never
                // smaller than one bin width, then rounded up to a tenth. If the width were 0.25
                // and only bins 2 and 7 had counts, the centres would be -0.5 and 0.75, the range
                // 0.75, rounded to 0.8.
                double findLatRange = MapAccelerationXColorMaximumG;
                for (int i = 0; i < IMUlatHisto.Length; i++)
                {
                    if (IMUlatHisto[i] <= 0)
                        continue;

                    // Bin i is centred at -1.0 plus i widths; with a width of 0.25, bin 0 centres
                    // at -1.0 and bin 4 at 0.0.
                    double binCenter = -1.0 + i * MapAccelerationXColorMaximumG;
                    findLatRange = Math.Max(findLatRange, Math.Abs(binCenter));
                }

                findLatRange = Math.Ceiling(findLatRange * 10.0) / 10.0;

                // Half a bin of margin on each side keeps the outermost columns whole; with range
                // 0.8 and width 0.25 the axis runs from -0.925 to 0.925.
                chartArea.AxisX.Minimum = -findLatRange - (MapAccelerationXColorMaximumG * 0.5);
                chartArea.AxisX.Maximum = findLatRange + (MapAccelerationXColorMaximumG * 0.5);
                chartArea.AxisX.Interval = MapAccelerationXColorMaximumG;
                chartArea.AxisX.LabelStyle.Format = "0.0";
                chartArea.AxisY.Minimum = 0.0;
                chartArea.AxisX.CustomLabels.Clear();
                // Labels step one bin width from -range up to +range; the small tolerance keeps
                // the last label when repeated floating-point addition lands just above the limit.
                for (double v = -findLatRange; v <= findLatRange + 1e-4; v += MapAccelerationXColorMaximumG)
                {
                    chartArea.AxisX.CustomLabels.Add(new CustomLabel
                    {
                        FromPosition = v - (MapAccelerationXColorMaximumG * 0.5),
                        ToPosition = v + (MapAccelerationXColorMaximumG * 0.5),
                        Text = v.ToString("0.0")
                    });
                }
                // Same Y scaling as the speed chart: peak share rounded up to a multiple of 10, at
                // least 10, with ten intervals.
                chartArea.AxisY.Maximum = Math.Max(10.0, Math.Ceiling(maximumValue / 10.0) * 10.0);
                chartArea.AxisY.Interval = chartArea.AxisY.Maximum / 10.0;
                chartArea.AxisY.LabelStyle.Format = "0'%'";

                Series series = ChartIMUlat.Series.FirstOrDefault(s => s.Name == "IMUlat");
                if (series == null)
                {
                    series = new Series("IMUlat")
                    {
                        ChartType = SeriesChartType.Column,
                        XValueType = ChartValueType.Double,
                        YValueType = ChartValueType.Double,
                        ChartArea = chartArea.Name
                    };
                    ChartIMUlat.Series.Add(series);
                }
                else
                {
                    series.Points.Clear();
                    series.YValueType = ChartValueType.Double;
                }
                series.IsValueShownAsLabel = false;

                // Disposed and recreated on each plot; ChartIMUlat_Paint reads this field and
                // draws nothing while it is null.
                imuLatHistogramLabelFont?.Dispose();
                imuLatHistogramLabelFont = new Font("Segoe UI", 14f, FontStyle.Regular);

                for (int i = 0; i < IMUlatHisto.Length; i++)
                {
                    // X values are the bin centres, the same formula used for the range search, so
                    // columns line up with the custom labels.
                    double binValue = -1.0 + i * MapAccelerationXColorMaximumG;
                    int pointIndex = series.Points.AddXY(binValue, PercentageHistogram[i]);
                    series.Points[pointIndex].Label = string.Empty;
                    // Percent text for the Paint handler, empty for bins with no share.
                    series.Points[pointIndex].Tag = PercentageHistogram[i] > 0 ? $"{PercentageHistogram[i]:0.#}%" : string.Empty;
                }

                ChartIMUlat.Invalidate();
            }
            finally
            {
                ChartIMUlat.ResumeLayout();
            }
        }

        /// <summary>
        /// Draws the lateral histogram's percentages rotated above each non-zero column, in the
        /// same way as ChartVhisto_Paint.
        /// </summary>
        private void ChartIMUlat_Paint(object sender, PaintEventArgs e)
        {
            if (ChartIMUlat == null || ChartIMUlat.IsDisposed)
                return;

            ChartArea chartArea = ChartIMUlat.ChartAreas.FirstOrDefault();
            if (chartArea == null)
                return;

            Series series = ChartIMUlat.Series.FirstOrDefault(s => s.Name == "IMUlat");
            if (series == null || series.Points.Count == 0 || imuLatHistogramLabelFont == null)
                return;

            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            {
                Graphics g = e.Graphics;
                // Pixel row of the zero line, where every rotated label starts.
                float baselineY = (float)chartArea.AxisY.ValueToPixelPosition(0);

                foreach (DataPoint point in series.Points)
                {
                    if (!(point.Tag is string label) || string.IsNullOrWhiteSpace(label))
                        continue;

                    if (point.YValues == null || point.YValues.Length == 0 || point.YValues[0] <= 0)
                        continue;

                    float x = (float)chartArea.AxisX.ValueToPixelPosition(point.XValue);
                    SizeF labelSize = g.MeasureString(label, imuLatHistogramLabelFont);

                    g.TranslateTransform(x, baselineY - 2f);
                    g.RotateTransform(-90f);
                    g.DrawString(label, imuLatHistogramLabelFont, textBrush, 0, -labelSize.Height / 2f);
                    g.ResetTransform();
                }
            }
        }

        /// <summary>
        /// Rebuilds ChartIMUlong from IMUlongHisto with the same binning, range search and
        /// labelling as the lateral chart.
        /// </summary>
        private void PlotIMUlongHistogram(double yMax)
        {
            if (ChartIMUlong == null || ChartIMUlong.IsDisposed)
                return;

            ChartIMUlong.SuspendLayout();
            try
            {
                ChartIMUlong.Series.Clear();
                ChartIMUlong.Titles.Clear();

                ChartIMUlong.Titles.Add("IMU Long Histogram");
                ChartIMUlong.Legends.Clear();

                ChartArea chartArea = ChartIMUlong.ChartAreas.FirstOrDefault();
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    ChartIMUlong.ChartAreas.Add(chartArea);
                }
                ApplyAxisLabelFont(ChartIMUlong, chartArea);

                chartArea.AxisX.Title = "g (m/s)";
                chartArea.AxisY.Title = "Share (%)";
                ChartIMUlong.Paint -= ChartIMUlong_Paint;
                ChartIMUlong.Paint += ChartIMUlong_Paint;
                ApplyAxisLineStyles(chartArea);
                Color histogramGridColor = Color.FromArgb(191, 191, 191);
                chartArea.AxisX.LineColor = Color.Black;
                chartArea.AxisY.LineColor = Color.Black;
                chartArea.AxisX.MajorGrid.LineColor = histogramGridColor;
                chartArea.AxisY.MajorGrid.LineColor = histogramGridColor;
                chartArea.AxisX.MinorGrid.LineColor = histogramGridColor;
                chartArea.AxisY.MinorGrid.LineColor = histogramGridColor;
                chartArea.AxisX.MajorTickMark.LineColor = histogramGridColor;
                chartArea.AxisY.MajorTickMark.LineColor = histogramGridColor;
                chartArea.AxisX.MinorTickMark.LineColor = histogramGridColor;
                chartArea.AxisY.MinorTickMark.LineColor = histogramGridColor;

                // With no histogram the chart is left styled but without a series and is repainted
                // empty.
                if (IMUlongHisto == null)
                {
                    ChartIMUlong.Invalidate();
                    return;
                }

                double totalCount = IMUlongHisto.Sum();
                double[] PercentageHistogram = IMUlongHisto.Select(count => totalCount > 0 ? (count * 100.0 / totalCount) : 0).ToArray();
                double maximumValue = PercentageHistogram.DefaultIfEmpty(0.0).Max();

                // Largest absolute centre of a non-empty bin, at least one bin width, rounded up
                // to a tenth; it sets a symmetric X range around zero.
                double findLatRange = MapAccelerationXColorMaximumG;
                for (int i = 0; i < IMUlongHisto.Length; i++)
                {
                    if (IMUlongHisto[i] <= 0)
                        continue;

                    double binCenter = -1.0 + i * MapAccelerationXColorMaximumG;
                    findLatRange = Math.Max(findLatRange, Math.Abs(binCenter));
                }

                // Multiplying by 10 before Ceiling rounds up to one decimal place, for example
                // 0.75 becomes 0.8.
                findLatRange = Math.Ceiling(findLatRange * 10.0) / 10.0;

                chartArea.AxisX.Minimum = -findLatRange - (MapAccelerationXColorMaximumG * 0.5);
                chartArea.AxisX.Maximum = findLatRange + (MapAccelerationXColorMaximumG * 0.5);
                chartArea.AxisX.Interval = MapAccelerationXColorMaximumG;
                chartArea.AxisX.LabelStyle.Format = "0.0";
                chartArea.AxisY.Minimum = 0.0;
                chartArea.AxisX.CustomLabels.Clear();
                // One label per bin width across the range, with a small tolerance so the end
                // label survives floating-point drift.
                for (double v = -findLatRange; v <= findLatRange + 1e-4; v += MapAccelerationXColorMaximumG)
                {
                    chartArea.AxisX.CustomLabels.Add(new CustomLabel
                    {
                        FromPosition = v - (MapAccelerationXColorMaximumG * 0.5),
                        ToPosition = v + (MapAccelerationXColorMaximumG * 0.5),
                        Text = v.ToString("0.0")
                    });
                }
                chartArea.AxisY.Maximum = Math.Max(10.0, Math.Ceiling(maximumValue / 10.0) * 10.0);
                chartArea.AxisY.Interval = chartArea.AxisY.Maximum / 10.0;
                chartArea.AxisY.LabelStyle.Format = "0'%'";

                Series series = ChartIMUlong.Series.FirstOrDefault(s => s.Name == "IMUlong");
                if (series == null)
                {
                    series = new Series("IMUlong")
                    {
                        ChartType = SeriesChartType.Column,
                        XValueType = ChartValueType.Double,
                        YValueType = ChartValueType.Double,
                        ChartArea = chartArea.Name
                    };
                    ChartIMUlong.Series.Add(series);
                }
                else
                {
                    series.Points.Clear();
                    series.YValueType = ChartValueType.Double;
                }
                series.IsValueShownAsLabel = false;

                // Shared with ChartIMUlong_Paint, which measures and draws with this font.
                imuLongHistogramLabelFont?.Dispose();
                imuLongHistogramLabelFont = new Font("Segoe UI", 14f, FontStyle.Regular);

                for (int i = 0; i < IMUlongHisto.Length; i++)
                {
                    double binValue = -1.0 + i * MapAccelerationXColorMaximumG;
                    int pointIndex = series.Points.AddXY(binValue, PercentageHistogram[i]);
                    series.Points[pointIndex].Label = string.Empty;
                    series.Points[pointIndex].Tag = PercentageHistogram[i] > 0 ? $"{PercentageHistogram[i]:0.#}%" : string.Empty;
                }

                ChartIMUlong.Invalidate();
            }
            finally
            {
                ChartIMUlong.ResumeLayout();
            }
        }

        /// <summary>
        /// Draws the longitudinal histogram's percentages rotated above each non-zero column, using
        /// the font created by PlotIMUlongHistogram.
        /// </summary>
        private void ChartIMUlong_Paint(object sender, PaintEventArgs e)
        {
            if (ChartIMUlong == null || ChartIMUlong.IsDisposed)
                return;

            ChartArea chartArea = ChartIMUlong.ChartAreas.FirstOrDefault();
            if (chartArea == null)
                return;

            Series series = ChartIMUlong.Series.FirstOrDefault(s => s.Name == "IMUlong");
            if (series == null || series.Points.Count == 0)
                return;

            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            {
                Graphics g = e.Graphics;
                float baselineY = (float)chartArea.AxisY.ValueToPixelPosition(0);

                foreach (DataPoint point in series.Points)
                {
                    if (!(point.Tag is string label) || string.IsNullOrWhiteSpace(label))
                        continue;

                    if (point.YValues == null || point.YValues.Length == 0 || point.YValues[0] <= 0)
                        continue;

                    float x = (float)chartArea.AxisX.ValueToPixelPosition(point.XValue);
                    SizeF labelSize = g.MeasureString(label, imuLongHistogramLabelFont);

                    g.TranslateTransform(x, baselineY - 2f);
                    g.RotateTransform(-90f);
                    g.DrawString(label, imuLongHistogramLabelFont, textBrush, 0, -labelSize.Height / 2f);
                    g.ResetTransform();
                }
            }
        }

        /// <summary>
        /// Size changes of the tab page and the form, and the two resize helpers below, all route
        /// to the same grid layout.
        /// </summary>
        private void TabPage3_SizeChanged(object sender, EventArgs e)
        {
            ResizeChartsGrid();
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            ResizeChartsGrid();
        }

        private void ResizeChartVhisto()
        {
            ResizeChartsGrid();
        }

        private void ResizeChartVlist()
        {
            ResizeChartsGrid();
        }

        /// <summary>
        /// Splits the tab page's padded client area into four equal cells: ChartVlist top left,
        /// ChartVhisto top right, ChartIMUlong bottom left, ChartIMUlat bottom right.
        /// </summary>
        private void ResizeChartsGrid()
        {
            if (tabPage3 == null)
                return;

            Padding padding = tabPage3.Padding;
            Size clientSize = tabPage3.ClientSize;
            // Padding is subtracted first and clamped at zero so a tiny or minimised page never
            // yields negative sizes.
            int availableWidth = Math.Max(0, clientSize.Width - padding.Horizontal);
            int availableHeight = Math.Max(0, clientSize.Height - padding.Vertical);

            // Integer division drops an odd pixel: an 801 by 600 area with no padding gives 400 by
            // 300 cells, with the right column starting at x = 400.
            int targetWidth = Math.Max(0, availableWidth / 2);
            int targetHeight = Math.Max(0, availableHeight / 2);

            int leftX = padding.Left;
            int topY = padding.Top;
            int rightX = padding.Left + targetWidth;
            int bottomY = padding.Top + targetHeight;

            // Each chart gets its own location and the shared cell size; charts that are missing
            // or disposed are skipped so the others still move.
            Action<Chart, int, int> updateChart = (Chart chart, int x, int y) =>
            {
                if (chart == null || chart.IsDisposed)
                    return;

                chart.SuspendLayout();
                chart.Location = new Point(x, y);
                chart.Size = new Size(targetWidth, targetHeight);
                chart.ResumeLayout();
            };

            updateChart(ChartVlist, leftX, topY);
            updateChart(ChartVhisto, rightX, topY);
            updateChart(ChartIMUlong, leftX, bottomY);
            updateChart(ChartIMUlat, rightX, bottomY);
        }

        /// <summary>
        /// Sets both axes' label and title fonts to twice the chart's font size, for example 8.25
        /// becomes 16.5.
        /// </summary>
        private void ApplyAxisLabelFont(Chart chart, ChartArea chartArea)
        {
            if (chart == null || chartArea == null)
                return;

            // Falls back to the system default font when the chart reports none.
            Font baseFont = chart.Font ?? SystemFonts.DefaultFont;
            float targetSize = baseFont.Size * 2f;

            // All four fonts must already be non-null and at the target size to skip; otherwise
            // one new font is created and shared by all four properties.
            var labelStyleMatches = chartArea.AxisX.LabelStyle.Font != null
                && chartArea.AxisX.LabelStyle.Font.Size == targetSize
                && chartArea.AxisY.LabelStyle.Font != null
                && chartArea.AxisY.LabelStyle.Font.Size == targetSize
                && chartArea.AxisX.TitleFont != null
                && chartArea.AxisX.TitleFont.Size == targetSize
                && chartArea.AxisY.TitleFont != null
                && chartArea.AxisY.TitleFont.Size == targetSize;
            if (labelStyleMatches)
                return;

            Font labelFont = new Font(baseFont.FontFamily, targetSize, baseFont.Style);
            chartArea.AxisX.LabelStyle.Font = labelFont;
            chartArea.AxisY.LabelStyle.Font = labelFont;
            chartArea.AxisX.TitleFont = labelFont;
            chartArea.AxisY.TitleFont = labelFont;
        }

        /// <summary>
        /// Walks the control tree depth first and applies the axis line style to every chart area
        /// of every chart it finds, including charts nested inside panels or tabs.
        /// </summary>
        private void ApplyAxisLineStylesToAllCharts(Control parent)
        {
            if (parent == null)
                return;

            foreach (Control control in parent.Controls)
            {
                if (control is Chart chart)
                {
                    foreach (ChartArea chartArea in chart.ChartAreas)
                    {
                        ApplyAxisLineStyles(chartArea);
                    }
                }

                if (control.HasChildren)
                {
                    ApplyAxisLineStylesToAllCharts(control);
                }
            }
        }

        /// <summary>
        /// Styles both axes of one chart area; the histogram plots call it and then lighten the
        /// grid and tick colours afterwards.
        /// </summary>
        private void ApplyAxisLineStyles(ChartArea chartArea)
        {
            if (chartArea == null)
                return;

            ApplyAxisLineStyles(chartArea.AxisX);
            ApplyAxisLineStyles(chartArea.AxisY);
        }

        /// <summary>
        /// Gives the axis line, both grids and both tick-mark sets the same width, dash and dark
        /// gray, so later per-chart colour changes only need to touch colour.
        /// </summary>
        private void ApplyAxisLineStyles(Axis axis)
        {
            if (axis == null)
                return;

            const int borderWidth = 2;
            const ChartDashStyle dashStyle = ChartDashStyle.Solid;
            Color highContrastLineColor = Color.FromArgb(64, 64, 64);

            axis.LineWidth = borderWidth;
            axis.LineDashStyle = dashStyle;
            axis.LineColor = highContrastLineColor;

            axis.MajorGrid.LineWidth = borderWidth;
            axis.MajorGrid.LineDashStyle = dashStyle;
            axis.MajorGrid.LineColor = highContrastLineColor;

            axis.MinorGrid.LineWidth = borderWidth;
            axis.MinorGrid.LineDashStyle = dashStyle;
            axis.MinorGrid.LineColor = highContrastLineColor;

            axis.MajorTickMark.LineWidth = borderWidth;
            axis.MajorTickMark.LineDashStyle = dashStyle;
            axis.MajorTickMark.LineColor = highContrastLineColor;

            axis.MinorTickMark.LineWidth = borderWidth;
            axis.MinorTickMark.LineDashStyle = dashStyle;
            axis.MinorTickMark.LineColor = highContrastLineColor;
        }

        /// <summary>
        /// Replaces reportDataSetFilePaths with a new list built from the given paths; a null
        /// argument yields an empty list.
        /// </summary>
        private void SetReportDataSetFilePaths(IEnumerable<string> filePaths)
        {
            // Blank entries are dropped before ResolveDataOverviewPath runs and again after it, so
            // blank results never reach the list, and paths that differ only in letter case count
            // as one.
            reportDataSetFilePaths = (filePaths ?? Enumerable.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(ResolveDataOverviewPath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
