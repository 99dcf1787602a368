/*
 * Lays out, styles and annotates the result charts, builds a PDF report from the controls the user
 * has checked, and loads tab content only when its tab is first needed. The size-change handlers
 * all funnel into ResizeChartsGrid, which tiles four charts in a two-by-two grid. SavePDF_Click
 * renders each selected control to a temporary PNG and places the images in a MigraDoc document.
 * It can append a landscape evaluation section through AddEvaluationTableToPdf, renders the PDF,
 * and deletes the temporary files in a finally block. MainTabs_SelectedIndexChanged calls the
 * Ensure methods, which use boolean fields to skip work that has already completed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Xml.Serialization;
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using GMap.NET.WindowsForms.ToolTips;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using WindowsOrientation = System.Windows.Forms.Orientation;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;
using TabControl = System.Windows.Forms.TabControl;
using TabPage = System.Windows.Forms.TabPage;
using TabPageCollection = System.Windows.Forms.TabControl.TabPageCollection;
using Button = System.Windows.Forms.Button;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using BindingSource = System.Windows.Forms.BindingSource;
using CheckBox = System.Windows.Forms.CheckBox;
using ListBox = System.Windows.Forms.ListBox;
using TextBox = System.Windows.Forms.TextBox;
using AllignmentMariaDB_container;
using DsRecorderConfigControl;
using System.Windows.Forms.DataVisualization.Charting;


namespace PelvaNix
{
    [System.ComponentModel.DesignerCategory("Form")]
    public partial class Form1 : System.Windows.Forms.Form
    {
        // Chart event handlers
        private void ChartIMUlong_Paint(object sender, PaintEventArgs e)
        {
            // Paint can still fire while the form is being torn down, so a missing or disposed
            // chart draws nothing.
            if (ChartIMUlong == null || ChartIMUlong.IsDisposed)
                return;

            // Only the first chart area is used to convert values into pixel positions.
            var area = ChartIMUlong.ChartAreas.FirstOrDefault();
            if (area == null)
                return;

            // Labels are taken only from the series named "IMUlong"; a missing or empty series
            // leaves the chart without labels.
            var series = ChartIMUlong.Series.FirstOrDefault(s => s.Name == "IMUlong");
            if (series == null || series.Points.Count == 0)
                return;

            // One brush serves every label and is disposed once the loop ends.
            using (var blackBrush = new SolidBrush(Color.Black))
            {
                var g = e.Graphics;
                // Pixel row of Y = 0, the baseline of the bars; every label starts 2 pixels above
                // it.
                float axisY = (float)area.AxisY.ValueToPixelPosition(0.0);
                foreach (DataPoint point in series.Points)
                {
                    // A point's label text is its Tag, which must be a string; points with no tag,
                    // a non-string tag or blank text are skipped.
                    if (!(point.Tag is string labelText) || string.IsNullOrWhiteSpace(labelText))
                        continue;

                    // Only bars with a positive height get a label, so zero counts, negative
                    // values and points without Y values stay unlabeled.
                    if (point.YValues == null || point.YValues.Length == 0 || point.YValues[0] <= 0.0)
                        continue;

                    float x = (float)area.AxisX.ValueToPixelPosition(point.XValue);
                    // The measured height is used below to centre the rotated text on the bar's x
                    // position.
                    SizeF size = g.MeasureString(labelText, imuLongHistogramLabelFont);

                    // The origin moves to the bar's x just above the baseline, and the -90°
                    // rotation makes the text run upward along the bar. The -size.Height/2 offset
                    // centres the text on the bar. ResetTransform must follow each label, or
                    // translations and rotations would pile up across points.
                    g.TranslateTransform(x, axisY - 2f);
                    g.RotateTransform(-90);
                    g.DrawString(labelText, imuLongHistogramLabelFont, blackBrush, 0f, -size.Height / 2f);
                    g.ResetTransform();
                }
            }
        }

        private void TabPage3_SizeChanged(object sender, EventArgs e)
        {
            // The chart grid tracks the tab page's own size, so it also relayouts when the page
            // changes size without the form changing.
            ResizeChartsGrid();
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            ResizeChartsGrid();
        }

        /// <summary>
        /// Both single-chart entry points relayout all four charts, because the grid cells depend
        /// on one another.
        /// </summary>
        private void ResizeChartVhisto()
        {
            ResizeChartsGrid();
        }

        private void ResizeChartVlist()
        {
            ResizeChartsGrid();
        }

        /// <summary>
        /// Splits the tab page's client area, minus its padding, into four equal cells. For
        /// example, a 1000×800 client with 10 px padding on every side leaves 980×780. Each cell is
        /// then 490×390, the right column starts at x = 500 and the bottom row at y = 400. Integer
        /// division drops an odd pixel, so a 981 px width still gives 490 px cells.
        /// </summary>
        private void ResizeChartsGrid()
        {
            if (tabPage3 == null)
                return;

            var padding = tabPage3.Padding;
            var clientSize = tabPage3.ClientSize;
            // Clamped at zero so that padding larger than the client area never produces a
            // negative size.
            int availableWidth = Math.Max(0, clientSize.Width - padding.Horizontal);
            int availableHeight = Math.Max(0, clientSize.Height - padding.Vertical);

            int targetWidth = Math.Max(0, availableWidth / 2);
            int targetHeight = Math.Max(0, availableHeight / 2);

            int leftX = padding.Left;
            int topY = padding.Top;
            int rightX = padding.Left + targetWidth;
            int bottomY = padding.Top + targetHeight;

            // A null or disposed chart is skipped, and the other charts are still placed in their
            // cells.
            Action<Chart, int, int> layout = (chart, x, y) =>
            {
                if (chart == null || chart.IsDisposed)
                    return;

                // Location and Size are changed together while layout is suspended, so the chart
                // relayouts once instead of after each property.
                chart.SuspendLayout();
                chart.Location = new System.Drawing.Point(x, y);
                chart.Size = new System.Drawing.Size(targetWidth, targetHeight);
                chart.ResumeLayout();
            };

            // Grid order: velocity list at top left, speed histogram at top right, longitudinal
            // IMU at bottom left, lateral IMU at bottom right.
            layout(ChartVlist, leftX, topY);
            layout(ChartVhisto, rightX, topY);
            layout(ChartIMUlong, leftX, bottomY);
            layout(ChartIMUlat, rightX, bottomY);
        }

        /// <summary>
        /// Sets both axis label fonts and both axis title fonts to twice the chart's font size. A
        /// chart font of 8.25 pt, for example, gives 16.5 pt.
        /// </summary>
        private void ApplyAxisLabelFont(Chart chart, ChartArea chartArea)
        {
            if (chart == null || chartArea == null)
                return;

            // Falls back to the system default font when the chart has no font of its own.
            var baseFont = chart.Font ?? SystemFonts.DefaultFont;
            float targetSize = baseFont.Size * 2f;

            // Only the font sizes are compared, so a font of another family or style but the same
            // size counts as already applied. The early return keeps repeated calls from creating
            // a new Font each time.
            if (chartArea.AxisX.LabelStyle.Font?.Size == targetSize &&
                chartArea.AxisY.LabelStyle.Font?.Size == targetSize &&
                chartArea.AxisX.TitleFont?.Size == targetSize &&
                chartArea.AxisY.TitleFont?.Size == targetSize)
            {
                return;
            }

            // One Font instance is shared by all four axis properties.
            var font = new System.Drawing.Font(baseFont.FontFamily, targetSize, baseFont.Style);

            chartArea.AxisX.LabelStyle.Font = font;
            chartArea.AxisY.LabelStyle.Font = font;
            chartArea.AxisX.TitleFont = font;
            chartArea.AxisY.TitleFont = font;
        }

        /// <summary>
        /// Walks the whole control tree below parent depth first, styling every axis of every chart
        /// area on every Chart found at any depth.
        /// </summary>
        private void ApplyAxisLineStylesToAllCharts(Control parent)
        {
            if (parent == null)
                return;

            foreach (Control child in parent.Controls)
            {
                if (child is Chart chart)
                {
                    foreach (ChartArea chartArea in chart.ChartAreas)
                    {
                        // Each area's X and Y axes get the same styling through the overloads
                        // below.
                        ApplyAxisLineStyles(chartArea);
                    }
                }

                if (child.HasChildren)
                {
                    ApplyAxisLineStylesToAllCharts(child);
                }
            }
        }

        /// <summary>
        /// A null chart area is ignored, so callers can pass areas without checking them first.
        /// </summary>
        private void ApplyAxisLineStyles(ChartArea chartArea)
        {
            if (chartArea == null)
                return;

            ApplyAxisLineStyles(chartArea.AxisX);
            ApplyAxisLineStyles(chartArea.AxisY);
        }

        /// <summary>
        /// Gives the axis line, major and minor grid lines and major and minor tick marks one solid
        /// style: the same dark grey, 2 px wide.
        /// </summary>
        private void ApplyAxisLineStyles(Axis axis)
        {
            if (axis == null)
                return;

            var axisColor = System.Drawing.Color.FromArgb(64, 64, 64);
            const int lineWidth = 2;

            // Hauptachse
            axis.LineWidth = lineWidth;
            axis.LineDashStyle = ChartDashStyle.Solid;
            axis.LineColor = axisColor;

            // Major Grid
            axis.MajorGrid.LineWidth = lineWidth;
            axis.MajorGrid.LineDashStyle = ChartDashStyle.Solid;
            axis.MajorGrid.LineColor = axisColor;

            // Minor Grid
            axis.MinorGrid.LineWidth = lineWidth;
            axis.MinorGrid.LineDashStyle = ChartDashStyle.Solid;
            axis.MinorGrid.LineColor = axisColor;

            // Major Tick Marks
            axis.MajorTickMark.LineWidth = lineWidth;
            axis.MajorTickMark.LineDashStyle = ChartDashStyle.Solid;
            axis.MajorTickMark.LineColor = axisColor;

            // Minor Tick Marks
            axis.MinorTickMark.LineWidth = lineWidth;
            axis.MinorTickMark.LineDashStyle = ChartDashStyle.Solid;
            axis.MinorTickMark.LineColor = axisColor;
        }

        private void SavePDF_Click(object? sender, EventArgs e)
        {
            // The dialog is disposed when the handler ends, after the PDF has been written to the
            // chosen path.
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "PDF file (*.pdf)|*.pdf";
                // The default file name carries a timestamp to the minute, so two saves in the
                // same minute propose the same name.
                dlg.FileName = $"Report_{DateTime.Now:yyyyMMdd_HHmm}.pdf";

                // Cancelling returns before any temporary file exists.
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;

                // Declared outside the try so the finally block can delete every image written,
                // including after an error.
                var tempFiles = new List<string>();

                try
                {
                    // The evaluation section needs its checkbox ticked and the table control
                    // present. Its data is checked later, in AddEvaluationTableToPdf.
                    bool includeEvaluation = SaveEvaluation != null && SaveEvaluation.Checked && evaluationTableControl != null;

                    // Alle Charts/Controls sammeln, die im PDF sein sollen
                    var entriesToExport = new List<(Control Control, System.Func<string> Exporter, string Label)>();

                    // Each entry pairs a control with a deferred exporter that writes a temp PNG
                    // and returns its path, plus a label for error messages. List order sets image
                    // order in the PDF: velocity, speed, IMU long, IMU lat, G-vector, map,
                    // heatmap.
                    if (SaveVelocity != null && SaveVelocity.Checked && ChartVlist != null)
                        entriesToExport.Add((ChartVlist, () =>
                        {
                            // A new GUID in each name keeps exports from clashing in the shared
                            // temp folder.
                            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_ChartVlist.png");
                            // The stream is closed when the lambda returns, so the PNG is complete
                            // before MigraDoc reads it.
                            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                            // This chart is rendered by the chart's own SaveImage; the other
                            // controls are captured with DrawToBitmap.
                            ChartVlist.SaveImage(fs, ChartImageFormat.Png);
                            return path;
                        }, "Velocity"));

                    if (SaveSpeed != null && SaveSpeed.Checked && ChartVhisto != null)
                        entriesToExport.Add((ChartVhisto, () =>
                        {
                            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_ChartVhisto.png");
                            // Bitmap rejects a zero width or height, so a collapsed or zero-sized
                            // control is captured at 1 px instead of throwing.
                            using var bmp = new Bitmap(Math.Max(1, ChartVhisto.Width), Math.Max(1, ChartVhisto.Height));
                            ChartVhisto.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(path, ImageFormat.Png);
                            return path;
                        }, "Speed Histogram"));

                    if (SaveIMUlong != null && SaveIMUlong.Checked && ChartIMUlong != null)
                        entriesToExport.Add((ChartIMUlong, () =>
                        {
                            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_ChartIMUlong.png");
                            using var bmp = new Bitmap(Math.Max(1, ChartIMUlong.Width), Math.Max(1, ChartIMUlong.Height));
                            ChartIMUlong.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(path, ImageFormat.Png);
                            return path;
                        }, "IMU Long Histogram"));

                    if (SaveIMUlat != null && SaveIMUlat.Checked && ChartIMUlat != null)
                        entriesToExport.Add((ChartIMUlat, () =>
                        {
                            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_ChartIMUlat.png");
                            using var bmp = new Bitmap(Math.Max(1, ChartIMUlat.Width), Math.Max(1, ChartIMUlat.Height));
                            ChartIMUlat.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(path, ImageFormat.Png);
                            return path;
                        }, "IMU Lat Histogram"));

                    if (SaveGVector != null && SaveGVector.Checked && ChartDSN != null)
                        entriesToExport.Add((ChartDSN, () =>
                        {
                            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_GVector.png");
                            using var bmp = new Bitmap(Math.Max(1, ChartDSN.Width), Math.Max(1, ChartDSN.Height));
                            ChartDSN.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(path, ImageFormat.Png);
                            return path;
                        }, "G-Vector"));

                    // GMap control zu Bild konvertieren (falls verfügbar)
                    if (SaveMaps != null && SaveMaps.Checked && gmap != null)
                        entriesToExport.Add((gmap, () =>
                        {
                            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_GMap.png");
                            // The map uses 800×600 when its own size is not positive.
                            using var bmp = new Bitmap(gmap.Width > 0 ? gmap.Width : 800, gmap.Height > 0 ? gmap.Height : 600);
                            gmap.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(path, ImageFormat.Png);
                            return path;
                        }, "Map"));

                    if (SaveHeatmap != null && SaveHeatmap.Checked && accelerationHeatmapControl != null)
                        entriesToExport.Add((accelerationHeatmapControl, () =>
                        {
                            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_AccelerationHeatmap.png");
                            // The heatmap is rendered at least 1200×700 through its own export
                            // method. A 900×500 control exports at 1200×700, and a 1400×500
                            // control at 1400×700.
                            int exportWidth = Math.Max(1200, accelerationHeatmapControl.Width);
                            int exportHeight = Math.Max(700, accelerationHeatmapControl.Height);
                            using var bmp = accelerationHeatmapControl.CreateExportBitmap(exportWidth, exportHeight);
                            bmp.Save(path, ImageFormat.Png);
                            return path;
                        }, "Acceleration Heatmap"));

                    // Nothing is checked, so the user is warned and no file is written.
                    if (!entriesToExport.Any() && !includeEvaluation)
                    {
                        MessageBox.Show("No report content selected to save. Please check at least one checkbox.", "Nothing to export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Each exporter has its own try, so one failed capture is reported by label
                    // and the report goes on with the rest.
                    foreach (var item in entriesToExport)
                    {
                        try
                        {
                            string path = item.Exporter();
                            // Only paths that were returned are kept, and those are the files the
                            // finally block deletes.
                            if (!string.IsNullOrEmpty(path))
                                tempFiles.Add(path);
                        }
                        catch (Exception exEntry)
                        {
                            MessageBox.Show($"Failed to export {item.Label}: {exEntry.Message}", "Export error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }

                    // Every image export failed and no evaluation was requested, so there is
                    // nothing to render.
                    if (!tempFiles.Any() && !includeEvaluation)
                    {
                        MessageBox.Show("No images could be exported.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // MigraDoc-Dokument erstellen für besseres Seiten-Layout
                    var doc = new MigraDoc.DocumentObjectModel.Document();
                    // A blank or missing headline falls back to a fixed default title.
                    string pdfHeadlineText = PDFHeadline != null && !string.IsNullOrWhiteSpace(PDFHeadline.Text)
                        ? PDFHeadline.Text.Trim()
                        : "GARLERA R117 - Report";
                    // The headline also becomes the PDF's Title metadata.
                    doc.Info.Title = pdfHeadlineText;
                    doc.Info.Subject = "Automatically generated report with charts";

                    var section = doc.AddSection();

                    // Seiteneinstellungen (A4 Portrait)
                    section.PageSetup.PageFormat = MigraDoc.DocumentObjectModel.PageFormat.A4;
                    // Top and left margins are 2 cm and the right margin 1 cm, which leaves 18 cm
                    // of the 21 cm A4 width for content. The bottom margin is not set here.
                    section.PageSetup.Orientation = MigraDoc.DocumentObjectModel.Orientation.Portrait;
                    section.PageSetup.TopMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(2);
                    section.PageSetup.LeftMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(2);
                    section.PageSetup.RightMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

                    // Kopfzeile mit Datum
                    var headerPara = section.AddParagraph();
                    // The title paragraph is 16 pt bold, followed by a 9 pt creation stamp in
                    // day.month.year format.
                    headerPara.Format.Font.Size = 16;
                    headerPara.Format.Font.Bold = true;
                    headerPara.AddText(pdfHeadlineText);
                    headerPara.Format.SpaceAfter = "0.5cm";

                    var dateHeaderPara = section.AddParagraph();
                    dateHeaderPara.Format.Font.Size = 9;
                    dateHeaderPara.AddFormattedText($"Created: {DateTime.Now:dd.MM.yyyy HH:mm}");
                    dateHeaderPara.Format.SpaceAfter = "0.5cm";

                    // Notizbereich
                    var notesHeader = section.AddParagraph();
                    notesHeader.Format.Font.Size = 11;
                    notesHeader.Format.Font.Bold = true;
                    notesHeader.AddText("Summary / Notes:");
                    notesHeader.Format.SpaceAfter = "0.2cm";

                    // Notes are trimmed, and a missing notes control is treated like empty text.
                    string notesText = PDFnotes != null ? PDFnotes.Text.Trim() : string.Empty;

                    // Empty notes still produce a paragraph, so the notes heading is never left
                    // without text under it.
                    if (string.IsNullOrEmpty(notesText))
                    {
                        // Kein Notiztext: Platzhalter belassen
                        var emptyNote = section.AddParagraph();
                        emptyNote.Format.Font.Size = 10;
                        emptyNote.AddText("(no notes)");
                        emptyNote.Format.SpaceAfter = "0.5cm";
                    }
                    else
                    {
                        var notesPara = section.AddParagraph();
                        notesPara.Format.Font.Size = 10;
                        notesPara.AddText(notesText);
                        notesPara.Format.SpaceAfter = "0.5cm";
                    }

                    // Bilder hinzufügen
                    foreach (var imgPath in tempFiles)
                    {
                        // Each image sits in its own centred paragraph, with space above and
                        // below.
                        var imgPara = section.AddParagraph();
                        imgPara.Format.SpaceBefore = "0.5cm";
                        imgPara.Format.SpaceAfter = "0.2cm";
                        imgPara.Format.Alignment = ParagraphAlignment.Center;

                        var image = imgPara.AddImage(imgPath);
                        // With the aspect ratio locked, setting only the width to 17.9 cm scales
                        // the height to match. That width stays inside the 18 cm left between the
                        // margins.
                        image.LockAspectRatio = true;

                        // Bild skalieren: A4 Portrait = 21cm breit, abzüglich Seitenränder
                        image.Width = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(17.9);

                        // Zeilenumbruch nach Bild
                        section.AddParagraph().Format.SpaceAfter = "0.2cm";
                    }

                    // The evaluation is added as a separate section after all images, so it starts
                    // on a new page.
                    if (includeEvaluation)
                    {
                        AddEvaluationTableToPdf(doc);
                    }

                    // Footer
                    foreach (Section s in doc.Sections)
                    {
                        // The footer loop runs after the evaluation section is added, so that
                        // landscape section also gets the footer. Moving this loop earlier would
                        // leave its pages without one.
                        var footer = s.Footers.Primary.AddParagraph();
                        footer.Format.Alignment = ParagraphAlignment.Center;
                        footer.Format.Font.Size = 8;

                        footer.AddText("Created by 'R117/R186 Companion Tool' / Ver. 2.18.00 / (c) 2026 Example Instruments Inc. / Page ");
                        // Adds a field that shows each page's own number.
                        footer.AddPageField();
                    }

                    // RenderDocument lays out every page and must run before PdfDocument holds
                    // anything to save.
                    var renderer = new MigraDoc.Rendering.PdfDocumentRenderer
                    {
                        Document = doc
                    };
                    renderer.RenderDocument();
                    renderer.PdfDocument.Save(dlg.FileName);
                    MessageBox.Show($"PDF saved: {dlg.FileName}", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // A failure in building, rendering or saving only shows a message, and the
                    // finally block still removes the temp images.
                    MessageBox.Show($"Error creating PDF: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Temporäre Dateien löschen
                    foreach (var f in tempFiles)
                    {
                        // Delete errors are ignored so that one locked file neither stops the
                        // other deletions nor throws out of the click handler.
                        try
                        {
                            if (File.Exists(f)) File.Delete(f);
                        }
                        catch { /* Ignorieren */ }
                    }
                }
            }
        }

        /// <summary>
        /// Appends an A4 landscape section with 1 cm margins. It holds an "Evaluation" heading, a
        /// small property/value summary table and then the full evaluation table. No section is
        /// added if the control has no headers or no rows, so the PDF then has no evaluation pages.
        /// </summary>
        private void AddEvaluationTableToPdf(MigraDoc.DocumentObjectModel.Document document)
        {
            if (document == null || evaluationTableControl == null)
                return;

            var headers = evaluationTableControl.GetColumnHeaders();
            var rows = evaluationTableControl.GetRows();

            if (headers.Count == 0 || rows.Count == 0)
                return;

            var section = document.AddSection();
            section.PageSetup.PageFormat = MigraDoc.DocumentObjectModel.PageFormat.A4;
            section.PageSetup.Orientation = MigraDoc.DocumentObjectModel.Orientation.Landscape;
            section.PageSetup.TopMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.BottomMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.LeftMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.RightMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

            var headerPara = section.AddParagraph("Evaluation");
            headerPara.Format.Font.Size = 14;
            headerPara.Format.Font.Bold = true;
            headerPara.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.4);

            var summaryTable = section.AddTable();
            summaryTable.Borders.Width = MigraDoc.DocumentObjectModel.Unit.FromPoint(0.5);
            summaryTable.Borders.Color = MigraDoc.DocumentObjectModel.Colors.Gray;
            summaryTable.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left;
            // Two fixed 4 cm columns, one for the property name and one for its value.
            summaryTable.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
            summaryTable.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));

            var summaryHeaderRow = summaryTable.AddRow();
            summaryHeaderRow.Format.Font.Bold = true;
            summaryHeaderRow.Shading.Color = MigraDoc.DocumentObjectModel.Colors.LightGray;
            summaryHeaderRow.Cells[0].AddParagraph("Property");
            summaryHeaderRow.Cells[1].AddParagraph("Value");

            // Properties and values are paired by index, so the two arrays must keep the same
            // order and length.
            var summaryProperties = new[] { "Total Distance", "V-Mean", "GPS (Hz)" };
            var summaryValues = new[]
            {
                evaluationTableControl.TotalDistanceText,
                evaluationTableControl.MeanSpeedText,
                evaluationTableControl.GpsFrequencyText
            };

            for (int i = 0; i < summaryProperties.Length; i++)
            {
                var row = summaryTable.AddRow();
                row.Cells[0].Shading.Color = MigraDoc.DocumentObjectModel.Colors.LightGray;
                row.Cells[0].Format.Font.Bold = true;
                row.Cells[0].AddParagraph(summaryProperties[i]);
                row.Cells[1].AddParagraph(summaryValues[i]);

                // Index 2 is the GPS frequency row. Its value cell is tinted by compliance, one
                // colour for compliant and another for non-compliant, and stays plain when
                // compliance is unknown.
                if (i == 2 && evaluationTableControl.IsGpsFrequencyCompliant.HasValue)
                {
                    row.Cells[1].Shading.Color = evaluationTableControl.IsGpsFrequencyCompliant.Value
                        ? MigraDoc.DocumentObjectModel.Color.FromRgb(144, 238, 144)
                        : MigraDoc.DocumentObjectModel.Color.FromRgb(255, 228, 225);
                }
            }

            // An empty paragraph spaces the summary table from the main table.
            section.AddParagraph().Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.35);

            var table = section.AddTable();
            table.Borders.Width = MigraDoc.DocumentObjectModel.Unit.FromPoint(0.5);
            table.Borders.Color = MigraDoc.DocumentObjectModel.Colors.Gray;
            // The small 6.5 pt font lets many columns fit on one page width.
            table.Format.Font.Size = 6.5;
            table.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left;

            for (int i = 0; i < headers.Count; i++)
            {
                // The first column is 5 cm and each later one 2.02 cm. Landscape A4 minus 1 cm
                // margins on both sides leaves 27.7 cm, so up to 12 columns fit (5 + 11 × 2.02 =
                // 27.22 cm).
                double width = i == 0 ? 5 : 2.02;
                table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(width));
            }

            var headerRow = table.AddRow();
            // HeadingFormat repeats this header row at the top of every page the table runs onto.
            headerRow.HeadingFormat = true;
            headerRow.Format.Font.Bold = true;
            headerRow.Shading.Color = MigraDoc.DocumentObjectModel.Colors.LightGray;

            for (int i = 0; i < headers.Count; i++)
            {
                // Line breaks in header text become spaces, and a null header prints as an empty
                // cell.
                headerRow.Cells[i].AddParagraph((headers[i] ?? string.Empty).Replace("\n", " "));
            }

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var evalRow = rows[rowIndex];
                var pdfRow = table.AddRow();

                // Erste zwei Zeilen grau einfärben
                if (rowIndex < 2)
                {
                    // The first two data rows are always shaded grey, but only the first is bold.
                    // This applies even if those rows start with "Sum" or "Total".
                    pdfRow.Shading.Color = MigraDoc.DocumentObjectModel.Colors.LightGray;
                    pdfRow.Format.Font.Bold = rowIndex == 0; // Erste Zeile in fetter Schrift
                }
                // Summary/Total-Zeilen zartblau + fett
                else if (evalRow.Cells.Count > 0 &&
                         (evalRow.Cells[0].StartsWith("Sum", StringComparison.OrdinalIgnoreCase) ||
                          evalRow.Cells[0].StartsWith("Total", StringComparison.OrdinalIgnoreCase)))
                {
                    // From the third row on, rows whose first cell starts with "Sum" or "Total" in
                    // any letter case get light blue shading and bold text.
                    pdfRow.Shading.Color = MigraDoc.DocumentObjectModel.Color.FromRgb(224, 235, 247); // Zartblau
                    pdfRow.Format.Font.Bold = true;
                }

                for (int colIndex = 0; colIndex < headers.Count; colIndex++)
                {
                    // Rows shorter than the header list are padded with empty cells, and cells
                    // beyond the header count are dropped. A null cell prints as empty.
                    string cellValue = colIndex < evalRow.Cells.Count
                        ? evalRow.Cells[colIndex] ?? string.Empty
                        : string.Empty;

                    pdfRow.Cells[colIndex].AddParagraph(cellValue);

                    // Compliance is checked for every cell. A known result overrides the row
                    // shading for that one cell, and null leaves the cell as it is.
                    bool? hasCompliance = evaluationTableControl.GetTotalCellCompliance(rowIndex, colIndex);
                    if (hasCompliance.HasValue)
                    {
                        pdfRow.Cells[colIndex].Shading.Color = hasCompliance.Value
                            ? MigraDoc.DocumentObjectModel.Color.FromRgb(144, 238, 144)
                            : MigraDoc.DocumentObjectModel.Color.FromRgb(255, 228, 225);
                    }
                }
            }
        }

        private void MainTabs_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Every tab switch is logged with the selected tab's caption before any tab-specific
            // work.
            LogStartup($"MainTabs_SelectedIndexChanged | selected={MainTabs.SelectedTab?.Text}");

            // Leaving the export tab resets its start button and progress bar, so a finished or
            // failed run does not show when the user returns.
            if (MainTabs.SelectedTab != DataExport)
            {
                ResetStartExportButtonVisualState();
                ResetExportProgressBar();
            }

            if (MainTabs.SelectedTab == GarleraIntern)
            {
                UpdateGpsCalibrationChart();
            }

            if (MainTabs.SelectedTab == DataSet)
            {
                // The splitter distance is applied on every visit to the data set tab. The tree
                // itself loads only once.
                ApplyInitialDataSetSplitterDistance();
                // When the storage path is a root path, the tree is not loaded and the warning is
                // shown again on each visit.
                if (IsRootDataStoragePath(datastoragepath.Text))
                {
                    LogStartup("MainTabs_SelectedIndexChanged blocked | root data storage path");
                    ShowRootPathAutoLoadWarning();
                }
                else
                {
                    EnsureDataSetTreeLoaded();
                }
            }

            if (MainTabs.SelectedTab == checkpoints)
            {
                EnsureCheckpointDataLoaded();
            }

            if (MainTabs.SelectedTab == DataExport)
            {
                // The export file list is rebuilt from the checked data set files on every visit,
                // so it follows changes made on the data set tab.
                UpdateExportFileList(GetCheckedDataSetFilePaths());
                EnsureExportDirectoryDefault();
            }

            if (MainTabs.SelectedTab == Devices)
            {
                EnsureDeviceDataLoaded();
                // Device data and device services are set up only on the first visit to the
                // Devices tab.
                EnsureDeviceServicesInitialized();
            }

            if (MainTabs.SelectedTab == tabPage2)
            {
                // The map setup runs on every selection of this tab, with no flag to stop repeat
                // calls.
                EnsureMapReady();
            }
        }

        private void EnsureDataSetTreeLoaded()
        {
            LogStartup("EnsureDataSetTreeLoaded enter");
            if (dataSetTreeLoaded)
            {
                LogStartup("EnsureDataSetTreeLoaded skipped | already loaded");
                return;
            }

            LogStartup("EnsureDataSetTreeLoaded before RefreshDataSetTree");
            RefreshDataSetTree();
            // The flag is set only after RefreshDataSetTree returns, so an exception leaves it
            // false and the load is tried again on the next visit.
            dataSetTreeLoaded = true;
            LogStartup("EnsureDataSetTreeLoaded exit");
        }

        private void EnsureDeviceDataLoaded()
        {
            LogStartup("EnsureDeviceDataLoaded enter");
            if (deviceDataLoaded)
            {
                LogStartup("EnsureDeviceDataLoaded skipped | already loaded");
                return;
            }

            LogStartup("EnsureDeviceDataLoaded before LoadDeviceData");
            var devData = LoadDeviceData();
            LogStartup("EnsureDeviceDataLoaded after LoadDeviceData");
            // Only data with version "1.2" replaces the binding list; any other version keeps the
            // existing deviceListbinding.
            if (devData.Version == "1.2")
            {
                deviceListbinding = new BindingList<Device>(devData.Devices);
            }

            // The grid is bound to the binding list, so changes made through it show in the grid.
            dataGridViewDevices.DataSource = deviceListbinding;
            deviceDataLoaded = true;
            LogStartup("EnsureDeviceDataLoaded exit");
        }

        private void EnsureDeviceServicesInitialized()
        {
            LogStartup("EnsureDeviceServicesInitialized enter");
            if (deviceServicesInitialized)
            {
                LogStartup("EnsureDeviceServicesInitialized skipped | already initialized");
                return;
            }

            // The message handler is attached before Start, so no message can arrive without a
            // subscriber.
            udpService = new UdpListenerService(22123);
            udpService.OnMessageReceived += UdpService_OnMessageReceived;
            udpService.Start();

            refreshTimer = new Timer();
            // A Windows Forms timer raises Tick on the UI thread, so RefreshTimer_Tick can touch
            // controls directly.
            refreshTimer.Interval = 30000; // 30 Sekunden
            refreshTimer.Tick += RefreshTimer_Tick;
            refreshTimer.Start();

            StartFtpSyncTimer();

            // The flag is set last, so an exception while starting leaves it false. The next visit
            // then creates a new listener and new timers.
            deviceServicesInitialized = true;
            LogStartup("EnsureDeviceServicesInitialized exit");
        }

        private void EnsureMapReady()
        {
            LogStartup("EnsureMapReady enter");
            // Initialization runs first, so the map exists before the route is added to it.
            InitializeMap();
            AddRoute();
            LogStartup("EnsureMapReady exit");
        }
    }
}
