/*
 * Tests the Data Export tab in its single-file, selected-files and watched-folder modes, using
 * logger recordings written by TestData. Choose sets the mode, delimiter and IMU unit and ticks
 * every export type. Export clicks the start button and polls the form's isExportRunning flag, so
 * the CSVs are read only after the export has ended. Row and Count let the tests check values and
 * line counts: Row parses a CSV line, and Count reads the size of one of the form's lists.
 * Refusals are checked through the texts collected in Ui.Messages, and each test closes its form
 * at the end.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PelvaNix.Tests
{
    public class ExportTests
    {
        private static Form1 OpenOnExportTab(string dataDir)
        {
            Form1 form = Ui.Open(dataDir);
            Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedTab = Ui.Field<TabPage>(form, "DataExport"));
            return form;
        }

        /// <summary>
        /// The tests show what the IMU unit index means: 0 exports raw, 1 exports g and 2 exports
        /// m/s². radioButton1 gives "," and radioButton2 gives ";".
        /// </summary>
        private static void Choose(Form1 form, string mode, string delimiterButton, int imuUnit)
        {
            Ui.Run(() =>
            {
                Ui.Field<RadioButton>(form, mode).Checked = true;
                Ui.Field<RadioButton>(form, delimiterButton).Checked = true;
                Ui.Field<ComboBox>(form, "imuExportUnitComboBox").SelectedIndex = imuUnit;
                foreach (string type in new[] { "exportIMU", "exportGPS", "ExportPT100" })
                {
                    Ui.Field<CheckBox>(form, type).Checked = true;
                }
            });
        }

        private static void Export(Form1 form)
        {
            Ui.Click(form, "button10");
            Ui.WaitFor(() => !Ui.Field<bool>(form, "isExportRunning"));
        }

        private static int Count(Form1 form, string list) => Ui.Run(() => ((ICollection)Ui.Field(form, list)).Count);

        /// <summary>
        /// Splits on the delimiter plus a space and drops Date, Time and Milliseconds. For example,
        /// "d; t; 43; 0.1; 0.2; 9.8" gives {0.1, 0.2, 9.8}, so index 2 is the Z value.
        /// </summary>
        private static double[] Row(string line, string delimiter) =>
            line.Split(new[] { delimiter + " " }, StringSplitOptions.None).Skip(3).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void ExportsOneFileOrTheTickedGroupInTheChosenDelimiterAndUnit()
        {
            string dataDir = Ui.NewFolder(), exportDir = Path.Combine(dataDir, "export");
            string a = TestData.WriteLoggerHex(Path.Combine(dataDir, "a.hex"), seconds: 40);
            TestData.WriteLoggerHex(Path.Combine(dataDir, "b.hex"), seconds: 40, startUtc: new DateTime(2025, 6, 18, 8, 0, 0, DateTimeKind.Utc));
            // With an empty target setting, the form falls back to an "export" folder inside the
            // data folder, as the next assertions check.
            Ui.Setting("DataExportTargetDirectory", "");
            Form1 form = Ui.Open(dataDir);
            // The data set tree is filled only after the form has scanned the folder, so the test
            // waits for its first node.
            Ui.WaitFor(() => Ui.Field<TreeView>(form, "dataSetTreeView").Nodes.Count > 0);
            Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedTab = Ui.Field<TabPage>(form, "DataExport"));
            Assert.Equal(exportDir, Ui.Run(() => Ui.Field<TextBox>(form, "exportdir").Text));

            // Mode 1: one file, ";" and m/s².
            Choose(form, "exportSingleFileMode", "radioButton2", 2);
            Ui.Run(() => Ui.Field<TextBox>(form, "exportSingleFilePath").Text = a);
            Export(form);
            string[] imu = File.ReadAllLines(Path.Combine(exportDir, "a.IMU.csv"));
            Assert.Equal("Date; Time; Milliseconds; Acceleration X [m/s²]; Acceleration Y [m/s²]; Acceleration Z [m/s²]", imu[0]);
            // The file holds one header line plus one line per DSNlist entry.
            Assert.Equal(Count(form, "DSNlist") + 1, imu.Length);
            Assert.InRange(Row(imu[1], ";")[2], 9.0, 10.6);   // standing: about 1 g upwards
            string[] gps = File.ReadAllLines(Path.Combine(exportDir, "a.GPS.csv"));
            Assert.Equal(Count(form, "GPSposList") + 1, gps.Length);
            Assert.StartsWith("2025.06.17; 06:11:53.043; $PUBX;00;061153.00;5223.52597;N;", gps[1]);
            string[] pt100 = File.ReadAllLines(Path.Combine(exportDir, "a.PT100.csv"));
            Assert.Equal("Date; Time; Milliseconds; Temperature", pt100[0]);
            Assert.True(pt100.Length > 5);
            Assert.All(pt100.Skip(1), line => Assert.InRange(double.Parse(line.Split(';').Last(), CultureInfo.InvariantCulture), 24.0, 27.0));

            // Mode 2: both files ticked in the data set, grouped, "," and g: named after the first file.
            Ui.Run(() => { Ui.Field<TabControl>(form, "MainTabs").SelectedIndex = 0; foreach (TreeNode node in Ui.Field<TreeView>(form, "dataSetTreeView").Nodes) node.Checked = true; });
            Ui.Click(form, "exportDataSetButton");
            // ExportList receives one ticked file name per line. Stripping \r makes the check hold
            // for either line ending.
            Assert.Equal("a.hex\nb.hex", Ui.Run(() => Ui.Field<RichTextBox>(form, "ExportList").Text.Replace("\r", "")));
            Choose(form, "exportSelectedFilesMode", "radioButton1", 1);
            Ui.Run(() => Ui.Field<CheckBox>(form, "GroupFiles").Checked = true);
            Export(form);
            string[] grouped = File.ReadAllLines(Path.Combine(exportDir, "a.IMU.csv"));
            Assert.Equal("Date, Time, Milliseconds, Acceleration X [g], Acceleration Y [g], Acceleration Z [g]", grouped[0]);
            // The grouped file holds the rows of both 40-second recordings: 2 × (n − 1) data lines
            // plus one header.
            Assert.Equal(2 * (imu.Length - 1) + 1, grouped.Length);
            // The first Z value in m/s² divided by 9.80665 must equal the g value to 5 decimal
            // places, so the same sample comes first in both exports.
            Assert.Equal(Row(imu[1], ";")[2] / 9.80665, Row(grouped[1], ",")[2], 5);
            // Rows from the second recording, with its later start time, appear in the grouped
            // file.
            Assert.Contains(grouped, line => line.StartsWith("2025.06.18, 08:00:"));
            Assert.Equal(2 * (gps.Length - 1) + 1, File.ReadAllLines(Path.Combine(exportDir, "a.GPS.csv")).Length);
            Assert.False(File.Exists(Path.Combine(exportDir, "b.IMU.csv")));
            Ui.Close(form);
        }

        [Fact]
        public void ExportRefusesMissingInputStopsOnSecondClickAndKeepsItsChoices()
        {
            string dataDir = Ui.NewFolder(), exportDir = Path.Combine(dataDir, "out");
            string a = TestData.WriteLoggerHex(Path.Combine(dataDir, "a.hex"), seconds: 40);
            Form1 form = OpenOnExportTab(dataDir);
            Ui.Run(() =>
            {
                Ui.Field<RadioButton>(form, "exportSelectedFilesMode").Checked = true;
                Ui.Field<CheckBox>(form, "GroupFiles").Checked = true;
                // GroupFiles is ticked before the mode is switched back, so the reload at the end
                // shows that this choice persists.
                Ui.Field<RadioButton>(form, "exportSingleFileMode").Checked = true;
                Ui.Field<TextBox>(form, "exportSingleFilePath").Text = Path.Combine(dataDir, "missing.hex");
            });
            // Each refused click adds one message; the four texts are checked in this order below.
            Ui.Click(form, "button10");
            // No file ticked in the data set, then no export type, then no target folder.
            Ui.Run(() => Ui.Field<RadioButton>(form, "exportSelectedFilesMode").Checked = true);
            Ui.Click(form, "button10");
            Choose(form, "exportSingleFileMode", "radioButton2", 2);
            Ui.Run(() =>
            {
                Ui.Field<TextBox>(form, "exportSingleFilePath").Text = a;
                foreach (string type in new[] { "exportIMU", "exportGPS", "ExportPT100" }) Ui.Field<CheckBox>(form, type).Checked = false;
            });
            Ui.Click(form, "button10");
            Ui.Run(() => { Ui.Field<CheckBox>(form, "exportIMU").Checked = true; Ui.Field<TextBox>(form, "exportdir").Text = ""; });
            Ui.Click(form, "button10");
            Ui.WaitFor(() => Ui.Messages.Count == 4, 5);
            Assert.Equal(new[] { "Please select an existing file to convert and export first.", "Please check at least one dataset entry first.",
                "Please select at least one export type first.", "Please choose a valid target directory first." }, Ui.Messages);

            // A second click while the export runs stops it before anything is written.
            Ui.Run(() =>
            {
                Ui.Field<TextBox>(form, "exportdir").Text = exportDir;
                Button start = Ui.Field<Button>(form, "button10");
                form.BeginInvoke(new Action(start.PerformClick));
                form.BeginInvoke(new Action(start.PerformClick));
            });
            // The red button combined with a cleared running flag marks the stop. The message
            // count staying at 4 shows that stopping raises no dialog.
            Ui.WaitFor(() => Ui.Field<Button>(form, "button10").BackColor == System.Drawing.Color.MistyRose && !Ui.Field<bool>(form, "isExportRunning"));
            Assert.Empty(Directory.GetFiles(exportDir));
            Assert.Equal(4, Ui.Messages.Count);
            Ui.Close(form);

            // The next start restores the choices from the saved settings.
            Ui.Run(() => ((System.Configuration.ApplicationSettingsBase)typeof(Form1).Assembly.GetType("PelvaNix.Properties.Settings").GetProperty("Default").GetValue(null)).Reload());
            form = OpenOnExportTab(dataDir);
            Ui.Run(() =>
            {
                Assert.True(Ui.Field<RadioButton>(form, "exportSingleFileMode").Checked);
                Assert.Equal(a, Ui.Field<TextBox>(form, "exportSingleFilePath").Text);
                Assert.Equal(exportDir, Ui.Field<TextBox>(form, "exportdir").Text);
                Assert.True(Ui.Field<RadioButton>(form, "radioButton2").Checked && !Ui.Field<RadioButton>(form, "radioButton1").Checked);
                Assert.Equal(2, Ui.Field<ComboBox>(form, "imuExportUnitComboBox").SelectedIndex);
                // IMU was ticked again before the last refusal, GPS and PT100 stayed cleared, and
                // GroupFiles keeps the value set at the start.
                Assert.Equal(new[] { true, false, false, true }, new[] { "exportIMU", "exportGPS", "ExportPT100", "GroupFiles" }.Select(box => Ui.Field<CheckBox>(form, box).Checked));
            });
            Ui.Close(form);
        }

        [Fact]
        public void WatchedFolderExportsEachNewStableHexOnceAndReportsBrokenOnes()
        {
            string dataDir = Ui.NewFolder(), watch = Ui.NewFolder(), exportDir = Path.Combine(dataDir, "auto");
            // old.hex already exists when monitoring starts and yields no output, as the final
            // file listing confirms.
            TestData.WriteLoggerHex(Path.Combine(watch, "old.hex"), seconds: 20);
            string recording = TestData.WriteLoggerHex(Path.Combine(dataDir, "drive.hex"), seconds: 20);
            Directory.CreateDirectory(exportDir);
            // This existing output makes the export of dup.hex refuse to write, and its content
            // must stay "kept".
            File.WriteAllText(Path.Combine(exportDir, "dup.GPS.csv"), "kept");
            Form1 form = OpenOnExportTab(dataDir);
            Choose(form, "exportAutomaticMode", "radioButton1", 0);
            Ui.Run(() =>
            {
                Ui.Field<TextBox>(form, "automaticExportDirectoryPath").Text = watch;
                Ui.Field<TextBox>(form, "exportdir").Text = exportDir;
            });
            Ui.Click(form, "button10");
            Assert.Equal("Stop monitoring", Ui.Run(() => Ui.Field<Button>(form, "button10").Text));

            File.Copy(recording, Path.Combine(watch, "new.hex"));
            File.Copy(recording, Path.Combine(watch, "dup.hex"));
            File.WriteAllText(Path.Combine(watch, "broken.hex"), "not a logger recording");
            Func<string> log = () => Ui.Field<RichTextBox>(form, "automaticExportStatus").Text;
            // The test waits up to 30 seconds for all three outcomes in the status log; dup.hex
            // only has to have reached its check.
            Ui.WaitFor(() => log().Contains("new.hex: finished.") && log().Contains("broken.hex: HEX validation failed") && log().Contains("dup.hex: Checking"), 30);

            string[] imu = File.ReadAllLines(Path.Combine(exportDir, "new.IMU.csv"));
            Assert.Equal("Date, Time, Milliseconds, Acceleration X [raw], Acceleration Y [raw], Acceleration Z [raw]", imu[0]);
            Assert.Equal(Count(form, "DSNlist") + 1, imu.Length);
            Assert.True(File.ReadAllLines(Path.Combine(exportDir, "new.GPS.csv")).Length > 100);
            Assert.Contains("Output already exists: dup.GPS.csv. No files overwritten.", log());
            Assert.Equal("kept", File.ReadAllText(Path.Combine(exportDir, "dup.GPS.csv")));
            // The sorted listing shows that old.hex and broken.hex produced nothing, and that
            // dup.hex wrote none of its other outputs either.
            Assert.Equal(new[] { "dup.GPS.csv", "new.GPS.csv", "new.IMU.csv", "new.PT100.csv" },
                Directory.GetFiles(exportDir).Select(Path.GetFileName).OrderBy(n => n));
            // Failures in this mode go to the status log only, never to message boxes.
            Assert.Empty(Ui.Messages);

            // The third item of the status box's context menu copies the log to the clipboard.
            Ui.Run(() => Ui.Field<RichTextBox>(form, "automaticExportStatus").ContextMenuStrip.Items[2].PerformClick());
            Assert.Contains("new.hex: finished.", Ui.Run(() => Clipboard.GetText()));
            Ui.Click(form, "button10");
            Assert.EndsWith("Monitoring stopped.\n", log());
            // Monitoring started again ends with the form.
            Ui.Click(form, "button10");
            Ui.Close(form);
            Assert.False(Ui.Run(() => Ui.Field<Timer>(form, "automaticExportTimer").Enabled || Ui.Field(form, "automaticExportCancellation") != null));
        }
    }
}
