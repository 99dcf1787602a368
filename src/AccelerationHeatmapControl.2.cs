/*
 * Counts finite lateral and longitudinal acceleration samples into a grid of square 0.2 m/s² bins
 * and paints that grid as a heat map coloured by log10(count / largest count). SetSamples is the
 * only method that writes this data. It drops NaN and infinite samples, picks symmetric axis
 * limits, rebuilds the histogram and its peak count, then invalidates the control. On-screen
 * painting and CreateExportBitmap both go through DrawContent, which draws the title, grid and
 * axes, then either the bins or a placeholder message, and finally the colour bar. All drawing
 * methods and value-to-pixel mappings read the axis limits and histogram left by the last
 * SetSamples call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PelvaNix
{
    /// <summary>
    /// Minimal owned-draw histogram. Bins are square in m/s² and the colour is logarithmic:
    /// 10^0 = dark red down to 10^-7 = dark blue.
    /// </summary>
    internal sealed class AccelerationHeatmapControl : Control
    {
        /// <summary>
        /// Each bin spans this width on both axes, so an axis limit L gives 2L / 0.2 bins; for
        /// example, L = 8 gives 80 bins.
        /// </summary>
        private const double BinSizeMetersPerSecondSquared = 0.2;
        /// <summary>
        /// These lower bounds keep the plot at least ±8 lateral and ±6 longitudinal, even for small
        /// or empty data; MaximumAxisLimit caps both axes at ±10.
        /// </summary>
        private const double MinimumLateralAxisLimit = 8.0;
        private const double MinimumLongitudinalAxisLimit = 6.0;
        private const double MaximumAxisLimit = 10.0;
        /// <summary>
        /// This is the bottom of the logarithmic colour range: every bin below maximumBinCount /
        /// 10^7 gets the same colour as this level.
        /// </summary>
        private const double MinimumLogLevel = -7.0;

        private int[,] histogram = new int[0, 0]; // [lateralBin, longitudinalBin]
        /// <summary>
        /// Holds the largest single-bin count; 0 means no sample landed in a bin, and DrawContent
        /// then shows the placeholder text instead of the heat map.
        /// </summary>
        private int maximumBinCount;
        /// <summary>
        /// Counts every finite sample, including those beyond the ±10 cap that are never binned.
        /// </summary>
        private int sampleCount;
        private double lateralAxisLimit = MinimumLateralAxisLimit;
        private double longitudinalAxisLimit = MinimumLongitudinalAxisLimit;
        private string dataCaption = String.Empty;

        public AccelerationHeatmapControl()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints on every size change because the layout is derived from ClientSize.
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);

            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular);
        }

        public void SetSamples(IEnumerable<GnssAccelerationEntry> samples, string caption)
        {
            // A null sequence is treated as empty; a sample with either component NaN or infinite
            // is dropped before limits or bins are computed.
            List<GnssAccelerationEntry> validSamples = (samples ?? Enumerable.Empty<GnssAccelerationEntry>())
                .Where(sample =>
                    !Double.IsNaN(sample.LongitudinalMetersPerSecondSquared)
                    && !Double.IsInfinity(sample.LongitudinalMetersPerSecondSquared)
                    && !Double.IsNaN(sample.LateralMetersPerSecondSquared)
                    && !Double.IsInfinity(sample.LateralMetersPerSecondSquared))
                .ToList();

            dataCaption = caption ?? String.Empty;
            sampleCount = validSamples.Count;
            maximumBinCount = 0;

            // With no valid samples both maxima are 0, which GetAxisLimit turns into the minimum
            // limits.
            double maximumLateralAbsoluteValue = validSamples.Count > 0
                ? validSamples.Max(sample => Math.Abs(sample.LateralMetersPerSecondSquared))
                : 0.0;
            double maximumLongitudinalAbsoluteValue = validSamples.Count > 0
                ? validSamples.Max(sample => Math.Abs(sample.LongitudinalMetersPerSecondSquared))
                : 0.0;

            lateralAxisLimit = GetAxisLimit(maximumLateralAbsoluteValue, MinimumLateralAxisLimit);
            longitudinalAxisLimit = GetAxisLimit(maximumLongitudinalAbsoluteValue, MinimumLongitudinalAxisLimit);

            int lateralBinCount = Math.Max(1, (int)Math.Ceiling((2.0 * lateralAxisLimit) / BinSizeMetersPerSecondSquared));
            int longitudinalBinCount = Math.Max(1, (int)Math.Ceiling((2.0 * longitudinalAxisLimit) / BinSizeMetersPerSecondSquared));
            // The array is reallocated on every call, so counts from a previous data set never
            // carry over.
            histogram = new int[lateralBinCount, longitudinalBinCount];

            foreach (GnssAccelerationEntry sample in validSamples)
            {
                // Adding the limit moves -limit to bin 0; for example, with limit 8 a lateral
                // value of 0.35 gives 8.35 / 0.2 = 41.75, which floors to bin 41.
                int lateralBin = (int)Math.Floor(
                    (sample.LateralMetersPerSecondSquared + lateralAxisLimit) / BinSizeMetersPerSecondSquared);
                int longitudinalBin = (int)Math.Floor(
                    (sample.LongitudinalMetersPerSecondSquared + longitudinalAxisLimit) / BinSizeMetersPerSecondSquared);

                // Values beyond the capped ±10 range, and a value exactly equal to +limit (whose
                // index equals the bin count), fall outside the grid and are skipped.
                if (lateralBin < 0 || lateralBin >= lateralBinCount || longitudinalBin < 0 || longitudinalBin >= longitudinalBinCount)
                    continue;

                int newCount = ++histogram[lateralBin, longitudinalBin];
                if (newCount > maximumBinCount)
                    maximumBinCount = newCount;
            }

            // This only requests a repaint; the new histogram is drawn on the next OnPaint.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawContent(e.Graphics, ClientSize);
        }

        /// <summary>
        /// Renders the same owned-draw histogram into a PNG-suitable bitmap.
        /// The returned bitmap must be disposed by the caller.
        /// </summary>
        public Bitmap CreateExportBitmap(int width, int height)
        {
            // Non-positive sizes are raised to 1 pixel, because a Bitmap cannot have zero width or
            // height.
            Bitmap bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Uses the same DrawContent path as on-screen painting, but at the bitmap's size
                // instead of ClientSize.
                DrawContent(graphics, bitmap.Size);
            }

            return bitmap;
        }

        private void DrawContent(Graphics graphics, Size outputSize)
        {
            graphics.Clear(BackColor);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The fixed margins leave 62 px on the left for longitudinal labels, 34 px on top for
            // the title, 88 px on the right for the colour bar and 58 px below for tick labels and
            // captions; the plot never shrinks below 10×10.
            RectangleF plotRectangle = new RectangleF(62, 34, Math.Max(10, outputSize.Width - 150), Math.Max(10, outputSize.Height - 92));

            DrawTitle(graphics, plotRectangle);
            DrawGridAndAxes(graphics, plotRectangle);

            if (maximumBinCount > 0)
            {
                DrawHeatmap(graphics, plotRectangle);
            }
            else
            {
                using (SolidBrush text = new SolidBrush(Color.DimGray))
                {
                    string message = "No valid filtered GNSS acceleration data";
                    SizeF size = graphics.MeasureString(message, Font);
                    graphics.DrawString(message, Font, text, plotRectangle.Left + (plotRectangle.Width - size.Width) / 2.0f, plotRectangle.Top + (plotRectangle.Height - size.Height) / 2.0f);
                }
            }

            // The colour bar is drawn even without data, so the scale stays visible beside the
            // placeholder.
            DrawColorScale(graphics, plotRectangle);
        }

        private static double GetAxisLimit(double maximumAbsoluteValue, double minimumLimit)
        {
            // Require at least 0.25 m/s² headroom, then round up to the next
            // 2 m/s² wall. 7.75 stays at 8, while values above 7.75 use 10.
            double requiredLimit = Math.Ceiling((maximumAbsoluteValue + 0.25) / 2.0) * 2.0;
            // Example: a peak of 5.3 gives ceil(5.55 / 2) × 2 = 6; the minimum then raises the
            // lateral limit to 8, while the longitudinal limit stays 6. A peak of 9.9 gives 12,
            // which is capped to 10.
            return Math.Max(minimumLimit, Math.Min(MaximumAxisLimit, requiredLimit));
        }

        private void DrawTitle(Graphics graphics, RectangleF plotRectangle)
        {
            // The bold title font is derived from the control's Font and disposed after use.
            using (Font titleFont = new Font(Font, FontStyle.Bold))
            using (SolidBrush text = new SolidBrush(Color.Black))
            {
                string title = "GPS Acceleration Histogram";
                SizeF titleSize = graphics.MeasureString(title, titleFont);
                graphics.DrawString(title, titleFont, text, plotRectangle.Left + (plotRectangle.Width - titleSize.Width) / 2.0f, 7);

                // The caption line always carries the count of finite samples, formatted with the
                // current culture's group separators.
                string sample = String.IsNullOrWhiteSpace(dataCaption)
                    ? String.Format("n={0:N0}", sampleCount)
                    : String.Format("{0}   n={1:N0}", dataCaption, sampleCount);

                if (!String.IsNullOrWhiteSpace(sample))
                    graphics.DrawString(sample, Font, text, plotRectangle.Left + 5, plotRectangle.Top + 8);
            }
        }

        private void DrawGridAndAxes(Graphics graphics, RectangleF plotRectangle)
        {
            using (Pen gridPen = new Pen(Color.FromArgb(215, 215, 215), 1.0f))
            using (Pen axisPen = new Pen(Color.Black, 1.0f))
            using (SolidBrush text = new SolidBrush(Color.Black))
            {
                // Lateral acceleration: 2 m/s² grid, left turn +ay on the left side.
                foreach (double value in GetMajorTicks(lateralAxisLimit))
                {
                    // Positive lateral values map to the left, matching the "+ left turn" caption
                    // drawn below the axis.
                    float x = LateralValueToX(value, plotRectangle);
                    graphics.DrawLine(gridPen, x, plotRectangle.Top, x, plotRectangle.Bottom);
                    DrawCenteredString(graphics, value.ToString("0"), Font, text, x, plotRectangle.Bottom + 4);
                }

                // Longitudinal acceleration: 2 m/s² grid, forward acceleration upward.
                foreach (double value in GetMajorTicks(longitudinalAxisLimit))
                {
                    // Larger longitudinal values map higher, with -limit on the plot's bottom
                    // edge.
                    float y = LongitudinalValueToY(value, plotRectangle);
                    graphics.DrawLine(gridPen, plotRectangle.Left, y, plotRectangle.Right, y);
                    string label = value.ToString("0");
                    SizeF labelSize = graphics.MeasureString(label, Font);
                    // Each label is right-aligned 7 px left of the plot border and vertically
                    // centred on its grid line.
                    graphics.DrawString(label, Font, text, plotRectangle.Left - labelSize.Width - 7, y - labelSize.Height / 2.0f);
                }

                graphics.DrawRectangle(axisPen, plotRectangle.X, plotRectangle.Y, plotRectangle.Width, plotRectangle.Height);

                DrawCenteredString(graphics, "ay [m/s²]", Font, text, plotRectangle.Left + plotRectangle.Width / 2.0f, plotRectangle.Bottom + 26);
                DrawCenteredString(graphics, "+ left turn", Font, text, plotRectangle.Left + plotRectangle.Width * 0.27f, plotRectangle.Bottom + 26);
                DrawCenteredString(graphics, "right turn -", Font, text, plotRectangle.Left + plotRectangle.Width * 0.73f, plotRectangle.Bottom + 26);

                // Saving and restoring the graphics state confines the translation and -90°
                // rotation to the vertical axis caption, so the drawing that follows uses plain
                // coordinates.
                GraphicsState state = graphics.Save();
                graphics.TranslateTransform(17, plotRectangle.Top + plotRectangle.Height / 2.0f);
                graphics.RotateTransform(-90);
                DrawCenteredString(graphics, "ax [m/s²]", Font, text, 0, 0);
                graphics.Restore(state);

                graphics.DrawString("drive +", Font, text, 22, plotRectangle.Top + 55);
                graphics.DrawString("brake -", Font, text, 22, plotRectangle.Bottom - 70);
            }
        }

        private void DrawHeatmap(Graphics graphics, RectangleF plotRectangle)
        {
            // Bin counts are read from the array itself, so cell sizes always match what
            // SetSamples allocated.
            int lateralBinCount = histogram.GetLength(0);
            int longitudinalBinCount = histogram.GetLength(1);
            float cellWidth = plotRectangle.Width / lateralBinCount;
            float cellHeight = plotRectangle.Height / longitudinalBinCount;

            using (Pen binPen = new Pen(Color.FromArgb(150, Color.Black), 0.6f))
            {
                // Antialiasing is switched off so cell edges stay crisp, and it is switched back
                // on at the end so the colour bar and text drawn later are antialiased again.
                graphics.SmoothingMode = SmoothingMode.None;
                for (int lateralIndex = 0; lateralIndex < lateralBinCount; lateralIndex++)
                {
                    for (int longitudinalIndex = 0; longitudinalIndex < longitudinalBinCount; longitudinalIndex++)
                    {
                        int count = histogram[lateralIndex, longitudinalIndex];
                        if (count <= 0)
                            continue;

                        // The ratio is at most 1, so the level is never above 0; for example, a
                        // count of 1 with a peak of 1000 gives -3, and counts under a
                        // ten-millionth of the peak are clamped to -7.
                        double logarithmicLevel = Math.Log10(count / (double)maximumBinCount);
                        logarithmicLevel = Math.Max(MinimumLogLevel, Math.Min(0.0, logarithmicLevel));

                        // Lateral bin 0 (most negative ay) sits at the right edge and longitudinal
                        // bin 0 at the bottom, matching LateralValueToX and LongitudinalValueToY;
                        // the extra 0.25 px makes neighbouring fills overlap so no background
                        // lines show between cells.
                        RectangleF cell = new RectangleF(
                            plotRectangle.Right - (lateralIndex + 1) * cellWidth,
                            plotRectangle.Bottom - (longitudinalIndex + 1) * cellHeight,
                            cellWidth + 0.25f,
                            cellHeight + 0.25f);

                        using (SolidBrush fill = new SolidBrush(GetHeatColor(logarithmicLevel)))
                            graphics.FillRectangle(fill, cell);

                        // Outlines are skipped for cells narrower or shorter than 3 px, where the
                        // outline would cover most of the fill.
                        if (cellWidth >= 3.0f && cellHeight >= 3.0f)
                            graphics.DrawRectangle(binPen, cell.X, cell.Y, cell.Width, cell.Height);
                    }
                }
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
            }
        }

        private void DrawColorScale(Graphics graphics, RectangleF plotRectangle)
        {
            RectangleF scaleRectangle = new RectangleF(
                plotRectangle.Right + 18,
                plotRectangle.Top,
                20,
                plotRectangle.Height);

            // Colour bar from log10(count/maxCount)=0 at top down to -7 at bottom.
            for (int pixel = 0; pixel < Math.Max(1, (int)scaleRectangle.Height); pixel++)
            {
                // Row 0 maps to fraction 0 (level 0, top) and the last row to fraction 1 (level
                // -7, bottom); the Max guard avoids dividing by zero on a 1-pixel bar.
                double fraction = pixel / Math.Max(1.0, scaleRectangle.Height - 1.0);
                double logarithmicLevel = MinimumLogLevel * fraction;
                using (Pen pen = new Pen(GetHeatColor(logarithmicLevel)))
                    graphics.DrawLine(pen, scaleRectangle.Left, scaleRectangle.Top + pixel, scaleRectangle.Right, scaleRectangle.Top + pixel);
            }

            using (Pen axisPen = new Pen(Color.Black))
            using (SolidBrush text = new SolidBrush(Color.Black))
            {
                graphics.DrawRectangle(axisPen, scaleRectangle.X, scaleRectangle.Y, scaleRectangle.Width, scaleRectangle.Height);
                for (int level = 0; level >= -7; level--)
                {
                    // The tick for level k sits at -k/7 of the bar height, so 0 is on the top edge
                    // and -7 on the bottom edge, aligned with the gradient rows.
                    float y = scaleRectangle.Top + ((-level) / 7.0f) * scaleRectangle.Height;
                    graphics.DrawLine(axisPen, scaleRectangle.Right, y, scaleRectangle.Right + 4, y);
                    graphics.DrawString(level.ToString(), Font, text, scaleRectangle.Right + 7, y - Font.Height / 2.0f);
                }
            }
        }

        private static IEnumerable<double> GetMajorTicks(double axisLimit)
        {
            // The 0.001 tolerance keeps +limit in the sequence despite floating-point addition;
            // limits from GetAxisLimit are even, so the ticks fall on even values including 0, for
            // example -8, -6, … 8 for limit 8.
            for (double value = -axisLimit; value <= axisLimit + 0.001; value += 2.0)
                yield return value;
        }

        private float LateralValueToX(double value, RectangleF plotRectangle)
        {
            // The left edge is +limit and the right edge is -limit; with limit 8, the value 0
            // lands mid-width and +4 lands at one quarter of the width.
            return plotRectangle.Left
                + (float)(((lateralAxisLimit - value) / (2.0 * lateralAxisLimit)) * plotRectangle.Width);
        }

        private float LongitudinalValueToY(double value, RectangleF plotRectangle)
        {
            // The bottom edge is -limit and the top edge is +limit.
            return plotRectangle.Bottom
                - (float)(((value + longitudinalAxisLimit) / (2.0 * longitudinalAxisLimit)) * plotRectangle.Height);
        }

        private static void DrawCenteredString(Graphics graphics, string text, Font font, Brush brush, float centerX, float y)
        {
            SizeF size = graphics.MeasureString(text, font);
            // Only the horizontal position is centred; y stays the top of the text.
            graphics.DrawString(text, font, brush, centerX - size.Width / 2.0f, y);
        }

        private static Color GetHeatColor(double logarithmicLevel)
        {
            // Maps levels -7…0 linearly to 0…1, so -3.5 becomes 0.5, and anything outside the
            // range is clamped.
            double normalized = Math.Max(0.0, Math.Min(1.0, (logarithmicLevel - MinimumLogLevel) / -MinimumLogLevel));
            Color[] colors =
            {
                Color.FromArgb(0, 0, 120),   // very low count
                Color.Blue,
                Color.DeepSkyBlue,
                Color.Cyan,
                Color.Lime,
                Color.Yellow,
                Color.OrangeRed,
                Color.DarkRed               // count = max
            };

            // Eight colours give seven segments, so 0.5 becomes 3.5: the lower index is 3 (Cyan)
            // and within is 0.5, which yields the midpoint of Cyan and Lime, (0, 255, 128).
            double scaled = normalized * (colors.Length - 1);
            // The cap keeps normalized 1 on the last segment with within = 1, which gives DarkRed
            // instead of reading past the array.
            int lowerIndex = Math.Min(colors.Length - 2, (int)Math.Floor(scaled));
            double within = scaled - lowerIndex;
            Color lowerColor = colors[lowerIndex];
            Color upperColor = colors[lowerIndex + 1];

            int red = (int)Math.Round(lowerColor.R + (upperColor.R - lowerColor.R) * within);
            int green = (int)Math.Round(lowerColor.G + (upperColor.G - lowerColor.G) * within);
            int blue = (int)Math.Round(lowerColor.B + (upperColor.B - lowerColor.B) * within);
            return Color.FromArgb(red, green, blue);
        }
    }
}
