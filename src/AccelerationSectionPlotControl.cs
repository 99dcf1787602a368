/*
 * Plots one point per complete 20 km section, with lateral standard deviation on X and
 * longitudinal standard deviation on Y. SetSections filters and stores the data, derives both axis
 * maxima, then invalidates the control. On-screen painting and CreateExportBitmap both go through
 * DrawContent, so the screen and the exported image always match. The axis maxima are shared state
 * read by LateralToX and LongitudinalToY, which puts the zone outlines, grid and markers on one
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace PelvaNix
{
    /// <summary>
    /// Draws lateral/longitudinal standard deviations for complete 20 km sections.
    /// </summary>
    internal sealed class AccelerationSectionPlotControl : Control
    {
        /// <summary>
        /// Axis floors keep the plot from shrinking below 2.0 laterally and 1.0 longitudinally,
        /// even with tiny values or no data at all.
        /// </summary>
        private const double MinimumLateralAxisMaximum = 2.0d;
        private const double MinimumLongitudinalAxisMaximum = 1.0d;
        /// <summary>
        /// The zone bounds only set where outlines are drawn. The percentages are counted from each
        /// section's Kind, not tested against these bounds.
        /// </summary>
        private const double UrbanMinimumLateral = 0.40d;
        private const double UrbanMaximumLateral = 1.20d;
        private const double UrbanMinimumLongitudinal = 0.45d;
        private const double UrbanMaximumLongitudinal = 0.90d;
        /// <summary>
        /// The highway box overlaps the urban box laterally from 0.40 to 1.00, and its longitudinal
        /// top equals the urban bottom at 0.45, so the two outlines share an edge.
        /// </summary>
        private const double HighwayMinimumLateral = 0.15d;
        private const double HighwayMaximumLateral = 1.00d;
        private const double HighwayMinimumLongitudinal = 0.10d;
        private const double HighwayMaximumLongitudinal = 0.45d;

        /// <summary>
        /// Never null: it starts empty and SetSections always replaces it with a filtered list.
        /// </summary>
        private IReadOnlyList<AccelerationSectionStatistics> sections = Array.Empty<AccelerationSectionStatistics>();
        private string dataCaption = string.Empty;
        /// <summary>
        /// Starting at the floors keeps the axis divisions valid if painting happens before
        /// SetSections is called.
        /// </summary>
        private double lateralAxisMaximum = MinimumLateralAxisMaximum;
        private double longitudinalAxisMaximum = MinimumLongitudinalAxisMaximum;

        public AccelerationSectionPlotControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular);
        }

        public void SetSections(IEnumerable<AccelerationSectionStatistics> values, string caption)
        {
            // A null input becomes empty, and IsFinite drops null, negative, NaN and infinite
            // entries. ToList takes a snapshot, so later changes to the caller's sequence do not
            // reach the plot.
            sections = (values ?? Enumerable.Empty<AccelerationSectionStatistics>()).Where(IsFinite).ToList();
            dataCaption = caption ?? string.Empty;
            // With no sections the maximum is 0, so GetAxisMaximum falls back to the floor.
            double maximumLateral = sections.Count == 0 ? 0d : sections.Max(section => section.LateralStandardDeviation);
            double maximumLongitudinal = sections.Count == 0 ? 0d : sections.Max(section => section.LongitudinalStandardDeviation);
            // Example: a largest lateral value of 2.35 gives ceil((2.35 + 0.02) / 0.2) = 12, so 12
            // × 0.2 = 2.4, which is above the 2.0 floor.
            lateralAxisMaximum = GetAxisMaximum(maximumLateral, MinimumLateralAxisMaximum, 0.20d);
            longitudinalAxisMaximum = GetAxisMaximum(maximumLongitudinal, MinimumLongitudinalAxisMaximum, 0.10d);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawContent(e.Graphics, ClientSize);
        }

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it. Zero or negative sizes are
        /// raised to 1 pixel.
        /// </summary>
        public Bitmap CreateExportBitmap(int width, int height)
        {
            Bitmap bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                DrawContent(graphics, bitmap.Size);
            }

            return bitmap;
        }

        private void DrawContent(Graphics graphics, Size outputSize)
        {
            // Clearing with BackColor gives the exported bitmap the same background as the control
            // instead of the bitmap's initial contents.
            graphics.Clear(BackColor);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The margins are 68 px left, 36 top, 24 right and 66 bottom, and the plot is at least
            // 10 px each way. The grid is drawn before the zones and markers so those appear on
            // top of it.
            RectangleF plotRectangle = new RectangleF(68, 36, Math.Max(10, outputSize.Width - 92), Math.Max(10, outputSize.Height - 102));
            DrawTitle(graphics, plotRectangle);
            DrawGridAndAxes(graphics, plotRectangle);
            DrawClassificationAreas(graphics, plotRectangle);
            DrawSections(graphics, plotRectangle);
            DrawSummary(graphics, plotRectangle);
        }

        private void DrawTitle(Graphics graphics, RectangleF plotRectangle)
        {
            using (Font titleFont = new Font(Font, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            using (SolidBrush markerBrush = new SolidBrush(Color.FromArgb(25, 140, 205)))
            {
                // The title is centred over the plot area, not over the whole output width.
                SizeF titleSize = graphics.MeasureString("20 km Section StdDev", titleFont);
                graphics.DrawString("20 km Section StdDev", titleFont, textBrush, plotRectangle.Left + ((plotRectangle.Width - titleSize.Width) / 2.0f), 7);

                // A blank or whitespace caption draws neither the marker dot nor the text.
                if (!string.IsNullOrWhiteSpace(dataCaption))
                {
                    float captionY = plotRectangle.Top + 8;
                    graphics.FillEllipse(markerBrush, plotRectangle.Left + 10, captionY + 5, 4, 4);
                    graphics.DrawString(dataCaption, Font, textBrush, plotRectangle.Left + 20, captionY);
                }
            }
        }

        private void DrawGridAndAxes(Graphics graphics, RectangleF plotRectangle)
        {
            using (Pen gridPen = new Pen(Color.FromArgb(220, 220, 220), 1.0f))
            using (Pen axisPen = new Pen(Color.DimGray, 1.0f))
            using (SolidBrush labelBrush = new SolidBrush(Color.Black))
            {
                // The 0.0001 tolerance lets the last tick still be drawn when repeated additions
                // of 0.20 land slightly above the maximum. Example: a maximum of 2.4 gives 13
                // ticks from 0.0 to 2.4.
                for (double value = 0.0d; value <= lateralAxisMaximum + 0.0001d; value += 0.20d)
                {
                    float x = LateralToX(value, plotRectangle);
                    graphics.DrawLine(gridPen, x, plotRectangle.Top, x, plotRectangle.Bottom);
                    // Labels use the current culture, so the decimal separator follows the user's
                    // settings.
                    DrawCenteredString(graphics, value.ToString("0.0", CultureInfo.CurrentCulture), Font, labelBrush, x, plotRectangle.Bottom + 4);
                }

                for (double value = 0.0d; value <= longitudinalAxisMaximum + 0.0001d; value += 0.10d)
                {
                    float y = LongitudinalToY(value, plotRectangle);
                    graphics.DrawLine(gridPen, plotRectangle.Left, y, plotRectangle.Right, y);
                    string label = value.ToString("0.0", CultureInfo.CurrentCulture);
                    SizeF labelSize = graphics.MeasureString(label, Font);
                    graphics.DrawString(label, Font, labelBrush, plotRectangle.Left - labelSize.Width - 7, y - (labelSize.Height / 2.0f));
                }

                graphics.DrawRectangle(axisPen, plotRectangle.X, plotRectangle.Y, plotRectangle.Width, plotRectangle.Height);
                DrawCenteredString(graphics, "StdDev lateral [m/s²]", Font, labelBrush, plotRectangle.Left + (plotRectangle.Width / 2.0f), plotRectangle.Bottom + 27);
                // The transform is saved and restored so that only this label is rotated. The
                // origin moves to x = 17 at mid-height, and the -90° turn makes the text read
                // bottom to top.
                GraphicsState state = graphics.Save();
                graphics.TranslateTransform(17, plotRectangle.Top + (plotRectangle.Height / 2.0f));
                graphics.RotateTransform(-90);
                DrawCenteredString(graphics, "StdDev longitudinal [m/s²]", Font, labelBrush, 0, 0);
                graphics.Restore(state);
            }
        }

        private void DrawClassificationAreas(Graphics graphics, RectangleF plotRectangle)
        {
            using (Pen urbanPen = new Pen(Color.FromArgb(220, 199, 124, 30), 1.4f))
            using (Pen highwayPen = new Pen(Color.FromArgb(220, 70, 160, 75), 1.4f))
            using (SolidBrush fallbackTextBrush = new SolidBrush(Color.FromArgb(220, 199, 124, 30)))
            using (SolidBrush highwayTextBrush = new SolidBrush(Color.FromArgb(220, 70, 160, 75)))
            {
                RectangleF urbanRectangle = GetDataRectangle(UrbanMinimumLateral, UrbanMaximumLateral, UrbanMinimumLongitudinal, UrbanMaximumLongitudinal, plotRectangle);
                RectangleF highwayRectangle = GetDataRectangle(HighwayMinimumLateral, HighwayMaximumLateral, HighwayMinimumLongitudinal, HighwayMaximumLongitudinal, plotRectangle);

                graphics.DrawRectangle(urbanPen, urbanRectangle.X, urbanRectangle.Y, urbanRectangle.Width, urbanRectangle.Height);
                graphics.DrawRectangle(highwayPen, highwayRectangle.X, highwayRectangle.Y, highwayRectangle.Width, highwayRectangle.Height);
                // The urban label sits at the top-left inside its box and the highway label at the
                // bottom-right, which keeps them apart where the boxes overlap.
                graphics.DrawString(string.Format(CultureInfo.CurrentCulture, "Urban-like\n{0:F1}%", GetShare(AccelerationSectionKind.Urban)), Font, fallbackTextBrush, urbanRectangle.Left + 7, urbanRectangle.Top + 8);
                string highwayLabel = string.Format(CultureInfo.CurrentCulture, "Highway-like\n{0:F1}%", GetShare(AccelerationSectionKind.Highway));
                SizeF highwayLabelSize = graphics.MeasureString(highwayLabel, Font);
                graphics.DrawString(highwayLabel, Font, highwayTextBrush, highwayRectangle.Right - highwayLabelSize.Width - 7, highwayRectangle.Bottom - highwayLabelSize.Height - 7);
            }
        }

        private void DrawSections(Graphics graphics, RectangleF plotRectangle)
        {
            using (SolidBrush markerBrush = new SolidBrush(Color.FromArgb(190, 20, 135, 205)))
            {
                foreach (AccelerationSectionStatistics section in sections)
                {
                    float x = LateralToX(section.LateralStandardDeviation, plotRectangle);
                    float y = LongitudinalToY(section.LongitudinalStandardDeviation, plotRectangle);
                    // A marker is drawn only when the mapped point lies inside the plot or on its edges.
                    if (x >= plotRectangle.Left && x <= plotRectangle.Right && y >= plotRectangle.Top && y <= plotRectangle.Bottom)
                    {
                        // A 3.4 px dot is centred on the data point.
                        graphics.FillEllipse(markerBrush, x - 1.7f, y - 1.7f, 3.4f, 3.4f);
                    }
                }
            }

            // The empty-state message is centred on top of the already-drawn grid and zones.
            if (sections.Count == 0)
            {
                using (SolidBrush emptyTextBrush = new SolidBrush(Color.DimGray))
                {
                    SizeF emptySize = graphics.MeasureString("No complete 20 km acceleration sections", Font);
                    graphics.DrawString("No complete 20 km acceleration sections", Font, emptyTextBrush, plotRectangle.Left + ((plotRectangle.Width - emptySize.Width) / 2.0f), plotRectangle.Top + ((plotRectangle.Height - emptySize.Height) / 2.0f));
                }
            }
        }

        private void DrawSummary(Graphics graphics, RectangleF plotRectangle)
        {
            // Each share is rounded to one decimal on its own, so the shown values can differ from
            // 100 in total by rounding.
            string summary = string.Format(CultureInfo.CurrentCulture, "Urban-like {0:F1}%  /  Highway-like {1:F1}%  /  Other {2:F1}%", GetShare(AccelerationSectionKind.Urban), GetShare(AccelerationSectionKind.Highway), GetShare(AccelerationSectionKind.Other));
            using (SolidBrush textBrush = new SolidBrush(Color.DimGray))
            {
                SizeF summarySize = graphics.MeasureString(summary, Font);
                // The summary is right-aligned inside the plot, just above its bottom edge.
                graphics.DrawString(summary, Font, textBrush, plotRectangle.Right - summarySize.Width, plotRectangle.Bottom - summarySize.Height - 6);
            }
        }

        private double GetShare(AccelerationSectionKind kind)
        {
            // This returns the percentage of stored sections with the given Kind, for example 3 of
            // 8 urban gives 37.5. An empty list returns 0 instead of dividing by zero.
            return sections.Count == 0 ? 0d : 100.0d * sections.Count(section => section.Kind == kind) / sections.Count;
        }

        private RectangleF GetDataRectangle(double minimumLateral, double maximumLateral, double minimumLongitudinal, double maximumLongitudinal, RectangleF plotRectangle)
        {
            float left = LateralToX(minimumLateral, plotRectangle);
            float right = LateralToX(maximumLateral, plotRectangle);
            // The maximum longitudinal value maps to the top edge because Y grows downward on
            // screen.
            float top = LongitudinalToY(maximumLongitudinal, plotRectangle);
            float bottom = LongitudinalToY(minimumLongitudinal, plotRectangle);
            return RectangleF.FromLTRB(left, top, right, bottom);
        }

        private float LateralToX(double value, RectangleF plotRectangle)
        {
            // The mapping is linear from 0 at the left edge. Example: 1.2 with a maximum of 2.4
            // and a 600 px width lands 300 px right of Left.
            return plotRectangle.Left + (float)((value / lateralAxisMaximum) * plotRectangle.Width);
        }

        private float LongitudinalToY(double value, RectangleF plotRectangle)
        {
            // The axis is inverted so that larger values appear higher, and 0 maps to Bottom.
            return plotRectangle.Bottom - (float)((value / longitudinalAxisMaximum) * plotRectangle.Height);
        }

        private static double GetAxisMaximum(double value, double minimum, double step)
        {
            // Ten percent of a step is added as headroom before rounding up to a whole step.
            // Example: a value of exactly 2.0 with step 0.2 gives ceil(10.1) = 11, so the maximum
            // is 2.2 rather than 2.0.
            return Math.Max(minimum, Math.Ceiling((value + (step * 0.10d)) / step) * step);
        }

        private static bool IsFinite(AccelerationSectionStatistics section)
        {
            // Both deviations must be non-negative, non-NaN and finite. One bad axis value rejects
            // the whole section.
            return section != null
                && section.LongitudinalStandardDeviation >= 0.0d
                && !double.IsNaN(section.LongitudinalStandardDeviation)
                && !double.IsInfinity(section.LongitudinalStandardDeviation)
                && section.LateralStandardDeviation >= 0.0d
                && !double.IsNaN(section.LateralStandardDeviation)
                && !double.IsInfinity(section.LateralStandardDeviation);
        }

        private static void DrawCenteredString(Graphics graphics, string text, Font font, Brush brush, float centerX, float y)
        {
            SizeF size = graphics.MeasureString(text, font);
            // The text is centred horizontally on centerX, and y is its top edge.
            graphics.DrawString(text, font, brush, centerX - (size.Width / 2.0f), y);
        }
    }
}
