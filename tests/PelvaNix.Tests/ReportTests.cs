/*
 * Drives the main form through its Report tab to save a PDF twice, first with nothing analysed and
 * then after analysing a generated 60-second recording. It inspects the saved file with the
 * poppler command-line tools. SavePdf switches to the Report tab, queues the answer to the save
 * dialog and clicks the button. ReportPngs snapshots the section captures in the temp folder, so
 * the test can check that the export leaves none behind. Messages collected by Ui build up across
 * both saves, which is why the final count is three.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace PelvaNix.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Names of the Report tab check boxes, one per report section; the test ticks them by
        /// field name, so each entry must match a form field.
        /// </summary>
        private static readonly string[] Parts = { "SaveMaps", "SaveVelocity", "SaveTemperature", "SaveSpeed", "SaveIMUlong", "SaveIMUlat", "SaveGVector", "SaveHeatmap", "SaveDatasetInfo", "SaveEvaluation" };

        /// <summary>Runs a poppler-utils tool (pdftotext, pdfimages) and returns its output.</summary>
        private static string Poppler(string tool, string arguments)
        {
            // Standard output is read to the end before WaitForExit, because waiting first can
            // stall once the tool fills the pipe buffer.
            using (Process process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>The captures the report writer leaves in the temp folder (&lt;guid&gt;_&lt;part&gt;.png).</summary>
        private static string[] ReportPngs() =>
            Directory.GetFiles(Path.GetTempPath(), "*.png").Where(f => Regex.IsMatch(Path.GetFileName(f), "^[0-9a-f-]{36}_\\w+\\.png$")).ToArray();

        /// <summary>Clicks "Save PDF" on the Report tab and answers its save dialog with the path.</summary>
        private static void SavePdf(Form1 form, string path)
        {
            // The dialog answer is queued after the tab switch and before the click, because the
            // click is what opens the save dialog.
            Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedTab = Ui.Field<TabPage>(form, "ReportOutput"));
            Ui.AnswerFileDialog(path);
            Ui.Click(form, "SavePDF");
        }

        [Fact]
        public void SavesTheAnalysedRecordingAsPdfReport()
        {
            string dataDir = Ui.NewFolder(), pdf = Path.Combine(dataDir, "report.pdf");
            string recording = TestData.WriteLoggerHex(Path.Combine(dataDir, "drive.hex"), seconds: 60);
            Form1 form = Ui.Open(dataDir);
            // Snapshot of the captures already in the temp folder, compared at the end to show
            // that the export removes its own files.
            string[] pngsBefore = ReportPngs();

            // Nothing analysed, only the map ticked: the map capture reports the missing route, nothing is written.
            Ui.Run(() => { foreach (string part in Parts) Ui.Field<CheckBox>(form, part).Checked = part == "SaveMaps"; });
            // Only the map section is ticked and no route has been analysed, so its capture fails,
            // no image remains and no PDF is written.
            SavePdf(form, pdf);
            Assert.False(File.Exists(pdf));
            Assert.Equal(new[] { "Failed to export GPS Route (Google Maps): No GPS route is loaded. Please analyze the log files before exporting the map.",
                "No images could be exported." }, Ui.Messages);

            Ui.Run(() =>
            {
                Ui.Field<TabControl>(form, "MainTabs").SelectedTab = Ui.Field<TabPage>(form, "SingleFile");
                foreach (string part in Parts) Ui.Field<CheckBox>(form, part).Checked = true;
                Ui.Field<TextBox>(form, "PDFHeadline").Text = "Test drive 17 June";
                Ui.Field<RichTextBox>(form, "PDFnotes").Text = "Dry road, one run.";
            });
            Ui.Call(form, "SelectSingleFile", recording);
            Ui.Click(form, "analyseSingleFileButton");
            // Analysis runs in the background; the PDF is saved only once the running flag has
            // dropped.
            Ui.WaitFor(() => !Ui.Field<bool>(form, "isSingleFileAnalysisRunning"));
            SavePdf(form, pdf);
            Assert.Equal("PDF saved: " + pdf, Ui.Messages.Last());

            // Title page with the map, seven charts, the data-set table and the evaluation table, each page with its footer.
            string[] pages = Poppler("pdftotext", "-layout \"" + pdf + "\" -").Split('\f').Where(page => page.Trim().Length > 0).ToArray();
            // pdftotext separates pages with form feeds, and empty chunks such as the one after
            // the last feed are dropped before the ten pages are counted.
            Assert.Equal(10, pages.Length);
            // Footer check: the zero-based page i must carry "/ Page i+1", so the last page
            // carries "/ Page 10".
            Assert.All(pages.Select((page, i) => (page, i)), p => Assert.Contains("/ Page " + (p.i + 1), p.page));
            Assert.Contains("Test drive 17 June", pages[0]);
            Assert.Contains("Dry road, one run.", pages[0]);
            // pdfimages -list prints one row per embedded image, starting with its page and image
            // numbers; eight rows are the map plus the seven charts.
            Assert.Equal(8, Poppler("pdfimages", "-list \"" + pdf + "\"").Split('\n').Count(line => Regex.IsMatch(line, "^\\s+\\d+\\s+\\d+\\s+image ")));
            Assert.Matches("Used Data Sets[\\s\\S]*drive\\.hex", pages[8]);
            Assert.Matches("GPS \\(Hz\\)\\s+10\\.0 Hz[\\s\\S]*drive\\.hex .* 81 km/h", pages[9]);
            // An equal snapshot shows that the temporary section captures are gone after the save.
            Assert.Equal(pngsBefore, ReportPngs());
            // Two messages come from the failed first save and one from the successful second
            // save.
            Assert.Equal(3, Ui.Messages.Count);
            Ui.Close(form);
        }
    }
}
