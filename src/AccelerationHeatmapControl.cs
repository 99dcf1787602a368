/*
 * Draws a custom-painted two-dimensional histogram of GNSS acceleration samples, with lateral on
 * the horizontal axis and longitudinal on the vertical. Bins are coloured on a base-10 log scale
 * relative to the fullest bin. SetSamples is the only input: it sizes both axes from the data,
 * rebuilds the count grid in 0.2 m/s² bins and invalidates. Painting and CreateExportBitmap both
 * go through DrawContent, so the screen and the exported image come from the same stored state.
 * The lateral axis is mirrored so positive (left-turn) values sit on the left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelvaNix
{
    internal sealed class AccelerationHeatmapControl : Control
    {
        private const double BinSizeMetersPerSecondSquared = 0.2;
        private const double MinimumLateralAxisLimit = 8.0;
        private const double MinimumLongitudinalAxisLimit = 6.0;
        /// <summary>
        /// Upper cap on either axis half-range; samples beyond ±10 are counted in n but fall
        /// outside every bin.
        /// </summary>
        private const double MaximumAxisLimit = 10.0;
        /// <summary>
        /// Lowest log10 ratio to the fullest bin. Sparser bins get the bottom colour, and this
        /// value is also the lower end of the colour scale.
        /// </summary>
        private const double MinimumLogLevel = -7.0;

        /// <summary>
        /// Count of the fullest bin; zero means nothing was binned, which selects the no-data
        /// message.
        /// </summary>
        private int maximumBinCount;
        private int sampleCount;
        private int[,] histogram = new int[0, 0];
        private double lateralAxisLimit = MinimumLateralAxisLimit;
        private double longitudinalAxisLimit = MinimumLongitudinalAxisLimit;
        private string dataCaption = string.Empty;

        public AccelerationHeatmapControl()
        {
            // UserPaint with double buffering draws without flicker, and ResizeRedraw repaints on
            // every resize because the whole layout scales with the client size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        }

        public void SetSamples(IEnumerable<GnssAccelerationEntry> samples, string caption)
        {
            // Samples are walked twice, so anything that isn't already a read-only list is copied
            // to one first; null is treated as no samples.
            var availableSamples = samples as IReadOnlyList<GnssAccelerationEntry> ?? (samples ?? Enumerable.Empty<GnssAccelerationEntry>()).ToList();
            dataCaption = caption ?? string.Empty;
            sampleCount = 0;
            maximumBinCount = 0;

            double maximumLateralAbsolute = 0.0;
            double maximumLongitudinalAbsolute = 0.0;
            // First pass counts finite samples and finds the largest magnitude per axis to size
            // the axes.
            foreach (var sample in availableSamples)
            {
                if (!IsFinite(sample)) continue;
                sampleCount++;
                maximumLateralAbsolute = Math.Max(maximumLateralAbsolute, Math.Abs(sample.LateralMetersPerSecondSquared));
                maximumLongitudinalAbsolute = Math.Max(maximumLongitudinalAbsolute, Math.Abs(sample.LongitudinalMetersPerSecondSquared));
            }

            lateralAxisLimit = GetAxisLimit(maximumLateralAbsolute, MinimumLateralAxisLimit);
            longitudinalAxisLimit = GetAxisLimit(maximumLongitudinalAbsolute, MinimumLongitudinalAxisLimit);
            // An axis limit of 8 gives 16 / 0.2 = 80 bins; the floor of one keeps the array
            // non-empty.
            int lateralBinCount = Math.Max(1, (int)Math.Ceiling((2.0 * lateralAxisLimit) / BinSizeMetersPerSecondSquared));
            int longitudinalBinCount = Math.Max(1, (int)Math.Ceiling((2.0 * longitudinalAxisLimit) / BinSizeMetersPerSecondSquared));
            histogram = new int[lateralBinCount, longitudinalBinCount];

            foreach (var sample in availableSamples)
            {
                if (!IsFinite(sample)) continue;
                // Shifting by the limit maps -limit to index 0: lateral 1.3 with limit 8 gives
                // floor(9.3 / 0.2) = 46. A value of exactly +limit lands on the bin count and is
                // dropped by the check below.
                int lateralIndex = (int)Math.Floor((sample.LateralMetersPerSecondSquared + lateralAxisLimit) / BinSizeMetersPerSecondSquared);
                int longitudinalIndex = (int)Math.Floor((sample.LongitudinalMetersPerSecondSquared + longitudinalAxisLimit) / BinSizeMetersPerSecondSquared);
                if (lateralIndex < 0 || lateralIndex >= lateralBinCount || longitudinalIndex < 0 || longitudinalIndex >= longitudinalBinCount) continue;
                int updatedCount = ++histogram[lateralIndex, longitudinalIndex];
                if (updatedCount > maximumBinCount) maximumBinCount = updatedCount;
            }

            Invalidate();
        }

        /// <summary>
        /// NaN or infinite values cannot be placed on an axis, so both passes skip them and they do
        /// not count towards n.
        /// </summary>
        private static bool IsFinite(GnssAccelerationEntry sample)
        {
            return !double.IsNaN(sample.LongitudinalMetersPerSecondSquared)
                && !double.IsInfinity(sample.LongitudinalMetersPerSecondSquared)
                && !double.IsNaN(sample.LateralMetersPerSecondSquared)
                && !double.IsInfinity(sample.LateralMetersPerSecondSquared);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawContent(e.Graphics, ClientSize);
        }

        /// <summary>
        /// Renders the same picture off screen at the requested size, independent of the control's
        /// size. Sizes below 1 are raised to 1 because a Bitmap needs positive dimensions. The
        /// caller owns and must dispose the result.
        /// </summary>
        public Bitmap CreateExportBitmap(int width, int height)
        {
            var bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (var graphics = Graphics.FromImage(bitmap))
            {
                DrawContent(graphics, bitmap.Size);
            }
            return bitmap;
        }

        private void DrawContent(Graphics graphics, Size outputSize)
        {
            graphics.Clear(BackColor);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Fixed margins leave 62 px on the left for labels and 34 px for the title, and take
            // 150 px across in total to make room for the colour scale. A 600 × 400 output gives a
            // 450 × 308 plot at (62, 34).
            var plotRectangle = new RectangleF(62F, 34F, Math.Max(10, outputSize.Width - 150), Math.Max(10, outputSize.Height - 92));
            DrawTitle(graphics, plotRectangle);
            DrawGridAndAxes(graphics, plotRectangle);

            if (maximumBinCount > 0)
            {
                DrawHeatmap(graphics, plotRectangle);
            }
            else
            {
                using (var noDataBrush = new SolidBrush(Color.DimGray))
                {
                    string noData = "No valid filtered GNSS acceleration data";
                    var noDataSize = graphics.MeasureString(noData, Font);
                    graphics.DrawString(noData, Font, noDataBrush, plotRectangle.Left + (plotRectangle.Width - noDataSize.Width) / 2F, plotRectangle.Top + (plotRectangle.Height - noDataSize.Height) / 2F);
                }
            }

            DrawColorScale(graphics, plotRectangle);
        }

        /// <summary>
        /// Adds 0.25 m/s² headroom, rounds up to the next even number and clamps between the axis
        /// minimum and 10. A lateral peak of 7.8 gives ceil(8.05 / 2) × 2 = 10, and a longitudinal
        /// peak of 3.0 gives 4, raised to the minimum of 6. Even limits make the 2-unit ticks land
        /// on ±limit and 0.
        /// </summary>
        private static double GetAxisLimit(double maximumAbsoluteValue, double minimumLimit)
        {
            double roundedLimit = Math.Ceiling((maximumAbsoluteValue + 0.25) / 2.0) * 2.0;
            return Math.Max(minimumLimit, Math.Min(MaximumAxisLimit, roundedLimit));
        }

        private void DrawTitle(Graphics graphics, RectangleF plotRectangle)
        {
            using (var titleFont = new Font(Font, FontStyle.Bold))
            using (var textBrush = new SolidBrush(Color.Black))
            {
                var titleSize = graphics.MeasureString("GPS Acceleration Histogram", titleFont);
                graphics.DrawString("GPS Acceleration Histogram", titleFont, textBrush, plotRectangle.Left + (plotRectangle.Width - titleSize.Width) / 2F, 7F);
                string caption = string.IsNullOrWhiteSpace(dataCaption)
                    ? string.Format("n={0:N0}", sampleCount)
                    : string.Format("{0}   n={1:N0}", dataCaption, sampleCount);
                if (!string.IsNullOrWhiteSpace(caption))
                {
                    graphics.DrawString(caption, Font, textBrush, plotRectangle.Left + 5F, plotRectangle.Top + 8F);
                }
            }
        }

        private void DrawGridAndAxes(Graphics graphics, RectangleF plotRectangle)
        {
            using (var gridPen = new Pen(Color.FromArgb(215, 215, 215), 1F))
            using (var axisPen = new Pen(Color.Black, 1F))
            using (var brush = new SolidBrush(Color.Black))
            {
                // Draws vertical grid lines and labels for the lateral axis, which runs from
                // +limit on the left to -limit on the right.
                foreach (double value in GetMajorTicks(lateralAxisLimit))
                {
                    float x = LateralValueToX(value, plotRectangle);
                    graphics.DrawLine(gridPen, x, plotRectangle.Top, x, plotRectangle.Bottom);
                    DrawCenteredString(graphics, value.ToString("0"), Font, brush, x, plotRectangle.Bottom + 4F);
                }

                foreach (double value in GetMajorTicks(longitudinalAxisLimit))
                {
                    float y = LongitudinalValueToY(value, plotRectangle);
                    graphics.DrawLine(gridPen, plotRectangle.Left, y, plotRectangle.Right, y);
                    string label = value.ToString("0");
                    var labelSize = graphics.MeasureString(label, Font);
                    graphics.DrawString(label, Font, brush, plotRectangle.Left - labelSize.Width - 7F, y - labelSize.Height / 2F);
                }

                graphics.DrawRectangle(axisPen, plotRectangle.X, plotRectangle.Y, plotRectangle.Width, plotRectangle.Height);
                DrawCenteredString(graphics, "ay [m/s²]", Font, brush, plotRectangle.Left + plotRectangle.Width / 2F, plotRectangle.Bottom + 26F);
                DrawCenteredString(graphics, "+ left turn", Font, brush, plotRectangle.Left + plotRectangle.Width * 0.27F, plotRectangle.Bottom + 26F);
                DrawCenteredString(graphics, "right turn -", Font, brush, plotRectangle.Left + plotRectangle.Width * 0.73F, plotRectangle.Bottom + 26F);
                // Saving and restoring the graphics state confines the rotation to the vertical
                // axis title: the origin moves to the left margin at mid-height, and text turned
                // -90° reads upward.
                var originalState = graphics.Save();
                graphics.TranslateTransform(17F, plotRectangle.Top + plotRectangle.Height / 2F);
                graphics.RotateTransform(-90F);
                DrawCenteredString(graphics, "ax [m/s²]", Font, brush, 0F, 0F);
                graphics.Restore(originalState);
                graphics.DrawString("drive +", Font, brush, 22F, plotRectangle.Top + 55F);
                graphics.DrawString("brake -", Font, brush, 22F, plotRectangle.Bottom - 70F);
            }
        }

        private void DrawHeatmap(Graphics graphics, RectangleF plotRectangle)
        {
            int lateralBinCount = histogram.GetLength(0);
            int longitudinalBinCount = histogram.GetLength(1);
            float binWidth = plotRectangle.Width / lateralBinCount;
            float binHeight = plotRectangle.Height / longitudinalBinCount;

            using (var outlinePen = new Pen(Color.FromArgb(150, Color.Black), 0.6F))
            {
                // Antialiasing is off while filling so adjacent bins meet with sharp edges; it is
                // switched back on at the end for the later drawing.
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                for (int lateralIndex = 0; lateralIndex < lateralBinCount; lateralIndex++)
                {
                    for (int longitudinalIndex = 0; longitudinalIndex < longitudinalBinCount; longitudinalIndex++)
                    {
                        int count = histogram[lateralIndex, longitudinalIndex];
                        if (count <= 0) continue;

                        // count / max lies in (0, 1], so the log is at most 0: count 1 with a
                        // maximum of 1000 gives -3, and the clamp keeps very sparse bins at -7.
                        double logarithmicLevel = Math.Log10(count / (double)maximumBinCount);
                        logarithmicLevel = Math.Max(MinimumLogLevel, Math.Min(0.0, logarithmicLevel));
                        // Lateral index 0 sits at the right edge to match the mirrored axis, and
                        // longitudinal index 0 at the bottom. The extra 0.25 px overlaps
                        // neighbours so no hairline gaps show between fills.
                        var binRectangle = new RectangleF(
                            plotRectangle.Right - (lateralIndex + 1) * binWidth,
                            plotRectangle.Bottom - (longitudinalIndex + 1) * binHeight,
                            binWidth + 0.25F,
                            binHeight + 0.25F);

                        using (var brush = new SolidBrush(GetHeatColor(logarithmicLevel)))
                        {
                            graphics.FillRectangle(brush, binRectangle);
                        }
                        // Outlines are drawn only when bins are at least 3 px, so small plots
                        // don't turn into a mesh of lines.
                        if (binWidth >= 3.0F && binHeight >= 3.0F)
                        {
                            graphics.DrawRectangle(outlinePen, binRectangle.X, binRectangle.Y, binRectangle.Width, binRectangle.Height);
                        }
                    }
                }
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            }
        }

        /// <summary>
        /// Draws one horizontal line per pixel row, with the top row at level 0 (fullest) and the
        /// bottom at -7; with 308 rows, step 307 maps to -7. Labels 0 to -7 are spaced evenly down
        /// the same height.
        /// </summary>
        private void DrawColorScale(Graphics graphics, RectangleF plotRectangle)
        {
            var scaleRectangle = new RectangleF(plotRectangle.Right + 18F, plotRectangle.Top, 20F, plotRectangle.Height);
            int steps = Math.Max(1, (int)scaleRectangle.Height);
            for (int step = 0; step < steps; step++)
            {
                double cutLevel = step / Math.Max(1.0, scaleRectangle.Height - 1.0);
                using (var pen = new Pen(GetHeatColor(MinimumLogLevel * cutLevel)))
                {
                    graphics.DrawLine(pen, scaleRectangle.Left, scaleRectangle.Top + step, scaleRectangle.Right, scaleRectangle.Top + step);
                }
            }
            using (var outlinePen = new Pen(Color.Black))
            using (var textBrush = new SolidBrush(Color.Black))
            {
                graphics.DrawRectangle(outlinePen, scaleRectangle.X, scaleRectangle.Y, scaleRectangle.Width, scaleRectangle.Height);
                for (int value = 0; value >= (int)MinimumLogLevel; value--)
                {
                    float y = scaleRectangle.Top + (float)((-value) / Math.Abs(MinimumLogLevel)) * scaleRectangle.Height;
                    graphics.DrawLine(outlinePen, scaleRectangle.Right, y, scaleRectangle.Right + 4F, y);
                    graphics.DrawString(value.ToString(), Font, textBrush, scaleRectangle.Right + 7F, y - Font.Height / 2F);
                }
            }
        }

        private static IEnumerable<double> GetMajorTicks(double axisLimit)
        {
            // The 0.001 tolerance keeps +limit despite rounding in the repeated addition; a limit
            // of 8 yields -8, -6, ..., 8.
            for (double value = -axisLimit; value <= axisLimit + 0.001; value += 2.0)
            {
                yield return value;
            }
        }

        private float LateralValueToX(double value, RectangleF plotRectangle)
        {
            // Mirrored: +limit maps to the left edge and -limit to the right, so with limit 8 a
            // value of 4 sits a quarter of the way across.
            return plotRectangle.Left + (float)(((lateralAxisLimit - value) / (2.0 * lateralAxisLimit)) * plotRectangle.Width);
        }

        private float LongitudinalValueToY(double value, RectangleF plotRectangle)
        {
            return plotRectangle.Bottom - (float)(((value + longitudinalAxisLimit) / (2.0 * longitudinalAxisLimit)) * plotRectangle.Height);
        }

        private static void DrawCenteredString(Graphics graphics, string text, Font font, Brush brush, float centerX, float y)
        {
            var size = graphics.MeasureString(text, font);
            graphics.DrawString(text, font, brush, centerX - size.Width / 2F, y);
        }

        private static Color GetHeatColor(double logarithmicLevel)
        {
            // Maps levels -7..0 onto 0..1 and interpolates linearly between the eight palette
            // stops, which form seven segments. Level -3.5 gives 0.5, scaled to 3.5, halfway
            // between Cyan and Lime.
            double relativeLevel = Math.Max(0.0, Math.Min(1.0, (logarithmicLevel - MinimumLogLevel) / (0.0 - MinimumLogLevel)));
            var palette = new[]
            {
                Color.FromArgb(0, 0, 120),
                Color.Blue,
                Color.DeepSkyBlue,
                Color.Cyan,
                Color.Lime,
                Color.Yellow,
                Color.OrangeRed,
                Color.DarkRed
            };
            double scaled = relativeLevel * (palette.Length - 1);
            // Capping the index at 6 lets a level of exactly 0 (scaled 7) use the last segment
            // with local level 1, giving DarkRed instead of reading past the palette.
            int lowerIndex = Math.Min(palette.Length - 2, (int)Math.Floor(scaled));
            double localLevel = scaled - lowerIndex;
            var lower = palette[lowerIndex];
            var upper = palette[lowerIndex + 1];
            return Color.FromArgb(
                (int)Math.Round(lower.R + (upper.R - lower.R) * localLevel),
                (int)Math.Round(lower.G + (upper.G - lower.G) * localLevel),
                (int)Math.Round(lower.B + (upper.B - lower.B) * localLevel));
        }
    }
}
