/*
 * Drives the main form end to end through its private controls. Each test opens Form1 on a fresh
 * folder, steers it through Ui helpers, then checks control text, chart points, map routes and
 * files on disk. Analyse and CreateMapAndGraphs start the two analysis jobs and wait until the
 * form's private running flag clears, so every assertion after them sees a finished run. Raise
 * fires protected input handlers by reflection. SharedView checks that the velocity, G-vector and
 * temperature charts keep one view. Settings, PATH and checkboxes changed by a test are put back
 * in finally blocks, because they outlive the form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Chart = System.Windows.Forms.DataVisualization.Charting.Chart;
using GMap.NET.WindowsForms;
using Xunit;

namespace PelvaNix.Tests
{
    /// <summary>
    /// The analysis jobs: single-file check, Create Map &amp; Graphs, checkpoints,
    /// exploring the results (map, charts) and the help links.
    /// </summary>
    public class AnalysisTests
    {
        /// <summary>
        /// Protected On... handlers are non-public instance methods, so Raise needs exactly these
        /// flags to find them by reflection.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        [Fact]
        public void SingleFileCheckShowsMetadataQualityChartsMapAndEvaluationForHexTxtAndCsv()
        {
            // Each test gets its own folder, so files written here, such as deviceorientations.xml
            // and the -dbg.txt output, cannot affect other tests.
            string dir = Ui.NewFolder();
            string hex = TestData.WriteLoggerHex(Path.Combine(dir, "a.hex"));
            string txt = TestData.WriteGpsTxt(Path.Combine(dir, "g.txt"));
            string csv = TestData.WriteReferenceCsv(Path.Combine(dir, "r.csv"));
            Form1 form = Ui.Open(dir);
            var version = Ui.Field<ComboBox>(form, "calculationVersionComboBox");
            // With Debug on, the analysis writes hex + "-dbg.txt" (checked below) and fills the
            // debug text box. Both this checkbox and the version index are saved tool settings, so
            // the finally block restores them.
            Ui.Run(() => Ui.Field<CheckBox>(form, "DebugONOFF").Checked = true);
            // Index 0 selects the calculation version whose name SysLog reports below.
            Ui.Run(() => version.SelectedIndex = 0);
            try
            {
                Analyse(form, hex);
                // The chosen path is kept both in the FileToOpen box and in the LastOpenedFile
                // setting.
                Assert.Equal(hex, Text(form, "FileToOpen"));
                Assert.Equal(hex, Ui.Setting("LastOpenedFile"));
                Assert.Contains("Firmware: 5.02", Text(form, "singleFileVersionsTextBox"));
                Assert.Contains("Abtastrate: 100 Hz", Text(form, "singleFileImuTextBox"));
                Assert.Contains("MAX31865", Text(form, "singleFilePt100TextBox"));
                Assert.Contains("Datensätze: 1190", Text(form, "singleFileAnalogTextBox"));
                Assert.Contains("Logger ID: LOG-0042", Text(form, "singleFileDwoTextBox"));
                Assert.Contains("ANTSTATUS=OK", Text(form, "singleFileDebugTextBox"));
                // The counts use "N0" in the current culture, so 1195 reads "1,195" in en-US and
                // "1.195" in de-DE. Building the expected text the same way keeps the check
                // independent of culture.
                Assert.Equal(1195.ToString("N0"), Text(form, "GPScounts"));
                Assert.Equal(55.ToString("N0"), Text(form, "GPScountNoFix"));
                Assert.Equal(11950.ToString("N0"), Text(form, "IMUcounts"));
                Assert.Equal("0", Text(form, "GNSSgap"));
                Assert.Equal(1.8.ToString("N1"), Text(form, "GNSSdistance"));
                Assert.Equal(25.4.ToString("F1"), Text(form, "PT1average"));
                Assert.Equal(5.02.ToString("F2"), Text(form, "LoggerFWVersion"));
                Assert.Equal("Pass", Text(form, "QSPass"));
                Assert.Contains("Calc Version 10/2026 (Garlera)", Text(form, "SysLog"));
                // The debug file sits next to the recording, with "-dbg.txt" appended to the full
                // name including ".hex".
                Assert.True(File.Exists(hex + "-dbg.txt"));
                foreach (string chart in new[] { "ChartPT1list", "ChartAnalog", "ChartVlist", "ChartVhisto", "ChartDSN", "ChartIMUlat", "ChartIMUlong" })
                {
                    Assert.True(Points(form, chart) > 0, chart + " has no points");
                }
                // sampleCount and dataCaption are private fields of the two acceleration controls,
                // read by reflection. The caption is the analysed file's name without its folder.
                Assert.True(Ui.Run(() => (int)Ui.Field(Ui.Field(form, "accelerationHeatmapControl"), "sampleCount")) > 0);
                Assert.Equal("a.hex", Ui.Run(() => (string)Ui.Field(Ui.Field(form, "accelerationSectionPlotControl"), "dataCaption")));
                // Only the analysed file and the recalculated total are expected. EvaluationRows
                // has already dropped the Limit and Tolerance rows.
                Assert.Equal(new[] { "a.hex", "Total (recalculated)" }, EvaluationRows(form));
                Assert.True(RoutePoints(form) > 1);

                // The detected orientation goes to the analysed file's vehicle; another vehicle's row stays as set.
                string orientations = Path.Combine(dir, "deviceorientations.xml");
                // The first analysis has written VEH-07's detected axes into the folder's
                // orientation file.
                Assert.Contains("VehicleId=\"VEH-07\" Longitudinal=\"-X\" Lateral=\"-Y\"", File.ReadAllText(orientations));
                Ui.Run(() =>
                {
                    // The orientation grid sits on tabPage4 of the Devices tab, which is selected
                    // first so the grid is shown before the edit.
                    Ui.Field<TabControl>(form, "MainTabs").SelectedTab = Ui.Field<TabPage>(form, "Devices");
                    Ui.Field<TabControl>(form, "tabControl2").SelectedTab = Ui.Field<TabPage>(form, "tabPage4");
                    var grid = Ui.Field<DataGridView>(form, "deviceOrientationGrid");
                    // Cells[1] is the longitudinal column. BeginEdit and EndEdit commit the value
                    // the way typing does, so the grid raises its end-edit event.
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[0].Value == "VEH-07").Cells[1];
                    grid.BeginEdit(true);
                    // The hand-set value "X" replaces the detected "-X" for VEH-07 only.
                    grid.EditingControl.Text = "X";
                    grid.EndEdit();
                });
                // This second recording is 60 seconds from VEH-11. Its detected axes get a new
                // row, while VEH-07 keeps the hand-set "X" instead of being overwritten.
                Analyse(form, TestData.WriteLoggerHex(Path.Combine(dir, "other.hex"), vehicle: "VEH-11", seconds: 60));
                Assert.Contains("VehicleId=\"VEH-07\" Longitudinal=\"X\" Lateral=\"-Y\"", File.ReadAllText(orientations));
                Assert.Contains("VehicleId=\"VEH-11\" Longitudinal=\"-X\" Lateral=\"-Y\"", File.ReadAllText(orientations));

                // A GNSS text log carries only GPS data, so the checks are the GPS count, the
                // speed chart and the route.
                Analyse(form, txt);
                Assert.Equal(1200.ToString("N0"), Text(form, "GPScounts"));
                Assert.True(Points(form, "ChartVlist") > 0 && RoutePoints(form) > 1);
                Assert.Equal(new[] { "g.txt", "Total (recalculated)" }, EvaluationRows(form));

                Analyse(form, csv);
                // The reference CSV holds speed values without positions. SysLog reports its
                // count, the map ends with no overlays, and the speed chart and evaluation row are
                // still filled.
                Assert.StartsWith("Referenzdaten CSV: 600 Messwerte", Text(form, "SysLog"));
                Assert.StartsWith("CSV-Referenzdaten", Text(form, "singleFileVersionsTextBox"));
                Assert.True(Points(form, "ChartVlist") > 0);
                Assert.Equal(0, Ui.Run(() => Ui.Field<GMapControl>(form, "gmap").Overlays.Count));
                Assert.Equal(new[] { "r.csv", "Total (recalculated)" }, EvaluationRows(form));
                // None of the three analyses opened a message box.
                Assert.Empty(Ui.Messages);
            }
            finally
            {
                // Restores the debug setting and calculation version changed at the start, even
                // when an assertion fails.
                Ui.Run(() => Ui.Field<CheckBox>(form, "DebugONOFF").Checked = false);
                Ui.Run(() => version.SelectedIndex = 1);
                Ui.Close(form);
            }
        }

        [Fact]
        public void SingleFileCheckRefusesSmallMissingAndUnreadableFilesWithTheCodesMessages()
        {
            string dir = Ui.NewFolder();
            string small = Path.Combine(dir, "small.hex");
            // 50,000 zero bytes is below the 100,000-byte minimum named in the first expected
            // message, so the file is refused by size alone.
            File.WriteAllBytes(small, new byte[50000]);
            string gone = TestData.WriteGpsTxt(Path.Combine(dir, "gone.txt"));
            string bad = Path.Combine(dir, "bad.csv");
            // The header "speed;course" is not the one the CSV reader expects, which produces the
            // third message.
            File.WriteAllText(bad, "speed;course\n1;2\n");
            Form1 form = Ui.Open(dir);
            // Index 1 is the single-file tab, where analyseSingleFileButton lives.
            Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedIndex = 1);

            Ui.Call(form, "SelectSingleFile", small);
            Ui.Click(form, "analyseSingleFileButton");
            Ui.Call(form, "SelectSingleFile", gone);
            // The file is selected while it exists and deleted only afterwards, so the refusal
            // must come from the check made when the analysis starts.
            File.Delete(gone);
            Ui.Click(form, "analyseSingleFileButton");
            Analyse(form, bad);

            // Waits for all three refusals. Their order in Ui.Messages follows the attempts: too
            // small, missing, bad CSV header.
            Ui.WaitFor(() => Ui.Messages.Count == 3);
            Assert.Equal("Es werden nur Dateien mit mehr als 100 kByte (100.000 Byte) geladen.", Ui.Messages[0]);
            Assert.Equal("Bitte eine vorhandene Logdatei auswählen.", Ui.Messages[1]);
            Assert.StartsWith("CSV-Kopf erwartet", Ui.Messages[2]);
            // The CSV error also goes to SysLog with "ERROR: " in front.
            Assert.Equal("ERROR: " + Ui.Messages[2], Text(form, "SysLog"));
            // After a failed analysis the IMU box says the analysis failed, and the button and
            // tabs are enabled again, so another run can start.
            Assert.Equal("Analyse fehlgeschlagen.", Text(form, "singleFileImuTextBox"));
            Assert.True(Ui.Run(() => Ui.Field<Button>(form, "analyseSingleFileButton").Enabled && Ui.Field<TabControl>(form, "MainTabs").Enabled));
            Ui.Close(form);
        }

        [Fact]
        public void CreateMapAndGraphsAnalysesTheTickedRecordingsTogetherAndStopCancelsARun()
        {
            string dir = Ui.NewFolder();
            TestData.WriteLoggerHex(Path.Combine(dir, "a.hex"));
            // The second recording starts on a later day, which the date zoom combo reflects
            // below.
            TestData.WriteLoggerHex(Path.Combine(dir, "b.hex"), startUtc: new DateTime(2025, 6, 18, 8, 0, 0, DateTimeKind.Utc));
            Form1 form = Ui.Open(dir);
            // Records every text the status label shows, so the first and last status of the run
            // can be checked after it ends.
            var statuses = new List<string>();
            Ui.Run(() =>
            {
                Label label = Ui.Field<Label>(form, "CurrentScanFileLabel");
                label.TextChanged += (s, e) => statuses.Add(label.Text);
            });

            CreateMapAndGraphs(form);

            // The run starts at import, 0 of 2 files, 0 %, and ends at 2 of 2, 100 %, with the
            // progress bar at 1000.
            Assert.Equal("Import · 0/2 Dateien · 0%", statuses.First());
            Assert.Equal("Analyse abgeschlossen · 2/2 Dateien · 100%", statuses.Last());
            Assert.Equal(1000, Ui.Run(() => Ui.Field<ProgressBar>(form, "progressBar1").Value));
            // A finished run switches to the Route map tab.
            Assert.Equal("Route map", Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedTab.Text));
            Assert.Equal(new[] { "a.hex", "b.hex", "Total (recalculated)" }, EvaluationRows(form));
            Assert.Equal(3.6.ToString("N1") + " km", Ui.Run(() => Ui.Field<EvaluationTableControl>(form, "evaluationTableControl").TotalDistanceText));
            Assert.True(RoutePoints(form) > 1);
            // Items.Count - 1 is 2, so the combo holds one entry more than the two recording days.
            Assert.Equal(2, Ui.Run(() => Ui.Field<ComboBox>(form, "velocityDateZoomComboBox").Items.Count - 1));
            Assert.Contains("VehicleId=\"VEH-07\" Longitudinal=\"-X\" Lateral=\"-Y\"", File.ReadAllText(Path.Combine(dir, "deviceorientations.xml")));
            // The button is enabled again after the run, which the stop check below depends on.
            Assert.True(Ui.Run(() => Ui.Field<Button>(form, "createDataSetMapButton").Enabled));

            // Stop during a run: the click is handled at the next stage boundary.
            Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedIndex = 0);
            Ui.Click(form, "createDataSetMapButton");
            Ui.Click(form, "StopScanButton");
            // Waits on the private running flag instead of a fixed delay.
            Ui.WaitFor(() => !(bool)Ui.Field(form, "isMapGraphGenerationRunning"));
            Assert.StartsWith("Analyse abgebrochen", Text(form, "CurrentScanFileLabel"));
            Assert.True(Ui.Run(() => Ui.Field<Button>(form, "createDataSetMapButton").Enabled && !Ui.Field<Button>(form, "StopScanButton").Enabled));
            // A cancelled run stays on the Data Set tab instead of moving to the map.
            Assert.Equal("Data Set", Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedTab.Text));
            Assert.Empty(Ui.Messages);
            Ui.Close(form);
        }

        [Fact]
        public void CheckpointsAreSavedLoadedAutoLoadedAndCheckedAfterCreateMapAndGraphs()
        {
            string dir = Ui.NewFolder();
            // Both recordings last 60 seconds, and b.hex is shifted 2200 metres north, away from
            // the Start checkpoint.
            TestData.WriteLoggerHex(Path.Combine(dir, "a.hex"), seconds: 60);
            TestData.WriteLoggerHex(Path.Combine(dir, "b.hex"), seconds: 60, northMetres: 2200);
            string file = Path.Combine(dir, "cp.xml");
            Form1 form = Ui.Open(dir);
            var tabs = Ui.Field<TabControl>(form, "MainTabs");
            // Index 5 holds the checkpoint editor. Each line there is "name, latitude, longitude".
            Ui.Run(() => tabs.SelectedIndex = 5);
            Ui.Run(() => Ui.Field<RichTextBox>(form, "richTextBox1").Text = "Start, 52.3921, 9.7105\nFar away, 52.5, 9.9\n");
            // The dialog answer is queued before the click, so button2 saves to cp.xml without
            // user input. LastCheckpointDir then holds the whole file path.
            Ui.AnswerFileDialog(file);
            Ui.Click(form, "button2");
            Assert.Equal(file, Ui.Setting("LastCheckpointDir"));
            // The list is stored as the RichTextBox's RTF inside a CDATA Content element.
            Assert.Contains("<Content><![CDATA[{\\rtf", File.ReadAllText(file));

            // The editor is cleared before button1 loads cp.xml, so the run below uses the loaded
            // list and not leftover text.
            Ui.Run(() => Ui.Field<RichTextBox>(form, "richTextBox1").Text = "");
            Ui.AnswerFileDialog(file);
            Ui.Click(form, "button1");
            CreateMapAndGraphs(form, "a.hex");
            // Start lies on a.hex's route, 0 m away, and passes. Far away is never reached, so
            // QSCheck is Fail as soon as one checkpoint fails.
            Assert.Equal("Start OK (0 m) \nFar away FAIL\n", Text(form, "SysLog"));
            Assert.Equal("Fail", Text(form, "QSCheck"));

            // The same list against the recording 2.2 km north: Start was not reached in this run.
            CreateMapAndGraphs(form, "b.hex");
            // SysLog keeps the earlier run's text. It ends with that run's "Far away FAIL" line,
            // followed by this run's two FAIL lines.
            Assert.EndsWith("FAIL\nStart FAIL\nFar away FAIL\n", Text(form, "SysLog"));
            Assert.Equal("Fail", Text(form, "QSCheck"));
            // checkBox1 is the CfgLoadCheckpoints setting. It is saved on close, so the reopened
            // form loads the last checkpoint file by itself.
            Ui.Run(() => Ui.Field<CheckBox>(form, "checkBox1").Checked = true);
            Ui.Close(form);

            try
            {
                form = Ui.Open(dir);
                Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedIndex = 5);
                Assert.StartsWith("Start, 52.3921, 9.7105\nFar away, 52.5, 9.9", Text(form, "richTextBox1"));
                // The loaded text is parsed into two coordinates, one per line.
                Assert.Equal(2, Ui.Run(() => ((IList)Ui.Field(form, "gpsCoordinates")).Count));
                Assert.Empty(Ui.Messages);
            }
            finally
            {
                // Reset here because the setting persists beyond this test.
                Ui.Run(() => Ui.Field<CheckBox>(form, "checkBox1").Checked = false);
                Ui.Close(form);
            }
        }

        [Fact]
        public void ExploringShowsRouteTooltipsColoursAndKeepsZoomDateFilterAndPopupOnOneTimeRange()
        {
            string dir = Ui.NewFolder();
            TestData.WriteLoggerHex(Path.Combine(dir, "a.hex"), seconds: 60);
            TestData.WriteLoggerHex(Path.Combine(dir, "b.hex"), seconds: 60, startUtc: new DateTime(2025, 6, 18, 8, 0, 0, DateTimeKind.Utc));
            Form1 form = Ui.Open(dir);
            // Maximised so the map and charts are large enough for the pixel positions used below.
            Ui.Run(() => form.WindowState = FormWindowState.Maximized);
            CreateMapAndGraphs(form);
            var tabs = Ui.Field<TabControl>(form, "MainTabs");
            var gmap = Ui.Field<GMapControl>(form, "gmap");

            // Hover: the pointer on the route shows the nearest sample's values.
            Point onRoute = Ui.Run(() =>
            {
                var fixes = (IList)Ui.Field(form, "GPSposList");
                // A fix three-eighths of the way through the list lies inside the route, away from
                // its ends.
                object fix = fixes[fixes.Count * 3 / 8];
                var local = gmap.FromLatLngToLocal(new GMap.NET.PointLatLng((double)Ui.Field(fix, "latpos"), (double)Ui.Field(fix, "lonpos")));
                // The cursor is placed at the map's top-left first and then moved onto the route,
                // so the map sees the pointer move onto the route.
                Cursor.Position = gmap.PointToScreen(Point.Empty);
                return gmap.PointToScreen(new Point((int)local.X, (int)local.Y));
            });
            Ui.Run(() => Cursor.Position = onRoute);
            // tooltip_window is the map tooltip's private window, read by reflection. The wait
            // allows time for it to appear with values.
            var tooltip = (Control)Ui.Field(Ui.Field(form, "mapRouteToolTip"), "tooltip_window");
            Ui.WaitFor(() => tooltip.Visible && tooltip.Text.Contains("Speed:"), 10);
            // "\r" is removed so one pattern matches either line ending. The speed has at least
            // two digits and the temperature is in the twenties.
            Assert.Matches(@"^Datum: 1[78]\.06\.2025\nUhrzeit: \d\d:\d\d:\d\d\.\d+\nAcc X: \S+ g\nAcc Y: \S+ g\nAcc Z: \S+ g\nSpeed: [1-9]\d\S\d km/h\nTemperatur: 2\d\S\d C$", Ui.Run(() => tooltip.Text.Replace("\r", "")));

            // Route colour: the next drawing of the route (the next visit of the tab) uses it.
            Ui.Run(() => Ui.Field<ComboBox>(form, "MapItemColor").SelectedItem = "Speed");
            // The new colour mode takes effect only when the route is drawn again, which happens
            // when the user leaves and then returns to the map tab at index 2.
            Ui.Run(() => tabs.SelectedIndex = 3);
            Ui.Run(() => tabs.SelectedIndex = 2);
            // Speed colouring gives the route more than one stroke colour, and the legend panel is
            // shown with it.
            Assert.True(Ui.Run(() => gmap.Overlays.SelectMany(o => o.Routes).Select(r => r.Stroke.Color).Distinct().Count()) > 1);
            Assert.True(Ui.Run(() => Ui.Field<Panel>(form, "mapRouteLegendPanel").Visible));

            // Velocity chart: drag zoom, reset and the day filter apply to all three time charts.
            Ui.Run(() => tabs.SelectedIndex = 3);
            var velocity = Ui.Field<Chart>(form, "ChartVlist");
            // Refresh lays the chart out before its size is turned into pixel positions.
            Ui.Run(() => velocity.Refresh());
            // The drag runs from one third to one half of the width, at mid height.
            int y = Ui.Run(() => velocity.Height / 2), x1 = Ui.Run(() => velocity.Width / 3), x2 = Ui.Run(() => velocity.Width / 2);
            // Down, Move and Up with a shift in position make a drag zoom. The trailing Click must
            // not open the sample popup, as asserted below.
            Raise(velocity, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y, 0));
            Raise(velocity, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x2, y, 0));
            Raise(velocity, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x2, y, 0));
            Raise(velocity, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x2, y, 0));
            // AxisX Minimum and Maximum give the full range, while SharedView reads the ScaleView,
            // the zoomed window.
            double[] full = Ui.Run(() => new[] { velocity.ChartAreas[0].AxisX.Minimum, velocity.ChartAreas[0].AxisX.Maximum });
            double[] zoomed = SharedView(form);
            Assert.True(zoomed[0] > full[0] && zoomed[1] < full[1]);
            Assert.False(Ui.Run(() => Ui.Field<Panel>(form, "velocitySelectionPopupPanel").Visible));
            // Reset returns all three charts to the full range.
            Ui.Run(() => Ui.Field<Button>(form, "velocityResetZoomButton").PerformClick());
            Assert.Equal(full, SharedView(form));
            // Choosing index 2 in the temperature chart's date combo limits all three charts to
            // that day and also selects index 2 in the velocity combo.
            Ui.Run(() => Ui.Field<ComboBox>(form, "temperatureDateZoomComboBox").SelectedIndex = 2);
            double[] day = SharedView(form);
            // Axis values are OLE Automation dates, so the view must lie between the start of that
            // day and the next.
            Assert.True(day[0] >= new DateTime(2025, 6, 18).ToOADate() && day[1] < new DateTime(2025, 6, 19).ToOADate());
            Assert.Equal(2, Ui.Run(() => Ui.Field<ComboBox>(form, "velocityDateZoomComboBox").SelectedIndex));

            // A click shows the sample popup; a click on the popup zooms the map there with a marker.
            int x3 = Ui.Run(() => velocity.Width / 2);
            Raise(velocity, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x3, y, 0));
            Raise(velocity, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x3, y, 0));
            Raise(velocity, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, x3, y, 0));
            Assert.True(Ui.Run(() => Ui.Field<Panel>(form, "velocitySelectionPopupPanel").Visible));
            // The popup label separates its lines with "\r\n".
            Assert.Matches(@"^Datum: 18\.06\.2025\r\nUhrzeit: \S+\r\nVelocity: \S+ km/h$", Text(form, "velocitySelectionPopupLabel"));
            // A click on the popup label moves to Route map at zoom 16, centred on a marker in the
            // "velocity-selection" overlay whose tooltip carries the time.
            Raise(Ui.Field<Label>(form, "velocitySelectionPopupLabel"), "OnClick", EventArgs.Empty);
            Assert.Equal("Route map", Ui.Run(() => tabs.SelectedTab.Text));
            Assert.Equal(16, Ui.Run(() => gmap.Zoom));
            Assert.True(Ui.Run(() =>
            {
                GMapMarker marker = gmap.Overlays.Single(o => o.Id == "velocity-selection").Markers.Single();
                return marker.Position.Equals(gmap.Position) && marker.ToolTipText.Contains("Uhrzeit:");
            }));
            Assert.Empty(Ui.Messages);
            Ui.Close(form);
        }

        [Fact]
        public void HelpLinksHandTheirUrlToXdgOpenAndShowTheCodesMessageWhenItIsMissing()
        {
            string opener = Ui.NewFolder(), emptyPath = Ui.NewFolder(), log = Path.Combine(opener, "opened.txt");
            // The script appends its first argument to opened.txt, so each opened link adds one
            // line.
            File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"" + log + "\"\n");
            // The script must be executable to be found and run through PATH.
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(opener, "xdg-open") + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            string[] links = { "linkhelp", "LinkHelpCheck", "linkLabel1" };
            Form1 form = Ui.Open(Ui.NewFolder());
            try
            {
                // In the first pass the opener folder precedes the usual PATH, so every link
                // reaches the script. In the second pass PATH is only the empty folder, so no
                // opener is found and every link should end in an error message.
                foreach (string folder in new[] { opener + Path.PathSeparator + path, emptyPath })
                {
                    Environment.SetEnvironmentVariable("PATH", folder);
                    foreach (string link in links)
                    {
                        LinkLabel label = Ui.Field<LinkLabel>(form, link);
                        // LinkClicked is raised with the label's first link, as a click would
                        // raise it.
                        Raise(label, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(label.Links[0]));
                    }
                }
            }
            finally
            {
                // PATH is process-wide, so it is restored even if a raise throws.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // Three logged lines come from the first pass and three messages from the second, so
            // the test waits for both counts.
            Ui.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == 3 && Ui.Messages.Count == 3, 10);
            // linkLabel1's URL is its own text.
            Assert.Equal(new[] { "https://docs.example/user-guide", "https://docs.example/user-guide#checkpoints", Text(form, "linkLabel1") }.OrderBy(url => url),
                File.ReadAllLines(log).OrderBy(url => url)); // the three openers run side by side
            Assert.All(Ui.Messages, message => Assert.StartsWith("Fehler beim Öffnen des Links: ", message));
            Ui.Close(form);
        }

        /// <summary>Picks the file with "Open..." (its dialog answered) and clicks "Analyse file".</summary>
        private static void Analyse(Form1 form, string path)
        {
            // Index 1 is the single-file tab.
            Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedIndex = 1);
            // The answer is queued before the click, so the dialog opened by OpenHex returns this
            // path.
            Ui.AnswerFileDialog(path);
            Ui.Click(form, "OpenHex");
            Ui.Click(form, "analyseSingleFileButton");
            // Waits on the running flag, so the caller reads the results of a finished analysis.
            Ui.WaitFor(() => !(bool)Ui.Field(form, "isSingleFileAnalysisRunning"));
        }

        /// <summary>Ticks every recording in the data-set tree, or only the named one, and clicks "Create Map &amp; Graphs".</summary>
        private static void CreateMapAndGraphs(Form1 form, string only = null)
        {
            var tree = Ui.Field<TreeView>(form, "dataSetTreeView");
            // Index 0 is the Data Set tab. The wait allows the tree to be filled before any
            // ticking.
            Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedIndex = 0);
            Ui.WaitFor(() => tree.Nodes.Count > 0);
            // Ticks each child of the first root node: all of them when only is null, otherwise
            // just the one whose text equals only. The rest are unticked, so an earlier call's
            // ticks do not carry over.
            Ui.Run(() => tree.Nodes[0].Nodes.Cast<TreeNode>().ToList().ForEach(node => node.Checked = only == null || node.Text == only));
            Ui.Click(form, "createDataSetMapButton");
            // Returns only after the run has finished or stopped.
            Ui.WaitFor(() => !(bool)Ui.Field(form, "isMapGraphGenerationRunning"));
        }

        /// <summary>Raises a control's input event through its protected On... method, as Windows Forms does.</summary>
        private static void Raise(Control control, string method, EventArgs args) =>
            Ui.Run(() => control.GetType().GetMethod(method, Private, null, new[] { args.GetType() }, null).Invoke(control, new object[] { args }));

        /// <summary>
        /// Reads any control's Text by its field name.
        /// </summary>
        private static string Text(Form1 form, string control) => Ui.Run(() => Ui.Field<Control>(form, control).Text);

        /// <summary>
        /// Sums points over every series, so a chart counts as drawn if any of its series has
        /// points.
        /// </summary>
        private static int Points(Form1 form, string chart) => Ui.Run(() => Ui.Field<Chart>(form, chart).Series.Sum(s => s.Points.Count));

        /// <summary>
        /// Sums the points of every route in every overlay.
        /// </summary>
        private static int RoutePoints(Form1 form) => Ui.Run(() => Ui.Field<GMapControl>(form, "gmap").Overlays.SelectMany(o => o.Routes).Sum(r => r.Points.Count));

        /// <summary>The labelled rows of the evaluation table below "Limit" and "Tolerance".</summary>
        private static string[] EvaluationRows(Form1 form) => Ui.Run(() =>
            Ui.Field<DataGridView>(Ui.Field(form, "evaluationTableControl"), "grid").Rows.Cast<DataGridViewRow>()
                .Select(row => Convert.ToString(row.Cells[0].Value))
                .Where(name => name.Length > 0 && name != "Limit" && name != "Tolerance" && !name.StartsWith("Total (recalculated) ", StringComparison.Ordinal))
                .Distinct()
                .ToArray());

        /// <summary>The view of the velocity chart, after checking that the G-vector and temperature charts show the same.</summary>
        private static double[] SharedView(Form1 form) => Ui.Run(() =>
        {
            // These are the velocity, G-vector and temperature charts, in that order.
            double[][] views = new[] { "ChartVlist", "ChartDSN", "ChartPT1list" }
                .Select(name => Ui.Field<Chart>(form, name).ChartAreas[0].AxisX.ScaleView)
                .Select(view => new[] { view.ViewMinimum, view.ViewMaximum })
                .ToArray();
            // Each view must equal the first one, which proves that zoom, reset and the day filter
            // reach all three charts.
            Assert.All(views, view => Assert.Equal(views[0], view));
            return views[0];
        });
    }
}
