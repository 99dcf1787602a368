/*
 * Draws three percentage-share column histograms: one for speed and one for each of the lateral
 * and longitudinal IMU count arrays. Each Plot method turns its counts into percentages, adds one
 * column per bin and stores the formatted percentage text in that point's Tag. A matching Paint
 * handler later reads those Tags and draws the text rotated upright above the zero line. Each Plot
 * method also creates a label font field that replaces the previous one, and its Paint handler
 * reads that field. Until a Plot method has run, its Paint handler finds no series or no font and
 * draws nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Rebuilds the speed chart from SpeedHistogram, treating each array index as one category
        /// on the X axis. The existing "SpeedHistogram" series and chart area are reused, and all
        /// points and custom labels are rebuilt, so repeated calls replace the previous plot and do
        /// not stack on it.
        /// </summary>
        private void PlotSpeedHistogram()
        {
            // Names a speed bin by its upper edge; the last bin is labelled as open-ended instead.
            string GetBinLabel(int binIndex)
            {
                // Bins are 10 wide and start at 5: index 0 gives binStart 5 and label "10", index
                // 1 gives 15 and "20"; with 4 bins, index 3 gives ">= 35".
                int binStart = 5 + (binIndex * 10);
                return binIndex == SpeedHistogram.Length - 1
                    ? $">= {binStart}"
                    : (binStart + 5).ToString();
            }

            if (ChartVhisto == null || ChartVhisto.IsDisposed)
            {
                return;
            }

            // Layout is suspended while many chart properties change and is resumed in finally, so
            // it is restored even if an exception occurs.
            ChartVhisto.SuspendLayout();

            try
            {
                ChartVhisto.Titles.Clear();
                ChartVhisto.Titles.Add("Speed Histogram");

                // Keep a single speed histogram with X axis in km/h
                ChartVhisto.Legends.Clear();

                // Reuses the first chart area if one exists, so the styling below is applied to
                // the same area on every call.
                ChartArea chartArea = ChartVhisto.ChartAreas.FirstOrDefault();
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    ChartVhisto.ChartAreas.Add(chartArea);
                }

                ApplyAxisLabelFont(ChartVhisto, chartArea);
                chartArea.AxisX.Title = "Speed (km/h)";
                chartArea.AxisY.Title = "Share (%)";

                // Above-bar percentage labels (one Paint handler per Form lifetime)
                ChartVhisto.Paint -= ChartVhisto_Paint;
                ChartVhisto.Paint += ChartVhisto_Paint;

                // One category per bin; the final bin is open-ended (no upper limit).
                chartArea.AxisX.Minimum = -0.5;
                // Bar i sits at X = i, so the range -0.5 to Length-0.5 leaves half a category of
                // room on each side; for example, 13 bins span -0.5 to 12.5.
                chartArea.AxisX.Maximum = SpeedHistogram.Length - 0.5;
                chartArea.AxisX.Interval = 1;

                chartArea.AxisX.CustomLabels.Clear();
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

                // Each custom label covers exactly one category (i-0.5 to i+0.5), so there is one
                // text per bar and none between bars.
                for (int i = 0; i < SpeedHistogram.Length; i++)
                {
                    CustomLabel cl = new CustomLabel
                    {
                        FromPosition = i - 0.5,
                        ToPosition = i + 0.5,
                        Text = GetBinLabel(i)
                    };
                    chartArea.AxisX.CustomLabels.Add(cl);
                }

                double totalCount = SpeedHistogram.Sum();
                // Counts become shares of the total; the totalCount > 0 guard makes an all-zero
                // histogram give all zeros instead of dividing by zero.
                double[] percentages = SpeedHistogram.Select(count => totalCount > 0 ? count * 100.0 / totalCount : 0.0).ToArray();
                // DefaultIfEmpty stops Max from throwing on an empty array and gives 0 instead.
                double maxPercentage = percentages.DefaultIfEmpty(0).Max();

                chartArea.AxisY.Minimum = 0;
                // Rounds the tallest share up to a multiple of 10 with a floor of 10: a maximum of
                // 23.4% gives 30, and 4% gives 10; the interval then makes ten gridlines (3 and
                // 1).
                chartArea.AxisY.Maximum = Math.Max(10, Math.Ceiling(maxPercentage / 10.0) * 10.0);
                chartArea.AxisY.Interval = chartArea.AxisY.Maximum / 10.0;
                // The percent sign is quoted as a literal, because an unquoted % in a .NET custom
                // format multiplies the value by 100.
                chartArea.AxisY.LabelStyle.Format = "0'%'";

                // An existing series is kept and reset so that its type, value types and area
                // match a freshly created one.
                Series series = ChartVhisto.Series
                    .FirstOrDefault(s => s.Name == "SpeedHistogram");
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

                // Percentages are drawn manually in Paint (above each bin, smaller font)
                series.IsValueShownAsLabel = false;
                // The previous font is disposed before it is replaced, so repeated plots do not
                // hold on to the old font; ChartVhisto_Paint reads this field.
                speedHistogramLabelFont?.Dispose();
                speedHistogramLabelFont = new Font("Segoe UI", 14F, FontStyle.Regular);

                for (int i = 0; i < SpeedHistogram.Length; i++)
                {
                    double percentage = percentages[i];
                    // X is the bin index, which matches the category positions and custom labels
                    // set above.
                    int pointIndex = series.Points.AddXY(i, percentage);
                    series.Points[pointIndex].AxisLabel = GetBinLabel(i);
                    series.Points[pointIndex].Label = string.Empty;
                    // Tag carries the text for ChartVhisto_Paint: 12.345 becomes "12.3%", and an
                    // empty bin gets an empty string, which the handler skips.
                    series.Points[pointIndex].Tag = percentage > 0
                        ? string.Format("{0:0.#}%", percentage)
                        : string.Empty;
                }

                // Forces a repaint, which also runs ChartVhisto_Paint to draw the percentage
                // texts.
                ChartVhisto.Invalidate();
            }
            finally
            {
                ChartVhisto.ResumeLayout();
            }
        }

        /// <summary>
        /// Draws each non-empty bin's percentage text vertically at its bar's X pixel, starting
        /// just above the Y = 0 line. It draws nothing until PlotSpeedHistogram has created the
        /// series and the font.
        /// </summary>
        private void ChartVhisto_Paint(object sender, PaintEventArgs e)
        {
            if (ChartVhisto == null || ChartVhisto.IsDisposed)
            {
                return;
            }

            ChartArea chartArea = ChartVhisto.ChartAreas.FirstOrDefault();
            if (chartArea == null)
            {
                return;
            }

            Series series = ChartVhisto.Series.FirstOrDefault(s => s.Name == "SpeedHistogram");
            // The font is checked too, because it only exists once PlotSpeedHistogram has run.
            if (series == null || series.Points.Count == 0 || speedHistogramLabelFont == null)
            {
                return;
            }

            using (SolidBrush brush = new SolidBrush(Color.Black))
            {
                // The pixel row of Y = 0 is the same for every bar, so it is computed once,
                // outside the loop.
                float axisY = (float)chartArea.AxisY.ValueToPixelPosition(0);

                foreach (DataPoint point in series.Points)
                {
                    string percentageLabel = point.Tag as string;
                    if (string.IsNullOrWhiteSpace(percentageLabel))
                    {
                        continue;
                    }

                    // A point also needs a positive Y value; Tag text alone is not enough for a
                    // label to be drawn.
                    if (point.YValues == null || point.YValues.Length == 0 || point.YValues[0] <= 0)
                    {
                        continue;
                    }

                    float axisX = (float)chartArea.AxisX.ValueToPixelPosition(point.XValue);
                    SizeF size = e.Graphics.MeasureString(percentageLabel, speedHistogramLabelFont);

                    // Moves the origin to the bar centre, 2 pixels above the zero line; the -90°
                    // rotation then makes the text run upward, and the -Height/2 offset centres
                    // the text across the bar's width.
                    e.Graphics.TranslateTransform(axisX, axisY - 2);
                    e.Graphics.RotateTransform(-90);
                    e.Graphics.DrawString(percentageLabel, speedHistogramLabelFont, brush, 0, -(size.Height / 2f));
                    // Resets the transform so that each point's translation starts from the
                    // identity and does not add to the previous point's.
                    e.Graphics.ResetTransform();
                }
            }
        }

        /// <summary>
        /// Rebuilds the lateral IMU chart from IMUlatHisto, placing bar i at X = -1.0 +
        /// i·MapAccelerationXColorMaximumG, so that constant serves as the bin width. The X axis is
        /// symmetric around zero and is widened to reach the farthest non-empty bin centre.
        /// </summary>
        private void PlotIMUlatHistogram(double yMax)
        {
            if (ChartIMUlat == null || ChartIMUlat.IsDisposed)
            {
                return;
            }

            ChartIMUlat.SuspendLayout();

            try
            {
                // Clearing every series drops the old points; a new "IMUlat" series is then added
                // below.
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

                // Removing the handler before adding it keeps exactly one subscription, however
                // many times the chart is replotted.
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

                // With no histogram the chart keeps its styling but shows no bars; Invalidate
                // repaints it, and finally still resumes layout.
                if (IMUlatHisto == null)
                {
                    ChartIMUlat.Invalidate();
                    return;
                }
                double totalCount = IMUlatHisto.Sum();
                double[] percentages = IMUlatHisto.Select(count => totalCount > 0 ? count * 100.0 / totalCount : 0.0).ToArray();
                double maxPercentage = percentages.DefaultIfEmpty(0).Max();

                // The half-range starts at one bin width, so the axis never collapses even if
                // every bin is empty.
                double xRange = MapAccelerationXColorMaximumG;

                // Find the actual data range from non-zero bins
                for (int i = 0; i < IMUlatHisto.Length; i++)
                {
                    if (IMUlatHisto[i] > 0)
                    {
                        // With a bin width w, bin i is centred at -1.0 + i·w; for example, if w
                        // were 0.25, bin 3 would sit at -0.25 and would raise xRange to 0.25 only
                        // if it were larger.
                        double binCenter = -1.0 + i * MapAccelerationXColorMaximumG;
                        xRange = Math.Max(xRange, Math.Abs(binCenter));
                    }
                }

                // Round up to nearest tenth for clean axis bounds
                xRange = Math.Ceiling(xRange * 10.0) / 10.0;

                // Half of a custom label's ±0.05 span is added beyond the outermost bar centres,
                // so their labels fit inside the axis.
                chartArea.AxisX.Minimum = -xRange - 0.05;  // Slight padding beyond leftmost bar center
                chartArea.AxisX.Maximum = xRange + 0.05;   // Slight padding for rightmost bar center
                chartArea.AxisX.Interval = MapAccelerationXColorMaximumG;  // Match bin width so each bin gets a label
                chartArea.AxisX.LabelStyle.Format = "0.0";
                chartArea.AxisY.Minimum = 0.0;
                chartArea.AxisX.CustomLabels.Clear();
                // The +0.0001 tolerance keeps the final tick at +xRange even when the repeated
                // additions land a little above it.
                for (double value = -xRange; value <= xRange + 0.0001; value += MapAccelerationXColorMaximumG)
                {
                    chartArea.AxisX.CustomLabels.Add(new CustomLabel
                    {
                        FromPosition = value - 0.05,
                        ToPosition = value + 0.05,
                        Text = value.ToString("0.0")
                    });
                }
                // The same rule as the speed chart: the tallest share is rounded up to a multiple
                // of 10, the minimum is 10%, and there are ten gridline intervals.
                chartArea.AxisY.Maximum = Math.Max(10, Math.Ceiling(maxPercentage / 10.0) * 10.0);
                chartArea.AxisY.Interval = chartArea.AxisY.Maximum / 10.0;
                chartArea.AxisY.LabelStyle.Format = "0'%'";

                Series series = ChartIMUlat.Series
                    .FirstOrDefault(s => s.Name == "IMUlat");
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
                // Replaced on every plot; ChartIMUlat_Paint reads this font and draws nothing
                // while it is null.
                imuLatHistogramLabelFont?.Dispose();
                imuLatHistogramLabelFont = new Font("Segoe UI", 14F, FontStyle.Regular);

                for (int i = 0; i < IMUlatHisto.Length; i++)
                {
                    double percentage = percentages[i];
                    // Place each bar at its bin center (-1.0 + i*width)
                    double barX = -1.0 + i * MapAccelerationXColorMaximumG;
                    // X is the bin centre in axis units, not the index, so bars line up with the
                    // custom labels placed at the same positions.
                    int pointIndex = series.Points.AddXY(barX, percentage);
                    series.Points[pointIndex].Label = string.Empty;
                    series.Points[pointIndex].Tag = percentage > 0
                        ? string.Format("{0:0.#}%", percentage)
                        : string.Empty;
                }

                // The repaint also triggers ChartIMUlat_Paint, which draws the rotated Tag texts.
                ChartIMUlat.Invalidate();
            }
            finally
            {
                ChartIMUlat.ResumeLayout();
            }
        }

        /// <summary>
        /// Works like ChartVhisto_Paint, but for the "IMUlat" series and imuLatHistogramLabelFont;
        /// bars with an empty Tag or a non-positive value get no text.
        /// </summary>
        private void ChartIMUlat_Paint(object sender, PaintEventArgs e)
        {
            if (ChartIMUlat == null || ChartIMUlat.IsDisposed)
            {
                return;
            }

            ChartArea chartArea = ChartIMUlat.ChartAreas.FirstOrDefault();
            if (chartArea == null)
            {
                return;
            }

            Series series = ChartIMUlat.Series.FirstOrDefault(s => s.Name == "IMUlat");
            if (series == null || series.Points.Count == 0 || imuLatHistogramLabelFont == null)
            {
                return;
            }

            using (SolidBrush brush = new SolidBrush(Color.Black))
            {
                float axisY = (float)chartArea.AxisY.ValueToPixelPosition(0);

                foreach (DataPoint point in series.Points)
                {
                    string percentageLabel = point.Tag as string;
                    if (string.IsNullOrWhiteSpace(percentageLabel))
                    {
                        continue;
                    }

                    if (point.YValues == null || point.YValues.Length == 0 || point.YValues[0] <= 0)
                    {
                        continue;
                    }

                    float axisX = (float)chartArea.AxisX.ValueToPixelPosition(point.XValue);
                    SizeF size = e.Graphics.MeasureString(percentageLabel, imuLatHistogramLabelFont);

                    // The same transform as the speed chart: the origin moves to the bar centre
                    // just above zero, and after the rotation the text runs upward, centred on the
                    // bar.
                    e.Graphics.TranslateTransform(axisX, axisY - 2);
                    e.Graphics.RotateTransform(-90);
                    e.Graphics.DrawString(percentageLabel, imuLatHistogramLabelFont, brush, 0, -(size.Height / 2f));
                    e.Graphics.ResetTransform();
                }
            }
        }

        /// <summary>
        /// Does the same as PlotIMUlatHistogram, but reads IMUlongHisto and draws into ChartIMUlong
        /// with a series named "IMUlong". The bin centres, axis bounds and percentage scaling
        /// follow the same formulas.
        /// </summary>
        private void PlotIMUlongHistogram(double yMax)
        {
            if (ChartIMUlong == null || ChartIMUlong.IsDisposed)
            {
                return;
            }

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

                // With no data, the styled but empty chart is repainted and the method returns
                // early; ResumeLayout still runs in finally.
                if (IMUlongHisto == null)
                {
                    ChartIMUlong.Invalidate();
                    return;
                }
                double totalCount = IMUlongHisto.Sum();
                double[] percentages = IMUlongHisto.Select(count => totalCount > 0 ? count * 100.0 / totalCount : 0.0).ToArray();
                double maxPercentage = percentages.DefaultIfEmpty(0).Max();

                // Starts at one bin width and grows to the largest absolute centre of any
                // non-empty bin, then is rounded up to a tenth: 0.73 becomes 0.8.
                double xRange = MapAccelerationXColorMaximumG;

                // Find the actual data range from non-zero bins
                for (int i = 0; i < IMUlongHisto.Length; i++)
                {
                    if (IMUlongHisto[i] > 0)
                    {
                        double binCenter = -1.0 + i * MapAccelerationXColorMaximumG;
                        xRange = Math.Max(xRange, Math.Abs(binCenter));
                    }
                }

                // Round up to nearest tenth for clean axis bounds
                xRange = Math.Ceiling(xRange * 10.0) / 10.0;

                chartArea.AxisX.Minimum = -xRange - 0.05;  // Slight padding beyond leftmost bar center
                chartArea.AxisX.Maximum = xRange + 0.05;   // Slight padding for rightmost bar center
                chartArea.AxisX.Interval = MapAccelerationXColorMaximumG;  // Match bin width so each bin gets a label
                chartArea.AxisX.LabelStyle.Format = "0.0";
                chartArea.AxisY.Minimum = 0.0;
                chartArea.AxisX.CustomLabels.Clear();
                // One label per bin width from -xRange to +xRange; the small tolerance absorbs
                // floating-point drift so the right end is still labelled.
                for (double value = -xRange; value <= xRange + 0.0001; value += MapAccelerationXColorMaximumG)
                {
                    chartArea.AxisX.CustomLabels.Add(new CustomLabel
                    {
                        FromPosition = value - 0.05,
                        ToPosition = value + 0.05,
                        Text = value.ToString("0.0")
                    });
                }
                chartArea.AxisY.Maximum = Math.Max(10, Math.Ceiling(maxPercentage / 10.0) * 10.0);
                chartArea.AxisY.Interval = chartArea.AxisY.Maximum / 10.0;
                chartArea.AxisY.LabelStyle.Format = "0'%'";

                Series series = ChartIMUlong.Series
                    .FirstOrDefault(s => s.Name == "IMUlong");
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
                // Disposes the previous font before creating a new one; ChartIMUlong_Paint uses
                // this field to draw the percentage texts.
                imuLongHistogramLabelFont?.Dispose();
                imuLongHistogramLabelFont = new Font("Segoe UI", 14F, FontStyle.Regular);

                for (int i = 0; i < IMUlongHisto.Length; i++)
                {
                    double percentage = percentages[i];
                    // Place each bar at its bin center (-1.0 + i*width)
                    double barX = -1.0 + i * MapAccelerationXColorMaximumG;
                    // Each bar is placed at its bin centre, -1.0 + i·width, matching the centres
                    // used to compute xRange above.
                    int pointIndex = series.Points.AddXY(barX, percentage);
                    series.Points[pointIndex].Label = string.Empty;
                    series.Points[pointIndex].Tag = percentage > 0
                        ? string.Format("{0:0.#}%", percentage)
                        : string.Empty;
                }

                ChartIMUlong.Invalidate();
            }
            finally
            {
                ChartIMUlong.ResumeLayout();
            }
        }
    }
}
