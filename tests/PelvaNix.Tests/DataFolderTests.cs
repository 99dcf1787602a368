/*
 * Checks how the form loads, scans and saves a data folder: recordings, dataoverview.xml,
 * dataset-overrides.xml, deviceorientations.xml, the per-recording -info.xml files and the user
 * settings. Each test builds a folder with Recordings and, where needed, WriteFolderFiles. It then
 * opens the form, acts through buttons, tree ticks and grid edits, and reads the bound lists, grid
 * cells and XML files. Many tests close and reopen the form, since saving on close and loading on
 * start are what they check. Changed settings are restored in finally blocks so that later tests
 * see the same user.config.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace PelvaNix.Tests
{
    /// <summary>Data folder, overview scan, data sets, tool settings and closing, each from the program's start.</summary>
    public class DataFolderTests
    {
        /// <summary>A data folder with a logger recording (VEH-07) and a GNSS text log.</summary>
        private static string Recordings()
        {
            string dir = Ui.NewFolder();
            // The recording and the GNSS log are placed in two subfolders, trip and gps.
            TestData.WriteLoggerHex(Path.Combine(dir, "trip", "run1.hex"));
            TestData.WriteGpsTxt(Path.Combine(dir, "gps", "rec1.txt"));
            return dir;
        }

        /// <summary>
        /// This is the live list the overview is bound to.
        /// </summary>
        private static BindingList<DataOverview> Overview(Form1 form) => Ui.Field<BindingList<DataOverview>>(form, "dataoverviewlist");

        /// <summary>
        /// Matches by file name only and treats a null Dateipfad as "". It returns null when no row
        /// matches, which the stopped scan relies on, and throws if two rows share the name.
        /// </summary>
        private static DataOverview Row(Form1 form, string fileName) =>
            Ui.Run(() => Overview(form).SingleOrDefault(d => Path.GetFileName(d.Dateipfad ?? "") == fileName));

        private static DataOverview InfoFile(string path)
        {
            // An info file deserialises as a DataOverview, the same type as an overview row, so
            // its fields compare directly.
            using (var stream = File.OpenRead(path))
            {
                return (DataOverview)new XmlSerializer(typeof(DataOverview)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Settings.Default is reached by reflection. Through ApplicationSettingsBase its values
        /// are read and written by name, and Reload and Save go through user.config.
        /// </summary>
        private static ApplicationSettingsBase Settings() =>
            (ApplicationSettingsBase)typeof(Form1).Assembly.GetType("PelvaNix.Properties.Settings").GetProperty("Default").GetValue(null);

        private static T Control<T>(Form1 form, string field) where T : class => Ui.Field<T>(form, field);

        /// <summary>Types into a grid cell and commits it, as the user does (raises CellEndEdit).</summary>
        private static void Edit(DataGridView grid, int row, string column, string text) => Ui.Run(() =>
        {
            // CurrentCell is set first so BeginEdit opens that cell.
            grid.CurrentCell = grid.Rows[row].Cells[column];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            // EndEdit commits the value and raises CellEndEdit, where the form saves the change.
            grid.EndEdit();
        });

        /// <summary>Overview (TP-1, VEH-07, notes "wet"), override (driver DRV-99) and orientation (VEH-07 -X -Y) of run1.hex.</summary>
        private static void WriteFolderFiles(string dir)
        {
            // The overview stores the recording's absolute path.
            string hex = Path.Combine(dir, "trip", "run1.hex");
            // The overview names DRV-12 as driver, but the override gives DRV-99 for the same
            // file. The tests expect DRV-99, so the override wins over the overview.
            File.WriteAllText(Path.Combine(dir, "dataoverview.xml"),
                "<DataOverviewFile Version=\"2.6\"><DataOverview><Version>2.6</Version><Job>TP-1</Job><VehicleId>VEH-07</VehicleId>" +
                "<Driver>DRV-12</Driver><Dateipfad>" + hex + "</Dateipfad><Notes>wet</Notes></DataOverview></DataOverviewFile>");
            // The override's FilePath is relative to the data folder.
            File.WriteAllText(Path.Combine(dir, "dataset-overrides.xml"),
                "<DataSetOverrides Version=\"1.0\"><Override FilePath=\"" + Path.Combine("trip", "run1.hex") + "\" Driver=\"DRV-99\" /></DataSetOverrides>");
            // Orientation for VEH-07 is preset to -X and -Y.
            File.WriteAllText(Path.Combine(dir, "deviceorientations.xml"),
                "<DeviceOrientations Version=\"1.0\"><DeviceOrientation VehicleId=\"VEH-07\" Longitudinal=\"-X\" Lateral=\"-Y\" Notes=\"\" /></DeviceOrientations>");
        }

        private static string[] Children(TreeNode node) => node.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();

        [Fact]
        public void StartShowsTheDataFolderAndLoadsOverviewOverridesAndOrientations()
        {
            // For a folder that does not exist, the path box turns MistyRose and the form opens on
            // Tool Settings.
            Form1 form = Ui.Open(Path.Combine(Ui.NewFolder(), "missing"));
            Assert.Equal(Color.MistyRose, Ui.Run(() => Control<TextBox>(form, "datastoragepath").BackColor));
            Assert.Equal("Tool Settings", Ui.Run(() => Control<TabControl>(form, "MainTabs").SelectedTab.Text));
            Ui.Close(form);

            string dir = Recordings();
            // An existing folder turns the path box LightGreen.
            form = Ui.Open(dir);
            Assert.Equal(Color.LightGreen, Ui.Run(() => Control<TextBox>(form, "datastoragepath").BackColor));
            // With no overview file present, the form ends up with one row whose job is "Demo Job"
            // and writes that row to dataoverview.xml.
            Assert.Equal("Demo Job", Ui.Run(() => Overview(form).Single().Job));
            Assert.Contains("<Job>Demo Job</Job>", File.ReadAllText(Path.Combine(dir, "dataoverview.xml")));
            Ui.Close(form);

            WriteFolderFiles(dir);
            // With the folder files present, the overview values load and the driver comes from
            // the override.
            form = Ui.Open(dir);
            DataOverview row = Row(form, "run1.hex");
            Assert.Equal(new[] { "TP-1", "VEH-07", "DRV-99", "wet" }, new[] { row.Job, row.VehicleId, row.Driver, row.Notes });
            // One orientation row is loaded, with the preset axes.
            Assert.Equal(new[] { "VEH-07 -X -Y" }, Ui.Run(() => Ui.Field<BindingList<DeviceOrientationRow>>(form, "deviceOrientationRows")
                .Select(r => r.VehicleId + " " + r.Longitudinal + " " + r.Lateral).ToArray()));
            Ui.Close(form);
        }

        [Fact]
        public void RestartBringsInTheChosenFoldersDataAndClosingKeepsItsFiles()
        {
            string dir = Recordings();
            WriteFolderFiles(dir);
            // The form starts on an unrelated empty folder first.
            Form1 form = Ui.Open(Ui.NewFolder());
            var tabs = Control<TabControl>(form, "MainTabs");
            Ui.Run(() => tabs.SelectedTab = Control<TabPage>(form, "ToolSettings"));
            // Typing the folder and clicking Restart loads its data without reopening the form.
            Ui.Run(() => Control<TextBox>(form, "datastoragepath").Text = dir);
            Ui.Click(form, "Restart");
            Ui.Run(() => tabs.SelectedTab = Control<TabPage>(form, "DataSet"));
            // Ticking the root fills dataSetGrid with run1.hex.
            Ui.Run(() => Control<TreeView>(form, "dataSetTreeView").Nodes[0].Checked = true);
            DataGridView grid = Control<DataGridView>(form, "dataSetGrid");
            Assert.Equal(new[] { "TP-1", "VEH-07", "DRV-99", "wet" }, Ui.Run(() =>
                new[] { "DataSetJob", "DataSetVehicleId", "DataSetDriver", "DataSetNotes" }.Select(c => (string)grid.Rows[0].Cells[c].Value).ToArray()));
            // Closing writes the three files back with the loaded values intact.
            Ui.Close(form);

            Assert.Contains("<Job>TP-1</Job>", File.ReadAllText(Path.Combine(dir, "dataoverview.xml")));
            Assert.Contains("Driver=\"DRV-99\"", File.ReadAllText(Path.Combine(dir, "dataset-overrides.xml")));
            Assert.Contains("VehicleId=\"VEH-07\" Longitudinal=\"-X\" Lateral=\"-Y\"", File.ReadAllText(Path.Combine(dir, "deviceorientations.xml")));
        }

        [Fact]
        public void ToolSettingsAreSavedAndReadBackAtTheNextStart()
        {
            ApplicationSettingsBase settings = Settings();
            // These settings are changed below, and before keeps their values for the finally
            // block.
            string[] names = { "DebugOut", "CfgShowGaps", "CfgLoadCheckpoints", "CalculationVersionIndex", "TemperatureSourceAuto", "TemperatureSourceMax", "TemperatureSourceAdc" };
            object[] before = names.Select(n => settings[n]).ToArray();
            string withOverview = Ui.NewFolder(), plain = Ui.NewFolder();
            // A minimal overview file is enough for the Restart button to appear for this folder.
            File.WriteAllText(Path.Combine(withOverview, "dataoverview.xml"), "<DataOverviewFile Version=\"2.6\" />");
            Form1 form = Ui.Open(Ui.NewFolder());
            try
            {
                Ui.Run(() => Control<TabControl>(form, "MainTabs").SelectedTab = Control<TabPage>(form, "ToolSettings"));
                TextBox path = Control<TextBox>(form, "datastoragepath");
                Button restart = Control<Button>(form, "Restart");
                // Restart is visible for the folder with dataoverview.xml and hidden for the plain
                // one.
                Ui.Run(() => path.Text = withOverview);
                Assert.True(Ui.Run(() => restart.Visible));
                Ui.Run(() => path.Text = plain);
                Assert.False(Ui.Run(() => restart.Visible));
                // A folder that does not exist turns the box MistyRose.
                Ui.Run(() => path.Text = plain + "-typo");
                Assert.Equal(Color.MistyRose, Ui.Run(() => path.BackColor));

                Ui.Run(() =>
                {
                    Control<CheckBox>(form, "DebugONOFF").Checked = true;
                    Control<CheckBox>(form, "ShowGaps").Checked = true;
                    Control<CheckBox>(form, "checkBox1").Checked = true;
                    Control<ComboBox>(form, "calculationVersionComboBox").SelectedIndex = 0;
                    Control<CheckBox>(form, "temperatureSourceAuto").Checked = false;
                    Control<CheckBox>(form, "temperatureSourceMax").Checked = false;
                    Control<CheckBox>(form, "temperatureSourceAdc").Checked = true;
                });
                // The max source checkbox stays enabled once Auto is unticked.
                Assert.True(Ui.Run(() => Control<CheckBox>(form, "temperatureSourceMax").Enabled));
                Ui.Close(form);

                settings.Reload();   // what the next start reads from user.config
                // The "-typo" path is not saved. DataDir holds plain, the last typed folder that
                // exists.
                Assert.Equal(plain, settings["DataDir"]);
                // The combo index is stored as the int 0, so the expected array boxes 0 and not a
                // string.
                Assert.Equal(new object[] { true, true, true, 0, false, false, true }, names.Select(n => settings[n]).ToArray());
                // The reopened form shows every saved value in its controls.
                form = Ui.Open(plain);
                Assert.Equal(new object[] { true, true, true, 0, false, false, true }, Ui.Run(() => new object[]
                {
                    Control<CheckBox>(form, "DebugONOFF").Checked, Control<CheckBox>(form, "ShowGaps").Checked, Control<CheckBox>(form, "checkBox1").Checked,
                    Control<ComboBox>(form, "calculationVersionComboBox").SelectedIndex, Control<CheckBox>(form, "temperatureSourceAuto").Checked,
                    Control<CheckBox>(form, "temperatureSourceMax").Checked, Control<CheckBox>(form, "temperatureSourceAdc").Checked
                }));
            }
            finally
            {
                Ui.Close(form);
                // Restoring and saving puts user.config back for other tests.
                for (int i = 0; i < names.Length; i++) settings[names[i]] = before[i];
                settings.Save();
            }
        }

        [Fact]
        public void ScanWritesOneRowPerRecordingAndReusesInfoFilesUnlessRemoveCacheOrReScan()
        {
            string dir = Recordings();
            // The info file lies next to its recording, named after the file with "-info.xml"
            // added.
            string info = Path.Combine(dir, "trip", "run1-info.xml");
            Form1 form = Ui.Open(dir);
            Ui.Run(() =>
            {
                // Both clicks are queued with BeginInvoke, so Stop is handled just after the scan
                // starts. The scan ends with a message that reading was stopped, and no row has
                // been added.
                form.BeginInvoke((Action)(() => Control<Button>(form, "scanAllDataSetButton").PerformClick()));
                form.BeginInvoke((Action)(() => Control<Button>(form, "StopScanButton").PerformClick()));
            });
            Ui.WaitFor(() => Ui.Messages.Contains("Das Einlesen der Daten wurde gestoppt."));
            Assert.Null(Row(form, "run1.hex"));
            // The Stop button is disabled again once the scan has ended.
            Assert.False(Ui.Run(() => Control<Button>(form, "StopScanButton").Enabled));

            // A full scan ends with a message that the update is complete.
            Ui.Click(form, "scanAllDataSetButton");
            Assert.Contains("Update abgeschlossen.", Ui.Messages);
            DataOverview hex = Row(form, "run1.hex"), txt = Row(form, "rec1.txt");
            // The hex row's fields, such as job, maximum speed, date and the 10.0 Hz GPS rate, are
            // read from the recording.
            Assert.Equal(new[] { "TP-2025-041", "VEH-07", "DRV-12", "81.2", "2025.06.17", "10.0" }, new[] { hex.Job, hex.VehicleId, hex.Driver, hex.VMax, hex.MeasDate, hex.GPShz });
            Assert.Equal(new[] { "B-3E9107C45B", "81.2", "2025.06.17" }, new[] { txt.Set, txt.VMax, txt.MeasDate });
            Assert.Equal("TP-2025-041", InfoFile(info).Job);
            Assert.Equal("B-3E9107C45B", InfoFile(Path.Combine(dir, "gps", "rec1-info.xml")).Set);
            // Both rows are saved with absolute paths.
            string saved = File.ReadAllText(Path.Combine(dir, "dataoverview.xml"));
            Assert.Contains("<Dateipfad>" + Path.Combine(dir, "trip", "run1.hex") + "</Dateipfad>", saved);
            Assert.Contains("<Dateipfad>" + Path.Combine(dir, "gps", "rec1.txt") + "</Dateipfad>", saved);
            Ui.Close(form);

            // Without an overview the next scan takes the row from the info file ...
            File.WriteAllText(info, File.ReadAllText(info).Replace("<VMax>81.2</VMax>", "<VMax>99.9</VMax>"));
            File.Delete(Path.Combine(dir, "dataoverview.xml"));
            form = Ui.Open(dir);
            Ui.Click(form, "scanAllDataSetButton");
            Assert.Equal("99.9", Row(form, "run1.hex").VMax);
            // ... and Re-Scan on the ticked file imports it again and rewrites the info file.
            Ui.Run(() => Control<TreeView>(form, "dataSetTreeView").Nodes[0].Checked = true);
            // Re-Scan acts on the ticked files, imports the recording again and rewrites the info
            // file with 81.2.
            Ui.Click(form, "reScanDataSetButton");
            Assert.Contains("Re-Scan abgeschlossen.", Ui.Messages);
            Assert.Equal("81.2", Row(form, "run1.hex").VMax);
            Assert.Equal("81.2", InfoFile(info).VMax);
            Ui.Close(form);

            // "Remove cache" ignores the info file as well.
            File.WriteAllText(info, File.ReadAllText(info).Replace("<VMax>81.2</VMax>", "<VMax>99.9</VMax>"));
            File.Delete(Path.Combine(dir, "dataoverview.xml"));
            form = Ui.Open(dir);
            // With removecache ticked, a normal scan also reads the recording rather than the
            // edited info file.
            Ui.Run(() => Control<CheckBox>(form, "removecache").Checked = true);
            Ui.Click(form, "scanAllDataSetButton");
            Assert.Equal("81.2", Row(form, "run1.hex").VMax);
            Ui.Close(form);
        }

        [Fact]
        public void SameNamedHexAndTxtKeepTheirOwnRowsOnScan()
        {
            string dir = Recordings();
            // run1.txt sits beside run1.hex, and both names lead to run1-info.xml by the naming
            // above. The test checks that each file keeps its own row and set.
            TestData.WriteGpsTxt(Path.Combine(dir, "trip", "run1.txt"));
            Form1 form = Ui.Open(dir);
            Ui.Click(form, "scanAllDataSetButton");
            DataOverview hex = Row(form, "run1.hex"), txt = Row(form, "run1.txt");
            Assert.Equal(new[] { "TP-2025-041", "B-1A2B3C4D5E" }, new[] { hex.Job, hex.Set });
            Assert.Equal("B-3E9107C45B", txt.Set);
            Assert.NotEqual(hex.Job, txt.Job);
            Ui.Close(form);
        }

        [Fact]
        public void DataSetTreeGroupsTicksAndSummarisesTheTickedFiles()
        {
            string dir = Recordings();
            // The second recording in the same folder has a different job, vehicle and date, and
            // lasts 200 seconds.
            TestData.WriteLoggerHex(Path.Combine(dir, "trip", "run2.hex"), job: "TP-2", vehicle: "VEH-08", seconds: 200, startUtc: new DateTime(2025, 7, 1, 8, 0, 0));
            Form1 form = Ui.Open(dir);
            Ui.Click(form, "scanAllDataSetButton");
            // Refresh builds the tree from the scanned rows.
            Ui.Click(form, "refreshDataSetButton");
            TreeView tree = Control<TreeView>(form, "dataSetTreeView");
            ComboBox grouping = Control<ComboBox>(form, "dataSetGroupingComboBox");
            Button map = Control<Button>(form, "createDataSetMapButton"), export = Control<Button>(form, "exportDataSetButton");
            // The default grouping (index 0) is by folder, with the files under it.
            Assert.Equal(new[] { "trip" }, Ui.Run(() => Children(tree.Nodes[0])));
            Assert.Equal(new[] { "run1.hex", "run2.hex" }, Ui.Run(() => Children(tree.Nodes[0].Nodes[0])));
            var expected = new[]
            {
                new[] { "Dates", "2025.06.17", "2025.07.01" }, new[] { "Jobs", "TP-2", "TP-2025-041" },
                new[] { "Sets", "B-1A2B3C4D5E" }, new[] { "Vehicle IDs", "VEH-07", "VEH-08" }
            };
            // Groupings 1 to 4 put their name on the root and the sorted values as its children.
            // The loop leaves Vehicle IDs selected, so Nodes[1] below is VEH-08.
            for (int i = 1; i <= 4; i++)
            {
                Ui.Run(() => grouping.SelectedIndex = i);
                Assert.Equal(expected[i - 1], Ui.Run(() => new[] { tree.Nodes[0].Text }.Concat(Children(tree.Nodes[0])).ToArray()));
            }

            Ui.Click(form, "expandDataSetButton");
            // Expand opens the tree down to the level under each vehicle.
            Assert.True(Ui.Run(() => tree.Nodes[0].Nodes[1].Nodes[0].IsExpanded));
            Ui.Click(form, "collapseDataSetButton");
            Assert.False(Ui.Run(() => tree.Nodes[0].IsExpanded));
            // With nothing ticked, both map and export stay disabled.
            Assert.False(Ui.Run(() => map.Enabled || export.Enabled));

            // Ticking a group ticks its files and enables map and export. The root stays unticked
            // while a sibling group is unticked.
            Ui.Run(() => tree.Nodes[0].Nodes[1].Checked = true);   // VEH-08
            Assert.True(Ui.Run(() => tree.Nodes[0].Nodes[1].Nodes[0].Nodes[0].Checked && !tree.Nodes[0].Checked && map.Enabled && export.Enabled));
            // Ticking the last unticked file also ticks its group and the root.
            Ui.Run(() => tree.Nodes[0].Nodes[0].Nodes[0].Nodes[0].Checked = true);   // VEH-07's only file
            Assert.True(Ui.Run(() => tree.Nodes[0].Checked && tree.Nodes[0].Nodes[0].Checked));
            DataGridView grid = Control<DataGridView>(form, "dataSetGrid");
            string[][] rows = Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => new[]
            {
                (string)r.Cells["DataSetFilePath"].Value, (string)r.Cells["DataSetDistanceKm"].Value, (string)r.Cells["DataSetVMeanKmh"].Value, (string)r.Cells["DataSetVMaxKmh"].Value
            }).ToArray());
            // Paths are relative to the data folder. They are sorted because the grid's row order
            // is not checked.
            Assert.Equal(new[] { Path.Combine("trip", "run1.hex"), Path.Combine("trip", "run2.hex") }, rows.Select(r => r[0]).OrderBy(p => p).ToArray());
            double[] km = rows.Select(r => double.Parse(r[1])).ToArray(), kmh = rows.Select(r => double.Parse(r[2])).ToArray();
            string summary = Ui.Run(() => Control<Label>(form, "dataSetSummaryLabel").Text);
            Assert.StartsWith($"Selected: 2 file(s) | Distance: {km.Sum():N1} km |", summary);
            // V-Mean is total distance over total time, not the mean of the two speeds. For 10 km
            // at 50 km/h and 5 km at 10 km/h it is 15 / (0.2 + 0.5) = 21.4 km/h, where the plain
            // mean would be 30.
            Assert.Contains($"| V-Mean: {km.Sum() / (km[0] / kmh[0] + km[1] / kmh[1]):N1} km/h | V-Max: {rows.Max(r => double.Parse(r[3])):N1} km/h |", summary);
            Assert.Matches(@"MaxLeft: \d+\.\d\d m/s² \| MaxRight: -\d+\.\d\d m/s² .* Temp \(Max\): 2\d\.\d C \| Temp \(Min\): 2\d\.\d C \| GPS: 10\.0 Hz$", summary);

            // Unticking VEH-08's file unticks its group and the root and leaves one grid row.
            Ui.Run(() => tree.Nodes[0].Nodes[1].Nodes[0].Nodes[0].Checked = false);
            Assert.False(Ui.Run(() => tree.Nodes[0].Checked || tree.Nodes[0].Nodes[1].Checked));
            Assert.Equal(1, Ui.Run(() => grid.Rows.Count));
            Ui.Run(() => tree.Nodes[0].Nodes[0].Checked = false);   // VEH-07
            Assert.False(Ui.Run(() => map.Enabled || export.Enabled));
            // With no file ticked, the summary shows its empty text.
            Assert.Equal("Summary: no selected data sets.", Ui.Run(() => Control<Label>(form, "dataSetSummaryLabel").Text));
            Ui.Close(form);
        }

        [Fact]
        public void GridEditsReachOverviewOverridesAndInfoFileAndSurviveReScanAndRestart()
        {
            string dir = Recordings();
            Form1 form = Ui.Open(dir);
            Ui.Click(form, "scanAllDataSetButton");
            Ui.Run(() => Control<TreeView>(form, "dataSetTreeView").Nodes[0].Checked = true);
            DataGridView grid = Control<DataGridView>(form, "dataSetGrid");
            // The emoji lies outside the Basic Multilingual Plane, so it checks that a surrogate
            // pair survives the XML files.
            string[] edited = { "JOB-A", "SET-A", "VEH-A", "DRV-A", "wet track \U0001F600" };
            string[] columns = { "DataSetJob", "DataSetSet", "DataSetVehicleId", "DataSetDriver", "DataSetNotes" };
            // Each cell is committed as if typed, which triggers the save.
            for (int i = 0; i < columns.Length; i++) Edit(grid, 0, columns[i], edited[i]);

            string[] Fields(DataOverview d) => new[] { d.Job, d.Set, d.VehicleId, d.Driver, d.Notes };
            // One edit reaches the overview row, the info file, dataoverview.xml and the override.
            // The override holds job, set, vehicle and driver, but not the notes.
            Assert.Equal(edited, Fields(Row(form, "run1.hex")));
            Assert.Equal(edited, Fields(InfoFile(Path.Combine(dir, "trip", "run1-info.xml"))));
            Assert.Contains("<Job>JOB-A</Job>", File.ReadAllText(Path.Combine(dir, "dataoverview.xml")));
            Assert.Contains("<Notes>wet track \U0001F600</Notes>", File.ReadAllText(Path.Combine(dir, "dataoverview.xml")));
            Assert.Contains($"<Override FilePath=\"{Path.Combine("trip", "run1.hex")}\" Job=\"JOB-A\" Set=\"SET-A\" VehicleId=\"VEH-A\" Driver=\"DRV-A\" />",
                File.ReadAllText(Path.Combine(dir, "dataset-overrides.xml")));

            // Re-Scan keeps the edits, and the rewritten info file carries them.
            Ui.Click(form, "reScanDataSetButton");
            Assert.Contains("Re-Scan abgeschlossen.", Ui.Messages);
            Assert.Equal(edited, Fields(Row(form, "run1.hex")));
            Assert.Equal(edited, Fields(InfoFile(Path.Combine(dir, "trip", "run1-info.xml"))));
            Ui.Close(form);

            // After a restart both the overview row and the grid show the edits.
            form = Ui.Open(dir);
            Assert.Equal(edited, Fields(Row(form, "run1.hex")));
            Ui.Run(() => Control<TreeView>(form, "dataSetTreeView").Nodes[0].Checked = true);
            grid = Control<DataGridView>(form, "dataSetGrid");
            Assert.Equal(edited, Ui.Run(() => columns.Select(c => (string)grid.Rows[0].Cells[c].Value).ToArray()));
            Ui.Close(form);
        }

        [Fact]
        public void OrientationTableHasOneRowPerVehicleAndSavesEdits()
        {
            string dir = Recordings();
            Form1 form = Ui.Open(dir);
            Ui.Click(form, "scanAllDataSetButton");
            DataGridView grid = Control<DataGridView>(form, "deviceOrientationGrid");
            Ui.Run(() => grid.Handle);   // the grid sits on the Devices tab, which is not opened here (it starts the UDP listener)
            Assert.Equal(new[] { "VEH-07" }, Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["DeviceOrientationVehicle"].Value).ToArray()));
            // The value is set directly, then OnCellEndEdit for column 1, row 0 triggers the save.
            // Lateral is saved as empty.
            Ui.Run(() => grid.Rows[0].Cells["DeviceOrientationLongitudinal"].Value = "-X");
            Ui.Call(grid, "OnCellEndEdit", new DataGridViewCellEventArgs(1, 0));
            Assert.Contains("<DeviceOrientation VehicleId=\"VEH-07\" Longitudinal=\"-X\" Lateral=\"\" Notes=\"\" />", File.ReadAllText(Path.Combine(dir, "deviceorientations.xml")));

            // A newly scanned vehicle gets its own row with empty axes, and VEH-07 keeps its saved
            // -X.
            TestData.WriteLoggerHex(Path.Combine(dir, "trip", "run2.hex"), vehicle: "VEH-08");
            Ui.Click(form, "scanAllDataSetButton");
            Assert.Equal(new[] { "VEH-07 -X", "VEH-08 " }, Ui.Run(() => grid.Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells["DeviceOrientationVehicle"].Value + " " + r.Cells["DeviceOrientationLongitudinal"].Value).ToArray()));
            Ui.Close(form);
        }

        [Fact]
        public void ClosingSavesEveryStoreAndStopsTheUdpListener()
        {
            string dir = Recordings();
            // The devices file holds one device, so its rewrite on close can be checked.
            File.WriteAllText(Path.Combine(dir, "devices.xml"), "<DeviceDataFile Version=\"1.2\"><Devices><Device><DeviceName>LOG-1</DeviceName>" +
                "<IPAdresse>127.0.0.2</IPAdresse><LastContact>2025-06-17T08:00:00</LastContact></Device></Devices></DeviceDataFile>");
            Form1 form = Ui.Open(dir);
            Ui.Click(form, "scanAllDataSetButton");
            Ui.Call(form, "EnsureDeviceDataLoaded");   // the Devices tab's device list, without its network services
            Assert.Equal(new[] { "LOG-1" }, Ui.Run(() => Ui.Field<BindingList<Device>>(form, "deviceListbinding").Select(d => d.DeviceName).ToArray()));
            int port;
            // Binding port 0 gets a free port from the system. The probe is disposed before the
            // listener binds that port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var listener = new UdpListenerService(port);
            // The listener is placed in the private udpService field so that closing the form acts
            // on it.
            typeof(Form1).GetField("udpService", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, listener);
            listener.Start();
            int received = 0;
            // Interlocked keeps the count correct if the receive callback runs on another thread.
            listener.OnMessageReceived += (data, sender) => Interlocked.Increment(ref received);
            void Announce() { using (var client = new UdpClient()) client.Send(new byte[24], 24, new IPEndPoint(IPAddress.Loopback, port)); }
            // Announce runs on every poll until one datagram has arrived.
            Ui.WaitFor(() => { Announce(); return received > 0; }, 10);
            ApplicationSettingsBase settings = Settings();
            object exportDir = settings["DataExportTargetDirectory"];
            Ui.Run(() => Control<TextBox>(form, "exportdir").Text = "/tmp/j9-export");   // saved on leaving the box or on closing
            // All four files are deleted, so any file present after closing was written by
            // closing.
            foreach (string file in new[] { "dataoverview.xml", "deviceorientations.xml", "dataset-overrides.xml", "devices.xml" }) File.Delete(Path.Combine(dir, file));
            try
            {
                Ui.Close(form);
                Assert.Contains("<Dateipfad>" + Path.Combine(dir, "trip", "run1.hex") + "</Dateipfad>", File.ReadAllText(Path.Combine(dir, "dataoverview.xml")));
                Assert.Contains("VehicleId=\"VEH-07\"", File.ReadAllText(Path.Combine(dir, "deviceorientations.xml")));
                Assert.Contains("<DataSetOverrides", File.ReadAllText(Path.Combine(dir, "dataset-overrides.xml")));
                Assert.Contains("<DeviceName>LOG-1</DeviceName>", File.ReadAllText(Path.Combine(dir, "devices.xml")));
                // Closing shows no "Please configure" message.
                Assert.Empty(Ui.Messages.Where(m => m.StartsWith("Please configure")));
                settings.Reload();
                Assert.Equal("/tmp/j9-export", settings["DataExportTargetDirectory"]);
                int before = received;
                Announce();
                // The half-second wait gives a datagram time to arrive if the listener were still
                // open.
                Thread.Sleep(500);
                Assert.Equal(before, received);   // the listener no longer receives
            }
            finally
            {
                // Restores the export folder setting changed above.
                settings["DataExportTargetDirectory"] = exportDir;
                settings.Save();
            }
        }
    }
}
