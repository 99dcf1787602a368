/*
 * Keeps one orientation row per vehicle in the bound deviceOrientationRows list and mirrors it to
 * deviceorientations.xml in the data storage folder. It also tracks devices that announce
 * themselves by UDP, runs a 15-second FTP sync timer, saves GPS charts and statistics for a job,
 * and picks which temperature samples to plot. LoadDeviceOrientations fills the list, and
 * RefreshDeviceOrientationRows aligns it with the vehicle IDs of usable data files.
 * RegisterAnalysisVehicleId collects IDs during an analysis, and StoreDetectedDeviceOrientation
 * writes a detected orientation only when exactly one ID was collected. After a failed load,
 * deviceOrientationLoadHadIssues blocks every save, so the file on disk is left as it is.
 */
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
using PelvaNix.Properties;
using Section = MigraDoc.DocumentObjectModel.Section;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds the list of vehicle IDs from overview entries whose resolved path is non-blank,
        /// has a supported data set extension and passes the log size check, then lets
        /// DeviceOrientationSynchronizer decide the resulting rows. The IDs are passed as
        /// collected, including any duplicates or blanks.
        /// </summary>
        private void RefreshDeviceOrientationRows()
        {
            // With no overview list, the existing orientation rows are kept untouched.
            if (dataoverviewlist == null)
            {
                return;
            }

            var vehicleIds = dataoverviewlist
                .Where(entry => entry != null)
                .Select(entry => new { Entry = entry, FullPath = ResolveDataOverviewPath(entry.Dateipfad) })
                .Where(item => !string.IsNullOrWhiteSpace(item.FullPath))
                .Where(item => IsSupportedDataSetFile(Path.GetExtension(item.FullPath)) && ImportHelper.IsLargeEnoughLogFile(item.FullPath))
                .Select(item => item.Entry.VehicleId)
                .ToList();

            // Snapshot taken before the bound list is cleared, so it can be compared with the
            // synchronized result afterwards.
            List<DeviceOrientationRow> currentRows = deviceOrientationRows.ToList();
            var synchronizedRows = DeviceOrientationSynchronizer.Synchronize(vehicleIds, currentRows);
            var activeVehicleIds = new HashSet<string>(
                synchronizedRows.Select(row => row.VehicleId),
                StringComparer.OrdinalIgnoreCase);
            // A current row is stale when its trimmed ID is missing from the synchronized IDs,
            // compared ignoring case. Example: a current row "v7 " becomes "v7", which matches a
            // synchronized "V7", so it is not stale.
            bool removedStaleRows = currentRows.Any(row =>
                row != null &&
                !string.IsNullOrWhiteSpace(row.VehicleId) &&
                !activeVehicleIds.Contains(row.VehicleId.Trim()));

            // Events stay off while the list is rebuilt, so the grid does not react to every Clear
            // and Add. They must be switched back on before ResetBindings, which then sends a
            // single reset.
            deviceOrientationRows.RaiseListChangedEvents = false;
            deviceOrientationRows.Clear();
            foreach (DeviceOrientationRow row in synchronizedRows)
            {
                deviceOrientationRows.Add(row);
            }

            deviceOrientationRows.RaiseListChangedEvents = true;
            deviceOrientationRows.ResetBindings();
            // The file is written only when rows were dropped. Rows added by synchronization alone
            // are saved later, on a cell edit, a detected orientation or form closing.
            if (removedStaleRows)
            {
                SaveDeviceOrientations();
            }
        }

        /// <summary>
        /// Returns null for a blank storage path, and both the loader and the saver treat that as
        /// nothing to do.
        /// </summary>
        private string GetDeviceOrientationFilePath()
        {
            string dataStoragePath = datastoragepath?.Text?.Trim();
            return string.IsNullOrWhiteSpace(dataStoragePath)
                ? null
                : Path.Combine(dataStoragePath, "deviceorientations.xml");
        }

        /// <summary>
        /// A missing file leaves the list as it is and does not change
        /// deviceOrientationLoadHadIssues.
        /// </summary>
        private void LoadDeviceOrientations()
        {
            string path = GetDeviceOrientationFilePath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                XElement root = XDocument.Load(path).Root;
                // IDs and axis values are trimmed, while notes are kept verbatim. Elements without
                // an ID are dropped, and for IDs that differ only in case the last element in the
                // file wins. Example: "A1" followed later by "a1" keeps only the "a1" row. The
                // rows are sorted by ID ignoring case.
                List<DeviceOrientationRow> rows = root?.Elements("DeviceOrientation")
                    .Select(element => new DeviceOrientationRow
                    {
                        VehicleId = ((string)element.Attribute("VehicleId"))?.Trim(),
                        Longitudinal = ((string)element.Attribute("Longitudinal"))?.Trim() ?? string.Empty,
                        Lateral = ((string)element.Attribute("Lateral"))?.Trim() ?? string.Empty,
                        Notes = (string)element.Attribute("Notes") ?? string.Empty
                    })
                    .Where(row => !string.IsNullOrWhiteSpace(row.VehicleId))
                    .GroupBy(row => row.VehicleId, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.Last())
                    .OrderBy(row => row.VehicleId, StringComparer.CurrentCultureIgnoreCase)
                    .ToList() ?? new List<DeviceOrientationRow>();

                // The parsed rows are materialized before Clear, so a parse exception leaves the
                // current rows in place.
                deviceOrientationRows.RaiseListChangedEvents = false;
                deviceOrientationRows.Clear();
                foreach (DeviceOrientationRow row in rows)
                {
                    deviceOrientationRows.Add(row);
                }

                deviceOrientationRows.RaiseListChangedEvents = true;
                deviceOrientationRows.ResetBindings();
                // A successful load re-enables saving.
                deviceOrientationLoadHadIssues = false;
            }
            catch (Exception ex)
            {
                // Once set, this flag makes SaveDeviceOrientations return early, so the unreadable
                // file is not replaced by the in-memory rows.
                deviceOrientationLoadHadIssues = true;
                StartupDiagnostics.Write("DeviceOrientation.LoadFailed", ex.ToString());
            }
        }

        /// <summary>
        /// Does not create the storage directory; if the directory is missing, nothing is written.
        /// Errors are only logged, and the user is not told.
        /// </summary>
        private void SaveDeviceOrientations()
        {
            if (deviceOrientationLoadHadIssues)
            {
                return;
            }

            string path = GetDeviceOrientationFilePath();
            string directory = string.IsNullOrWhiteSpace(path) ? null : Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }

            try
            {
                // Uses the same dedupe and sort rules as the loader, but groups on the trimmed ID,
                // so " B2" and "b2" collapse into one element. The query is lazy and is first run
                // inside the try when the document is built.
                IEnumerable<XElement> rows = deviceOrientationRows
                    .Where(row => row != null && !string.IsNullOrWhiteSpace(row.VehicleId))
                    .GroupBy(row => row.VehicleId.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.Last())
                    .OrderBy(row => row.VehicleId, StringComparer.CurrentCultureIgnoreCase)
                    .Select(row => new XElement("DeviceOrientation",
                        new XAttribute("VehicleId", row.VehicleId.Trim()),
                        new XAttribute("Longitudinal", (row.Longitudinal ?? string.Empty).Trim()),
                        new XAttribute("Lateral", (row.Lateral ?? string.Empty).Trim()),
                        new XAttribute("Notes", row.Notes ?? string.Empty)));

                var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
                    new XElement("DeviceOrientations",
                        new XAttribute("Version", "1.0"),
                        rows));
                document.Save(path);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write("DeviceOrientation.SaveFailed", ex.ToString());
            }
        }

        /// <summary>
        /// Every finished cell edit rewrites the whole file.
        /// </summary>
        private void DeviceOrientationGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            SaveDeviceOrientations();
        }

        /// <summary>
        /// An overview entry found for the normalized path takes precedence over the ID read from
        /// the file. If such an entry exists but its ID is blank, the imported ID is not used and
        /// only a diagnostic is written.
        /// </summary>
        internal void RegisterAnalysisVehicleId(string filePath, string importedVehicleId)
        {
            string normalizedPath = ResolveDataOverviewPath(filePath);
            DataOverview entry = FindDataOverviewEntryByPath(normalizedPath);
            string vehicleId = (entry != null ? entry.VehicleId : importedVehicleId)?.Trim();
            if (!string.IsNullOrWhiteSpace(vehicleId))
            {
                currentAnalysisVehicleIds.Add(vehicleId);
                return;
            }

            StartupDiagnostics.Write("DeviceOrientation.VehicleIdMissing", $"No effective Vehicle ID found for '{filePath}'.");
        }

        /// <summary>
        /// Writes a detected orientation only when the current analysis involved exactly one
        /// vehicle. Example: analysing files from vehicles A and B gives Count 2, so nothing is
        /// stored and both IDs are logged in sorted order.
        /// </summary>
        private void StoreDetectedDeviceOrientation(string longitudinal, string lateral)
        {
            if (currentAnalysisVehicleIds.Count != 1)
            {
                StartupDiagnostics.Write("DeviceOrientation.AssignmentSkipped", $"Expected one Vehicle ID, found {currentAnalysisVehicleIds.Count}: {string.Join(", ", currentAnalysisVehicleIds.OrderBy(value => value))}");
                return;
            }

            // A partial result would leave one axis stale, so both values must be present.
            if (string.IsNullOrWhiteSpace(longitudinal) || string.IsNullOrWhiteSpace(lateral))
            {
                StartupDiagnostics.Write("DeviceOrientation.AssignmentSkipped", "Orientation calculation did not return both axis values.");
                return;
            }

            string vehicleId = currentAnalysisVehicleIds.Single();
            // The ID match ignores case. A newly created row is appended at the end of the grid;
            // only the file is written in sorted order.
            DeviceOrientationRow row = deviceOrientationRows.FirstOrDefault(entry =>
                entry != null && string.Equals(entry.VehicleId, vehicleId, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                row = new DeviceOrientationRow { VehicleId = vehicleId };
                deviceOrientationRows.Add(row);
            }

            row.Longitudinal = longitudinal;
            row.Lateral = lateral;
            // Resets the bindings so the grid shows the new axis values of a row that was already
            // present.
            deviceOrientationRows.ResetBindings();
            SaveDeviceOrientations();
        }

        /// <summary>
        /// The closing flag is set before automatic export monitoring is stopped, and any running
        /// evaluation is cancelled, before the stores are written.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveDataExportSettings();
            automaticExportClosing = true;
            StopAutomaticExportMonitoring();
            evaluationCancellationTokenSource?.Cancel();

            // Always save device orientations (we don't rely on SelectedTabChanged)
            SaveDeviceOrientations();

            // Ensure DataSet overrides are persisted (user might skip reloading tree).
            SaveDataSetOverrides();

            // Always save device data on exit (independent of tab visits)
            string saveFilePath = datastoragepath.Text + @"\devices.xml";

            // Get the BindingList<Device> from the DataGridView
            var boundDevices = dataGridViewDevices.DataSource as BindingList<Device>;
            // If the grid's data source is not a BindingList<Device>, an empty list is handed to
            // SaveDeviceData.
            List<Device> devicesToSave = boundDevices?.ToList() ?? new List<Device>();

            SaveDeviceData(saveFilePath, devicesToSave);

            SaveDataOverview(); // Speichere die Tabelle

            // The UDP listener is stopped only after all saves.
            udpService?.Stop();
        }

        /// <summary>
        /// Runs on the listener's thread, so all work on the bound device list is posted to the UI
        /// thread with BeginInvoke.
        /// </summary>
        private void UdpService_OnMessageReceived(byte[] data, System.Net.IPEndPoint sender)
        {
            // Handle the received data and sender
            // This code will be executed when the event is triggered
            this.BeginInvoke(new Action(() =>
            {
                string message = "";  // Falls nur ein Byte Array Ã¼bergeben wird, setze deviceName auf ein leeres
                // The device name is read from byte 20 up to the first zero byte, or to the end of
                // the packet, and decoded as UTF-8. Example: a 30-byte packet with a zero at index
                // 25 yields a 5-byte name. A packet of exactly 20 bytes or less gives an empty
                // name.
                if (data.Length >= 20)
                {
                    int startIndex = 20;
                    // Find terminating null
                    int terminator = Array.IndexOf(data, (byte)0, startIndex);
                    if (terminator == -1) terminator = data.Length;
                    int len = terminator - startIndex;
                    message = System.Text.Encoding.UTF8.GetString(data, startIndex, len).Trim();
                }

                // PrÃ¼fe, ob das GerÃ¤t bereits existiert
                string ip = sender.Address.ToString();
                // Devices are identified only by the sender's IP string, so a device that changes
                // address appears as a new row.
                if (!deviceListbinding.Any(d => d.IPAdresse == ip))
                {
                    deviceListbinding.Add(new Device()
                    {
                        IPAdresse = ip,
                        Status = "Online",
                        LastContact = DateTime.Now,
                        DeviceName = message
                    });
                    Console.WriteLine("[UDP] Neues GerÃ¤t hinzugefÃ¼gt: " + ip);

                }
                else
                {
                    // A known device's name is overwritten on every packet, including with an
                    // empty name from a short packet. ResetItem refreshes only that grid row.
                    Device storedDevice = deviceListbinding.First(d => d.IPAdresse == ip);
                    storedDevice.LastContact = DateTime.Now;
                    storedDevice.DeviceName = message;
                    int deviceIndex = deviceListbinding.IndexOf(storedDevice);
                    deviceListbinding.ResetItem(deviceIndex);
                }
            }));
        }


        /// <summary>
        /// Removes the selected device from the bound list; when no row is selected, nothing
        /// happens.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            // Check if any row is selected
            if (dataGridViewDevices.CurrentRow != null)
            {
                if (dataGridViewDevices.CurrentRow.DataBoundItem is Device selectedDevice)
                {
                    // Remove it from the list
                    deviceListbinding.Remove(selectedDevice);
                }

            }
        }
        /// <summary>
        /// Only repaints the device grid; no device data is changed here.
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Refresh View
            dataGridViewDevices.Invalidate();
        }

        /// <summary>
        /// Restarting the timer pushes the next periodic repaint a full interval past the edit.
        /// </summary>
        private void DataGridViewDevices_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (refreshTimer != null)
            {                
                refreshTimer.Stop();
                refreshTimer.Start(); // Restart after editing
            }

            // Force update IP Status display!
            dataGridViewDevices.InvalidateRow(e.RowIndex);
        }

        /// <summary>
        /// Runs on every text change, including each keystroke. Each change that names an existing
        /// folder is saved to the settings at once.
        /// </summary>
        private void datastoragepath_TextChanged(object sender, EventArgs e)
        {
            if (System.IO.Directory.Exists(datastoragepath.Text))
            {
                datastoragepath.BackColor = Color.LightGreen;
                Properties.Settings.Default.DataDir = datastoragepath.Text;
                Properties.Settings.Default.Save();

                // The restart control is shown only when the chosen folder already contains
                // dataoverview.xml.
                if (System.IO.File.Exists(System.IO.Path.Combine(datastoragepath.Text, "dataoverview.xml")))
                {
                    Restart.Visible = true;
                }
                else
                {
                    Restart.Visible = false;
                }
            }
            else
            {
                datastoragepath.BackColor = Color.MistyRose;
                Restart.Visible = false;
            }

            // Any path change marks the dataset tree as unloaded and empties it, even when the new
            // path is invalid.
            dataSetTreeLoaded = false;
            if (dataSetTreeView != null)
            {
                dataSetTreeView.Nodes.Clear();
            }

            if (dataSetStatusLabel != null)
            {
                dataSetStatusLabel.Text = "Dataset tree not loaded yet. Open the tab and click Refresh if needed.";
            }            
        }

        /// <summary>
        /// Only sets the text box; datastoragepath_TextChanged then validates the folder and stores
        /// it.
        /// </summary>
        private void ChangeDir_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Select data storage path";

                if (!string.IsNullOrWhiteSpace(datastoragepath.Text) && Directory.Exists(datastoragepath.Text))
                {
                    fbd.SelectedPath = datastoragepath.Text;
                }

                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    string selected = fbd.SelectedPath;

                    if (!string.IsNullOrWhiteSpace(selected))
                    {
                        // Update path textbox
                        datastoragepath.Text = selected;
                    }
                }
            }            
        }

        /// <summary>
        /// Calling this again does nothing once the timer exists. The Windows Forms timer ticks on
        /// the UI thread.
        /// </summary>
        private void StartFtpSyncTimer()
        {
            if (ftpSyncTimer != null) return;
            ftpSyncTimer = new System.Windows.Forms.Timer();
            ftpSyncTimer.Interval = 15000; // every 15 seconds
            ftpSyncTimer.Tick += FtpSyncTimer_Tick;
            ftpSyncTimer.Start();
        }       

        /// <summary>
        /// Tries to create the storage folder first and ignores any failure, including the one
        /// thrown for an empty path.
        /// </summary>
        private void FtpSyncTimer_Tick(object sender, EventArgs e)
        {
            string dataStorageBasePath = datastoragepath.Text.Trim();
            if (!Directory.Exists(dataStorageBasePath))
            {
                try
                {
                    Directory.CreateDirectory(dataStorageBasePath);
                }
                catch (Exception) { }
            }
            // The selectors cast each grid row's bound item to Device to get its IP and name, so
            // the grid must stay bound to Device objects.
            FtpSyncHandler.TickHandler(dataGridViewDevices, runningFtpIps, row => ((Device)row.DataBoundItem).IPAdresse, row => ((Device)row.DataBoundItem).DeviceName, dataStorageBasePath, SysLog);
        }

        private void button4_Click(object sender, EventArgs e)
        {
            UpdateDataHandler.UpdateData(this, false, null);
        }

        private void fill_Click(object sender, EventArgs e)
        {
            UpdateDataHandler.FillSelectedCells(this);
        }

        /*Datenauswertung Reiter*/
        private void DelRow_Click(object sender, EventArgs e)
        {
            UpdateDataHandler.DeleteSelectedRows(this);
        }

        private void applyFilter_Click(object sender, EventArgs e)
        {
            UpdateDataHandler.ApplyFilter(this, filterJob.Text, filterSet.Text, filterDriver.Text, filterDate.Text);
        }

        private void clearFilter_Click(object sender, EventArgs e)
        {
            UpdateDataHandler.ClearFilter(this);
        }

        private void button4_Click_1(object sender, EventArgs e)
        {            
            SaveDataOverview();
        }

        private void button5_Click(object sender, EventArgs e)
        {
            ClearDataOverviewList();          
        }

        /// <summary>
        /// Writes the four chart images and a statistics text into Reports under the storage path,
        /// in a subfolder named after GPSUniID, replacing files of the same name. If GPSUniID is
        /// empty, Path.Combine gives the Reports folder itself. The report's ID line is taken from
        /// GPSUniqueID, a separate control.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            try
            {
                string baseFolder = datastoragepath.Text;

                if (string.IsNullOrWhiteSpace(baseFolder))
                {
                    MessageBox.Show("Data storage path is not set.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (ChartGPSCal == null)
                {
                    MessageBox.Show("ChartGPSCal is not available.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                string fileFolder = Path.Combine(baseFolder, "Reports");
                Directory.CreateDirectory(fileFolder);

                // Create subfolder per job/job number
                string jobFolder = Path.Combine(fileFolder, GPSUniID.Text);
                Directory.CreateDirectory(jobFolder);

                using (var stream = new FileStream(Path.Combine(jobFolder, "ChartGPSCal.png"), FileMode.Create, FileAccess.Write))
                {
                    ChartGPSCal.SaveImage(stream, ChartImageFormat.Png);
                }

                using (var stream = new FileStream(Path.Combine(jobFolder, "ChartGPSovertimeCal.png"), FileMode.Create, FileAccess.Write))
                {
                    chart1.SaveImage(stream, ChartImageFormat.Png);
                }

                using (var stream = new FileStream(Path.Combine(jobFolder, "ChartNumOfSatHisto.png"), FileMode.Create, FileAccess.Write))
                {
                    chart2.SaveImage(stream, ChartImageFormat.Png);
                }

                using (var stream = new FileStream(Path.Combine(jobFolder, "ChartNumOfSatTime.png"), FileMode.Create, FileAccess.Write))
                {
                    chart3.SaveImage(stream, ChartImageFormat.Png);
                }

                // 5) Save the report text
                string reportPath = Path.Combine(jobFolder, "GPSReportStat.txt");
                var content = new StringBuilder();
                content.AppendLine("GPS Unique ID: " + GPSUniqueID.Text);
                content.AppendLine("Max Deviation: " + MaxDevfromHome.Text);
                content.AppendLine("Aver Deviation: " + AverDevfromHome.Text);
                content.AppendLine("Within Range: " + Withinrange.Text);
                content.AppendLine("Center LON: " + centerLON.Text);
                content.AppendLine("Center LAT: " + centerLAT.Text);
                content.AppendLine("Time to fix: " + TimeToFix.Text);
                content.AppendLine("Data Rate (Hz): " + gpsrateHz.Text);
                content.AppendLine("Test duration: " + testduration.Text);
                content.AppendLine("Test date: " + testdate.Text);
                content.AppendLine("Test time: " + testtime.Text);
                content.AppendLine("Aver Sats: " + AverSat.Text);

                // Encoding.UTF8 writes UTF8 with BOM
                File.WriteAllText(reportPath, content.ToString(), Encoding.UTF8);

                MessageBox.Show("Chart saved to " + jobFolder, "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save chart: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Calls from other threads are run synchronously on the UI thread, because the
        /// confirmation dialog and the bound list need it. The list is cleared only in memory;
        /// nothing is saved here.
        /// </summary>
        public void ClearDataOverviewList()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => ClearDataOverviewList()));
                return;
            }

            DialogResult dialogResult = MessageBox.Show("Do you want to remove all entries?", "Yes", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

            if (dialogResult == DialogResult.Yes)
            {
                dataoverviewlist.Clear();
            }
        }

        /// <summary>
        /// async void: exceptions from the generation are not observed by the caller. While
        /// isMapGraphGenerationRunning is set, clicks are ignored, and an empty selection does
        /// nothing.
        /// </summary>
        private async void createMap_Click(object sender, EventArgs e)
        {
            if (isMapGraphGenerationRunning)
            {
                return;
            }

            var selectedFilePaths = ImportHelper.GetSelectedDataOverviewFilePaths(this);
            if (selectedFilePaths.Count == 0)
            {
                return;
            }

            await GenerateMapsAndGraphsForFilePathsAsync(selectedFilePaths);
        }

        /// <summary>
        /// The stored states are applied before the handlers are attached, so setting them does not
        /// trigger a settings save and a replot during startup.
        /// </summary>
        private void InitializeTemperatureSourceSettings()
        {
            Settings settings = Settings.Default;
            temperatureChartSourcesGroup.Visible = true;

            temperatureSourceAuto.Checked = settings.TemperatureSourceAuto;
            temperatureSourceMax.Checked = settings.TemperatureSourceMax;
            temperatureSourceAdc.Checked = settings.TemperatureSourceAdc;
            // Manual source choices are meaningful only when Auto is off, so they are disabled
            // while Auto is checked.
            temperatureSourceMax.Enabled = temperatureSourceAdc.Enabled = !temperatureSourceAuto.Checked;

            temperatureSourceAuto.CheckedChanged += TemperatureSourceSettingsChanged;
            temperatureSourceMax.CheckedChanged += TemperatureSourceSettingsChanged;
            temperatureSourceAdc.CheckedChanged += TemperatureSourceSettingsChanged;
        }

        /// <summary>
        /// Each checkbox toggle saves all three states, redraws both temperature plots and then
        /// realigns the temperature chart with the velocity axis.
        /// </summary>
        private void TemperatureSourceSettingsChanged(object sender, EventArgs e)
        {
            temperatureSourceMax.Enabled = temperatureSourceAdc.Enabled = !temperatureSourceAuto.Checked;
            Settings settings = Settings.Default;
            settings.TemperatureSourceAuto = temperatureSourceAuto.Checked;
            settings.TemperatureSourceMax = temperatureSourceMax.Checked;
            settings.TemperatureSourceAdc = temperatureSourceAdc.Checked;
            settings.Save();

            PlotPT1xposList();
            PlotAnalogSamples();
            SyncTemperatureChartToVelocityBounds();
        }

        /// <summary>
        /// A null input gives an empty list. In automatic mode the manual flags are ignored: MAX is
        /// used if any sample has a valid TempMax, otherwise ADC. Example: with three samples, only
        /// one of them with a valid TempMax, the result is just that sample. With both manual flags
        /// off, the result is empty. The kept samples are ordered by timestamp.
        /// </summary>
        private static List<PT1xpos> SelectTemperatureChartSamples(
            IEnumerable<PT1xpos> samples,
            bool automatic,
            bool useMax,
            bool useAdc)
        {
            List<PT1xpos> source = samples?.ToList() ?? new List<PT1xpos>();
            if (automatic)
            {
                useMax = source.Any(sample => IsValidTemperatureValue(sample.TempMax));
                useAdc = !useMax;
            }

            return source
                .Where(sample => (useMax && IsValidTemperatureValue(sample.TempMax))
                    || (useAdc && IsValidTemperatureValue(sample.TempADC)))
                .OrderBy(sample => sample.timestamp)
                .ToList();
        }

        /// <summary>
        /// Reads the saved settings rather than the checkboxes; they agree because
        /// TemperatureSourceSettingsChanged saves before it replots.
        /// </summary>
        private List<PT1xpos> GetTemperatureChartSamples()
        {
            Settings settings = Settings.Default;
            return SelectTemperatureChartSamples(
                PT1xposList,
                settings.TemperatureSourceAuto,
                settings.TemperatureSourceMax,
                settings.TemperatureSourceAdc);
        }

    }

}
