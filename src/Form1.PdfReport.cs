/*
 * Builds the PDF test-drive report from the form's current state. The save handler asks for a
 * target path and calls the report writer. The writer reads the option checkboxes, captures each
 * selected map or chart as a uniquely named PNG in the temp folder, and lays out a MigraDoc
 * document with a title, timestamp, notes and images. The data-set table and the evaluation table
 * are each appended as their own landscape section, and after that every section gets a footer
 * with the page number. The document is then rendered with PDFsharp and saved, and the captured
 * PNGs are removed afterwards whatever the outcome.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using GMap.NET.WindowsForms.ToolTips;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds the rows of the data-set table from the first path source that is not empty: the
        /// explicit report selection, then the distinct names of loaded GPS positions, then the
        /// file box text. Each path is resolved and converted to an entry, and paths that resolve
        /// to blank or yield a null entry are dropped. The result can be empty but is never null.
        /// </summary>
        private List<DataSetGridEntry> GetReportDataSetEntries()
        {
            // Blank or whitespace entries in the explicit selection are ignored, so a list holding
            // only blanks counts as no selection and falls through to the next source.
            List<string> selectedPaths = reportDataSetFilePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToList();

            if (selectedPaths.Count == 0)
            {
                // A null position list is treated as empty, and position names are compared
                // ignoring case, so "A.log" and "a.LOG" count once.
                selectedPaths = (GPSposList ?? new List<GPSpos>())
                    .Select(position => position.name)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // As a last resort the file box text is used, unless it is blank or the literal "-/-",
            // which this code also uses as its no-value text.
            if (selectedPaths.Count == 0
                && FileToOpen != null
                && !string.IsNullOrWhiteSpace(FileToOpen.Text)
                && !string.Equals(FileToOpen.Text, "-/-", StringComparison.Ordinal))
            {
                selectedPaths.Add(FileToOpen.Text);
            }

            // De-duplication runs again after resolving, ignoring case, because different inputs
            // can resolve to the same path and would otherwise give duplicate rows.
            return selectedPaths
                .Select(ResolveDataOverviewPath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(CreateGridEntryFromFilePath)
                .Where(entry => entry != null)
                .ToList();
        }

        /// <summary>
        /// Copies the map control's on-screen pixels into a PNG in the temp folder and returns the
        /// path, and the caller owns and must delete the file. It throws when the control is
        /// missing, disposed or has no overlay with a route, and the report writer turns that into
        /// a warning and leaves the map out.
        /// </summary>
        private string ExportGpsRouteMap()
        {
            if (gmap == null || gmap.IsDisposed || !gmap.Overlays.Any(overlay => overlay.Routes.Count > 0))
            {
                throw new InvalidOperationException("No GPS route is loaded. Please analyze the log files before exporting the map.");
            }

            // A new GUID per file keeps repeated exports from overwriting each other in the shared
            // temp folder.
            string exportPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_GpsRoute.png");
            // Bitmap rejects a zero width or height, so a collapsed control is clamped to 1 pixel
            // instead of failing here.
            using (Bitmap bitmap = new Bitmap(Math.Max(1, gmap.Width), Math.Max(1, gmap.Height)))
            {
                gmap.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(exportPath, System.Drawing.Imaging.ImageFormat.Png);
            }

            return exportPath;
        }

        /// <summary>
        /// Asks for a file name and saves the PDF report.
        /// </summary>
        private void SavePDF_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "PDF file (*.pdf)|*.pdf";
                // The default name carries the current date and time formatted as yyyyMMdd_HHmm,
                // so two saves within the same minute propose the same name.
                saveFileDialog.FileName = string.Format("Report_{0:yyyyMMdd_HHmm}.pdf", DateTime.Now);

                // Cancelling the dialog returns without writing anything or showing a message.
                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // A false result means the writer stopped on its own and has already shown
                    // why, so success is reported only for true. Any exception from layout,
                    // rendering or saving lands in the error box below.
                    if (WritePdfReport(saveFileDialog.FileName))
                    {
                        MessageBox.Show("PDF saved: " + saveFileDialog.FileName,
                            "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error creating PDF: " + ex.Message,
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
       /// Saving PDF file.
       /// </summary>
        private bool WritePdfReport(string fileName)
        {
            // Holds every PNG written for this report. The finally block deletes exactly these
            // files, so each one must be listed as soon as it exists.
            List<string> tempFiles = new List<string>();
            try
            {
                // The evaluation table is wanted only when its box is ticked and the control
                // exists. Whether it actually has rows is checked later by the table builder.
                bool includeEval =SaveEvaluation != null && SaveEvaluation.Checked
                    && evaluationTableControl != null;
                // Entries are gathered even when the box is unticked, and an empty list also
                // switches the table off.
                List<DataSetGridEntry> datasetEntries = GetReportDataSetEntries();
                bool includeDatasetInfo = SaveDatasetInfo != null
                    && SaveDatasetInfo.Checked
                    && datasetEntries.Count > 0;

                // Each selected image is queued as a control, a capture function and a label, and
                // nothing is drawn until the loop below. The control is kept only to recognise the
                // map entry afterwards.
                var imageSources = new List<(Control ctrl, Func<string> capture, string label)>();

                if (SaveMaps != null && SaveMaps.Checked && gmap != null)
                {
                    // The map capture throws when no route is loaded, which becomes a warning in
                    // the loop rather than aborting the report.
                    imageSources.Add((gmap, ExportGpsRouteMap, "GPS Route (Google Maps)"));
                }
                if (SaveVelocity != null && SaveVelocity.Checked && ChartVlist != null)
                {
                    // This chart and the temperature chart use the chart's own image export. The
                    // histograms and the G-vector below copy the control's on-screen pixels with
                    // DrawToBitmap instead.
                    imageSources.Add((ChartVlist, () =>
                    {
                        string p = Path.Combine(Path.GetTempPath(),
                            Guid.NewGuid().ToString() + "_ChartVlist.png");
                        // The stream is closed before the path is returned, so the PNG is complete
                        // before layout opens it to read its size.
                        using (FileStream stream = new FileStream(p, FileMode.Create, FileAccess.Write))
                            ChartVlist.SaveImage(stream,
                                System.Windows.Forms.DataVisualization.Charting.ChartImageFormat.Png);
                        return p;
                    }, "Velocity"));
                }
                if (SaveTemperature != null && SaveTemperature.Checked && ChartPT1list != null)
                {
                    imageSources.Add((ChartPT1list, () =>
                    {
                        string p = Path.Combine(Path.GetTempPath(),
                            Guid.NewGuid().ToString() + "_Temperature.png");
                        using (FileStream stream = new FileStream(p, FileMode.Create, FileAccess.Write))
                            ChartPT1list.SaveImage(stream,
                                System.Windows.Forms.DataVisualization.Charting.ChartImageFormat.Png);
                        return p;
                    }, "Temperature history"));
                }
                if (SaveSpeed != null && SaveSpeed.Checked && ChartVhisto != null)
                {
                    imageSources.Add((ChartVhisto, () =>
                    {
                        string p = Path.Combine(Path.GetTempPath(),
                            Guid.NewGuid().ToString() + "_ChartVhisto.png");
                        // Same 1-pixel clamp as the map export, since Bitmap throws on a zero
                        // dimension.
                        using (Bitmap bmp = new Bitmap(
                            Math.Max(1, ChartVhisto.Width), Math.Max(1, ChartVhisto.Height)))
                        {
                            ChartVhisto.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(p, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        return p;
                    }, "Speed Histogram"));
                }
                if (SaveIMUlong != null && SaveIMUlong.Checked && ChartIMUlong != null)
                {
                    imageSources.Add((ChartIMUlong, () =>
                    {
                        string p = Path.Combine(Path.GetTempPath(),
                            Guid.NewGuid().ToString() + "_ChartIMUlong.png");
                        using (Bitmap bmp = new Bitmap(
                            Math.Max(1, ChartIMUlong.Width), Math.Max(1, ChartIMUlong.Height)))
                        {
                            ChartIMUlong.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(p, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        return p;
                    }, "IMU Long Histogram"));
                }
                if (SaveIMUlat != null && SaveIMUlat.Checked && ChartIMUlat != null)
                {
                    imageSources.Add((ChartIMUlat, () =>
                    {
                        string p = Path.Combine(Path.GetTempPath(),
                            Guid.NewGuid().ToString() + "_ChartIMUlat.png");
                        using (Bitmap bmp = new Bitmap(
                            Math.Max(1, ChartIMUlat.Width), Math.Max(1, ChartIMUlat.Height)))
                        {
                            ChartIMUlat.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(p, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        return p;
                    }, "IMU Lat Histogram"));
                }
                if (SaveGVector != null && SaveGVector.Checked && ChartDSN != null)
                {
                    imageSources.Add((ChartDSN, () =>
                    {
                        string p = Path.Combine(Path.GetTempPath(),
                            Guid.NewGuid().ToString() + "_GVector.png");
                        using (Bitmap bmp = new Bitmap(
                            Math.Max(1, ChartDSN.Width), Math.Max(1, ChartDSN.Height)))
                        {
                            ChartDSN.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(p, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        return p;
                    }, "G-Vector"));
                }
                if (SaveHeatmap != null && SaveHeatmap.Checked && accelerationHeatmapControl != null)
                {
                    imageSources.Add((accelerationHeatmapControl, () =>
                    {
                        string p = Path.Combine(Path.GetTempPath(),
                            Guid.NewGuid().ToString() + "_AccelerationHeatmap.png");
                        // The heatmap is drawn at no less than 1200 × 700 pixels whatever its
                        // on-screen size. For example, an 800 × 500 control exports at 1200 × 700,
                        // and a 1500 × 600 control at 1500 × 700.
                        int width = Math.Max(1200, accelerationHeatmapControl.Width);
                        int height = Math.Max(700, accelerationHeatmapControl.Height);
                        using (Bitmap bmp = accelerationHeatmapControl.CreateExportBitmap(width, height))
                        {
                            bmp.Save(p, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        return p;
                    }, "Acceleration Heatmap"));
                }

                // Allow export with data selections or evaluation even when chart images are omitted.
                if (!imageSources.Any() && !includeEval && !includeDatasetInfo)
                {
                    MessageBox.Show(
                        "No report content selected to save. Please check at least one checkbox.",
                        "Nothing to export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Remembers which temp file is the map so layout can give it the lower height
                // limit.
                string exportedGpsMap = null;
                foreach (var (ctrl, capture, label) in imageSources)
                {
                    try
                    {
                        // A capture that returns null or empty is skipped silently. An exception
                        // shows the label and message, and the loop goes on with the next image.
                        string path = capture();
                        if (!string.IsNullOrEmpty(path))
                        {
                            tempFiles.Add(path);
                            if (ctrl == gmap)
                            {
                                exportedGpsMap = path;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to export " + label + ": " + ex.Message,
                            "Export error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // Checked again after capturing, because every selected image may have failed.
                // With no image and no table the report would hold only the title and notes.
                if (!tempFiles.Any() && !includeEval && !includeDatasetInfo)
                {
                    MessageBox.Show("No images could be exported.", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                var doc = new Document();
                // An empty or whitespace headline box falls back to a fixed default title. The
                // same text becomes both the document metadata title and the first paragraph.
                string headline = PDFHeadline != null && !string.IsNullOrWhiteSpace(PDFHeadline.Text)
                    ? PDFHeadline.Text.Trim()
                    : "GARLERA R117 - Report";
                doc.Info.Title = headline;
                doc.Info.Subject = "Automatically generated report with charts";

                var section = doc.AddSection();
                // Landscape A4 with a 2 cm left and 1 cm right margin leaves 29.7 − 3 = 26.7 cm of
                // width, and the 26.5 cm image cap below stays within it.
                section.PageSetup.PageFormat = PageFormat.A4;
                section.PageSetup.Orientation = MigraDoc.DocumentObjectModel.Orientation.Landscape;
                section.PageSetup.TopMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(2);
                section.PageSetup.LeftMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(2);
                section.PageSetup.RightMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

                var para = section.AddParagraph();
                para.Format.Font.Size = 16;
                para.Format.Font.Bold = true;
                para.AddText(headline);
                para.Format.SpaceAfter = "0.5cm";

                var timestamp = section.AddParagraph();
                timestamp.Format.Font.Size = 9;
                timestamp.AddFormattedText(string.Format("Created: {0:dd.MM.yyyy HH:mm}", DateTime.Now));
                timestamp.Format.SpaceAfter = "0.5cm";

                var notesTitle = section.AddParagraph();
                notesTitle.Format.Font.Size = 11;
                notesTitle.Format.Font.Bold = true;
                notesTitle.AddText("Summary / Notes:");
                notesTitle.Format.SpaceAfter = "0.2cm";

                // Notes are trimmed, and a null box or whitespace-only text prints "(no notes)".
                string notesContent = PDFnotes != null ? PDFnotes.Text.Trim() : string.Empty;
                var notesParagraph = section.AddParagraph();
                notesParagraph.Format.Font.Size = 10;
                notesParagraph.AddText(string.IsNullOrEmpty(notesContent) ? "(no notes)" : notesContent);
                notesParagraph.Format.SpaceAfter = "0.5cm";

                // Images appear in the order they were queued above, minus any that failed to
                // export.
                foreach (string imgPath in tempFiles)
                {
                    var p1 = section.AddParagraph();
                    p1.Format.SpaceBefore = "0.5cm";
                    p1.Format.SpaceAfter = "0.2cm";
                    p1.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;

                    // The image is only referenced by path here and the file is read when
                    // rendering. That is why the temp files may be deleted only after Save.
                    var image = p1.AddImage(imgPath);
                    image.LockAspectRatio = true;

                    // The file is opened just to read its pixel size and is disposed right away,
                    // which releases its lock so the cleanup can delete it.
                    using (System.Drawing.Image bmp = System.Drawing.Image.FromFile(imgPath))
                    {
                        // GPS route is limited to a lower height than the other charts.
                        double maxHeightCm = imgPath == exportedGpsMap ? 10.5 : 14.0;
                        // The width is the one at which the image reaches its height limit, capped
                        // at 26.5 cm, and the locked aspect ratio sets the height. A 1200 × 700
                        // chart gives 14 × 1200 / 700 = 24 cm wide and 14 cm high. An 800 × 600
                        // map gives 10.5 × 800 / 600 = 14 cm wide. A 1600 × 400 chart would need
                        // 56 cm, so it is capped to 26.5 cm, which makes it 6.625 cm high.
                        double targetWidthCm = Math.Min(26.5, maxHeightCm * bmp.Width / bmp.Height);
                        image.Width = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(targetWidthCm);
                    }

                    // An empty spacer paragraph separates consecutive images.
                    section.AddParagraph().Format.SpaceAfter = "0.2cm";
                }

                // Both tables add their own sections, so each starts on a new page after the
                // images, with data sets first and evaluation second.
                if (includeDatasetInfo)
                {
                    AddDataSetInfoTableToPdf(doc, datasetEntries);
                }

                if (includeEval)
                {
                    AddEvaluationTableToPdf(doc);
                }

                // The footer is added only after all sections exist, because the table builders
                // create new sections and each section has its own primary footer. Moving this
                // loop earlier would leave the table pages without a footer.
                foreach (DocumentObject obj in doc.Sections)
                {
                    var sectionItem = (Section)obj;
                    Paragraph p = sectionItem.Footers.Primary.AddParagraph();
                    p.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
                    p.Format.Font.Size = 8;
                    p.AddText("Created by 'R117/R186 Companion Tool' / Ver. 2.21.10 / (c) 2026 Lorsatec AG / Page ");
                    // The page field is filled in at render time with the running page number
                    // across all sections.
                    p.AddPageField();
                }

                // Rendering lays out every section and loads the referenced images. A failure here
                // propagates to the caller after the cleanup below has run. PDFsharp's core build
                // has no fonts of its own off Windows, so before the first report its failsafe
                // resolver is set, which maps every family to the Segoe WP fonts it embeds.
                PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
                var renderer = new PdfDocumentRenderer { Document = doc };
                renderer.RenderDocument();
                renderer.PdfDocument.Save(fileName);
                return true;
            }
            finally
            {
                // Runs on success, early return and exception alike. Delete errors are swallowed,
                // so one locked file neither stops the other deletions nor replaces the original
                // outcome.
                foreach (string f in tempFiles)
                {
                    try
                    {
                        if (File.Exists(f))
                        {
                            File.Delete(f);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Add table about the used data.
        /// </summary>
        private static void AddDataSetInfoTableToPdf(Document document, IReadOnlyCollection<DataSetGridEntry> entries)
        {
            // Appends a landscape section with one table row per entry. A null document, or a null
            // or empty entry list, adds nothing, not even the section.
            if (document == null || entries == null || entries.Count == 0)
            {
                return;
            }

            // Header, width in centimetres and value selector are kept together per column. The
            // widths total 27.1 cm, inside the 27.7 cm between the 1 cm margins of landscape A4,
            // so an added column must fit in the 0.6 cm left over or take width from others.
            DataSetPdfColumn[] columns =
            {
                new DataSetPdfColumn("Job", 2.2, entry => entry.Job),
                new DataSetPdfColumn("Set", 1.8, entry => entry.Set),
                new DataSetPdfColumn("Vehicle", 2.2, entry => entry.VehicleId),
                new DataSetPdfColumn("Distance", 1.7, entry => entry.DistanceKm),
                new DataSetPdfColumn("V-Max", 1.7, entry => entry.VMaxKmh),
                new DataSetPdfColumn("MaxLeft (m/s²)", 2d, entry => FormatDataSetAccelerationForReport(entry.MaxLeft)),
                new DataSetPdfColumn("MaxRight (m/s²)", 2d, entry => FormatDataSetAccelerationForReport(entry.MaxRight)),
                new DataSetPdfColumn("MaxBrake (m/s²)", 2d, entry => FormatDataSetAccelerationForReport(entry.MaxBrake)),
                new DataSetPdfColumn("MaxAcc (m/s²)", 2d, entry => FormatDataSetAccelerationForReport(entry.MaxAcc)),
                new DataSetPdfColumn("File", 9.5, entry => entry.FilePath)
            };

            Section section = document.AddSection();
            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.Orientation = MigraDoc.DocumentObjectModel.Orientation.Landscape;
            section.PageSetup.TopMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.BottomMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.LeftMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.RightMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

            Paragraph title = section.AddParagraph("Used Data Sets");
            title.Format.Font.Size = 14;
            title.Format.Font.Bold = true;
            title.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.4);

            Table table = section.AddTable();
            table.Borders.Width = MigraDoc.DocumentObjectModel.Unit.FromPoint(0.5);
            table.Borders.Color = Colors.Gray;
            table.Format.Font.Size = 6.5;
            table.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left;

            foreach (DataSetPdfColumn column in columns)
            {
                table.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(column.WidthCm));
            }

            Row headerRow = table.AddRow();
            // HeadingFormat makes MigraDoc repeat this row at the top of every page the table
            // spans.
            headerRow.HeadingFormat = true;
            headerRow.Format.Font.Bold = true;
            headerRow.Shading.Color = Colors.LightGray;
            for (int columnIndex = 0; columnIndex < columns.Length; columnIndex++)
            {
                headerRow.Cells[columnIndex].AddParagraph(columns[columnIndex].Header);
            }

            int rowNumber = 0;
            foreach (DataSetGridEntry entry in entries)
            {
                Row row = table.AddRow();
                // Every second data row (the 2nd, 4th, …) gets a light blue-grey background, and
                // the first stays white.
                if ((rowNumber & 1) == 1)
                {
                    row.Shading.Color = MigraDoc.DocumentObjectModel.Color.FromRgb(242, 246, 250);
                }

                for (int columnIndex = 0; columnIndex < columns.Length; columnIndex++)
                {
                    // A null value prints as an empty cell, and carriage returns and line feeds
                    // become spaces, so embedded line breaks never split a value.
                    string value = columns[columnIndex].ValueSelector(entry) ?? string.Empty;
                    row.Cells[columnIndex].AddParagraph(value.Replace("\r", " ").Replace("\n", " "));
                }
                rowNumber++;
            }
        }

        /// <summary>
        /// Parses with the invariant culture first, then the current culture, and prints two
        /// decimals in the current culture. Text that neither accepts, including null or empty,
        /// becomes "-/-". For example, "2.3" becomes 2.30, shown as "2,30" under a culture with a
        /// decimal comma.
        /// </summary>
        private static string FormatDataSetAccelerationForReport(string valueText)
        {
            double value;
            if (double.TryParse(valueText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value)
                || double.TryParse(valueText, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                return value.ToString("F2", System.Globalization.CultureInfo.CurrentCulture);
            }

            return "-/-";
        }

        /// <summary>
        /// Add table to PDF.
        /// </summary>
        private void AddEvaluationTableToPdf(Document document)
        {
            // Adds nothing when the control is missing or has no headers or no rows.
            if (document == null || evaluationTableControl == null)
            {
                return;
            }

            IReadOnlyList<string> headers = evaluationTableControl.GetColumnHeaders();
            IReadOnlyList<EvaluationTableRow> rows = evaluationTableControl.GetRows();
            if (headers.Count == 0 || rows.Count == 0)
            {
                return;
            }

            // Like the data-set table, the evaluation gets its own landscape section with 1 cm
            // margins, so it starts on a new page.
            Section section = document.AddSection();
            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.Orientation = MigraDoc.DocumentObjectModel.Orientation.Landscape;
            section.PageSetup.TopMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.BottomMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.LeftMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);
            section.PageSetup.RightMargin = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(1);

            Paragraph title = section.AddParagraph("Evaluation");
            title.Format.Font.Size = 14;
            title.Format.Font.Bold = true;
            title.Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.4);

            // A two-column property and value summary sits above the main table.
            Table statsTable = section.AddTable();
            statsTable.Borders.Width = MigraDoc.DocumentObjectModel.Unit.FromPoint(0.5);
            statsTable.Borders.Color = Colors.Gray;
            statsTable.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left;
            statsTable.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));
            statsTable.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(4));

            Row statsHeader = statsTable.AddRow();
            statsHeader.Format.Font.Bold = true;
            statsHeader.Shading.Color = Colors.LightGray;
            statsHeader.Cells[0].AddParagraph("Property");
            statsHeader.Cells[1].AddParagraph("Value");

            // Labels and values are matched by index, so both arrays must keep the same order and
            // length. Index 2 is the GPS frequency row that is coloured below.
            string[] labels =
            {
                "Total Distance", "V-Mean", "GPS (Hz)",
                "MaxLeft", "MaxRight", "MaxBrake", "MaxAcc"
            };
            string[] values =
            {
                evaluationTableControl.TotalDistanceText,
                evaluationTableControl.MeanSpeedText,
                evaluationTableControl.GpsFrequencyText,
                evaluationTableControl.MaximumLeftAccelerationText,
                evaluationTableControl.MaximumRightAccelerationText,
                evaluationTableControl.MaximumBrakeAccelerationText,
                evaluationTableControl.MaximumForwardAccelerationText
            };
            for (int i = 0; i < labels.Length; i++)
            {
                Row statRow = statsTable.AddRow();
                statRow.Cells[0].Shading.Color = Colors.LightGray;
                statRow.Cells[0].Format.Font.Bold = true;
                statRow.Cells[0].AddParagraph(labels[i]);
                statRow.Cells[1].AddParagraph(values[i]);
                if (i == 2)
                {
                    // Light green marks compliant and pale red non-compliant, and a missing value
                    // leaves the cell uncoloured.
                    if (evaluationTableControl.IsGpsFrequencyCompliant.HasValue)
                    {
                        statRow.Cells[1].Shading.Color = evaluationTableControl.IsGpsFrequencyCompliant.Value
                            ? MigraDoc.DocumentObjectModel.Color.FromRgb(0x90, 0xEE, 0x90)
                            : MigraDoc.DocumentObjectModel.Color.FromRgb(0xFF, 0xE4, 0xE1);
                    }
                }
            }

            // An empty paragraph spaces the summary from the main table.
            section.AddParagraph().Format.SpaceAfter = MigraDoc.DocumentObjectModel.Unit.FromCentimeter(0.35);

            Table evalTable = section.AddTable();
            evalTable.Borders.Width = MigraDoc.DocumentObjectModel.Unit.FromPoint(0.5);
            evalTable.Borders.Color = Colors.Gray;
            evalTable.Format.Font.Size = 6.5;
            evalTable.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Left;

            for (int columnIndex = 0; columnIndex < headers.Count; columnIndex++)
            {
                // The first column is 5 cm and each other is 2.02 cm. For example, 12 columns need
                // 5 + 11 × 2.02 = 27.22 cm of the 27.7 cm between the margins.
                double width = columnIndex == 0 ? 5.0 : 2.02;
                evalTable.AddColumn(MigraDoc.DocumentObjectModel.Unit.FromCentimeter(width));
            }

            Row headerRow = evalTable.AddRow();
            headerRow.HeadingFormat = true;
            headerRow.Format.Font.Bold = true;
            headerRow.Shading.Color = Colors.LightGray;
            for (int columnIndex = 0; columnIndex < headers.Count; columnIndex++)
            {
                // Null headers print as empty, and line feeds in headers become spaces.
                headerRow.Cells[columnIndex].AddParagraph((headers[columnIndex] ?? string.Empty).Replace("\n", " "));
            }

            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                EvaluationTableRow evalRow = rows[rowIndex];
                Row row = evalTable.AddRow();

                // The first two rows are shaded grey like header rows, with only the first bold.
                // Later rows whose first cell starts with "Sum" or "Total", ignoring case, are
                // shaded light blue and bold.
                if (rowIndex < 2)
                {
                    row.Shading.Color = Colors.LightGray;
                    row.Format.Font.Bold = rowIndex == 0;
                }
                else if (evalRow.Cells.Count > 0 &&
                         (evalRow.Cells[0].StartsWith("Sum", StringComparison.OrdinalIgnoreCase) ||
                          evalRow.Cells[0].StartsWith("Total", StringComparison.OrdinalIgnoreCase)))
                {
                    row.Shading.Color = MigraDoc.DocumentObjectModel.Color.FromRgb(0xE0, 0xEB, 0xF7);
                    row.Format.Font.Bold = true;
                }

                for (int columnIndex = 0; columnIndex < headers.Count; columnIndex++)
                {
                    // Rows shorter than the header list get empty cells for the missing columns,
                    // and null cells print as empty, so every row has exactly one cell per header.
                    string text = columnIndex < evalRow.Cells.Count
                        ? (evalRow.Cells[columnIndex] ?? string.Empty)
                        : string.Empty;
                    row.Cells[columnIndex].AddParagraph(text);

                    // Compliance is asked for per cell by row and column index. A result overrides
                    // the row shading for that cell with the same green or red as the GPS
                    // frequency, and null keeps the row shading.
                    bool? cellCompliance = evaluationTableControl.GetTotalCellCompliance(rowIndex, columnIndex);
                    if (cellCompliance.HasValue)
                    {
                        row.Cells[columnIndex].Shading.Color = cellCompliance.Value
                            ? MigraDoc.DocumentObjectModel.Color.FromRgb(0x90, 0xEE, 0x90)
                            : MigraDoc.DocumentObjectModel.Color.FromRgb(0xFF, 0xE4, 0xE1);
                    }
                }
            }
        }
    }


};
