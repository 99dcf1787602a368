/*
 * Runs the form's background CSV export, its single-file check and its startup sequence, and holds
 * the shared analysis lists, histograms and overview bindings that the other form code fills. A
 * timer tick takes at most one prepared snapshot from the watch queue, runs the analysis and
 * writes the selected CSV outputs, and reports each step in a trimmed status log. Busy flags
 * (isExportRunning, isMapGraphGenerationRunning, isSingleFileAnalysisRunning and others) keep
 * these long operations from running at the same time, because they share the form state. At
 * startup the constructor wires charts, map helpers, grids and events. Form1_Load then binds the
 * data overview and defers loading the dataset tree until the message loop runs.
 */
using PelvaNix.Properties;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.ToolTips;
using GMap.NET.WindowsForms.Markers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
using IOPath = System.IO.Path;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Handles one snapshot per tick. The queue prepares it on the thread pool, the UI thread
        /// checks the busy flags again, marks the snapshot handled, refuses to overwrite outputs,
        /// then analyses the snapshot and writes CSV files. Cancellation ends silently. Other
        /// errors go to the status box and StartupDiagnostics.
        /// </summary>
        private async void AutomaticExportTimer_Tick(object sender, EventArgs e)
        {
            // An async void handler returns at its first await, so the timer can fire again while
            // a tick is still waiting. The tick flag and the other busy flags make those extra
            // ticks return here.
            if (!IsMonitoringExports
                || automaticExportTickRunning
                || isExportRunning
                || isSingleFileAnalysisRunning
                || isDataScanRunning
                || isMapGraphGenerationRunning
                || IsFastGraphImportActive)
            {
                return;
            }
            // Set before the first await so that overlapping ticks stop at the guard. The outer
            // finally clears it on every path.
            automaticExportTickRunning = true;
            // Keeps the token source and queue this tick started with, in case the fields are
            // replaced while it awaits. The finally block disposes this captured source only when
            // it is no longer the current one.
            CancellationTokenSource cancellation = automaticExportCancellation;
            var queue = automaticExportQueue;
            // Becomes true only after PrepareNext returns without throwing. The catch block uses
            // it to tell a directory failure from a per-file failure.
            bool directoryChecked = false;
            string sourcePath = null;
            // Updated before each stage so that an error message names the stage that failed.
            string operation = "Checking the watch directory and preparing a file snapshot";
            try
            {
                // Directory work runs off the UI thread. The using block disposes the snapshot on
                // every path, early returns included.
                using (var snapshot = await Task.Run(() =>
                    queue.PrepareNext(DateTime.UtcNow, cancellation.Token)))
                {
                    directoryChecked = true;
                    // A null snapshot means nothing is ready this tick. The form may also have
                    // started closing, or monitoring may have been cancelled, during the await.
                    if (snapshot == null || cancellation.IsCancellationRequested
                        || automaticExportClosing || IsDisposed)
                    {
                        return;
                    }
                    // Stored before any further check so that the catch block can name the file.
                    sourcePath = snapshot.SourcePath;
                    // Another operation may have started during the await. Returning here, before
                    // MarkHandled, leaves this snapshot unmarked.
                    if (isExportRunning || isSingleFileAnalysisRunning || isDataScanRunning
                        || isMapGraphGenerationRunning || IsFastGraphImportActive)
                    {
                        return;
                    }
                    // The snapshot is marked handled before its error is checked and before the
                    // export runs. The status texts therefore say the file is retried only after
                    // it changes.
                    queue.MarkHandled(snapshot);
                    if (snapshot.Error != null)
                    {
                        AppendAutomaticExportStatus(
                            IOPath.GetFileName(snapshot.SourcePath) + ": " + snapshot.Error
                            + " Waiting for a file change before retrying.");
                        return;
                    }
                    // Other guarded actions check isExportRunning (AnalyseSingleFile_Click does)
                    // and stay out. A stop request left over from an earlier run is cleared so it
                    // cannot abort this export.
                    isExportRunning = true;
                    stopDataScanRequested = false;
                    UpdateExportSourceControls();
                    try
                    {
                        // Output names come from the watched source file, not from the snapshot
                        // path. For example, source run12.hex with IMU and GPS checked gives
                        // run12.IMU.csv and run12.GPS.csv in exportdir.
                        string baseFilename = IOPath.GetFileNameWithoutExtension(snapshot.SourcePath);
                        operation = "Checking the target files in " + exportdir.Text;
                        // If any selected target already exists, the whole export stops before
                        // anything is written. The IOException reaches the general catch with the
                        // stage set to checking the target files.
                        foreach (string extension in GetSelectedExportExtensions())
                        {
                            if (File.Exists(IOPath.Combine(exportdir.Text, baseFilename + extension)))
                            {
                                throw new IOException("Output already exists: " + baseFilename
                                    + extension + ". No files overwritten.");
                            }
                        }
                        AppendAutomaticExportStatus(
                            IOPath.GetFileName(snapshot.SourcePath) + ": exporting...");
                        operation = "Reading and analysing the HEX data";
                        // The analysis reads the snapshot path, not the watched source file.
                        AnalyzeDataForFilePaths(new List<string> { snapshot.SnapshotPath },
                            includeSmallFiles: true);
                        // A user stop or a monitoring cancel after the analysis throws
                        // OperationCanceledException. The empty catch swallows it, so no CSV is
                        // written and no status line is added, while the finally blocks still
                        // reset the flags.
                        if (ShouldStopDataScan() || cancellation.IsCancellationRequested)
                        {
                            throw new OperationCanceledException();
                        }
                        operation = "Writing CSV files to " + exportdir.Text;
                        WriteSelectedExportFiles(baseFilename, false);
                        // The report paths and the label show the original watched path, not the
                        // snapshot.
                        SetReportDataSetFilePaths(new[] { snapshot.SourcePath });
                        UpdateSelectedFileLabel(snapshot.SourcePath);
                        AppendAutomaticExportStatus(
                            IOPath.GetFileName(snapshot.SourcePath) + ": finished.");
                    }
                    finally
                    {
                        // Runs even when the export throws, so later ticks and manual actions are
                        // not blocked.
                        isExportRunning = false;
                        stopDataScanRequested = false;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // No UI writes while the form is closing or already disposed.
                if (!automaticExportClosing && !IsDisposed)
                {
                    // The prefix is the file name, or the watch directory when the failure came
                    // before a snapshot existed. The retry note is added only when a file was
                    // involved.
                    AppendAutomaticExportStatus(
                        (sourcePath != null
                            ? IOPath.GetFileName(sourcePath)
                            : "Watch directory " + automaticExportDirectoryPath.Text) + ": "
                            + operation + " failed (" + ex.GetType().Name + "): " + ex.Message
                            + (sourcePath == null
                                ? "" : " This file will be retried after it changes; other files will continue to be monitored."));
                    StartupDiagnostics.Write(
                        "AutomaticExport.Failed",
                        string.Format(CultureInfo.InvariantCulture,
                            "Source={0} | Operation={1} | {2}",
                            sourcePath ?? automaticExportDirectoryPath.Text,
                            operation,
                            ex));
                    // Monitoring stops only when the directory check itself failed or the
                    // directory is gone. A failure on a single file leaves the watcher running.
                    if (!directoryChecked || !Directory.Exists(automaticExportDirectoryPath.Text))
                    {
                        StopAutomaticExportMonitoring();
                    }
                }
            }
            finally
            {
                // Always cleared so that the next tick can run.
                automaticExportTickRunning = false;
                // A replaced source is disposed here. The current one stays in the field for later
                // ticks.
                if (!ReferenceEquals(cancellation, automaticExportCancellation))
                {
                    cancellation.Dispose();
                }
                // Button states depend on the flags just reset, so they are refreshed unless the
                // form is going away.
                if (!automaticExportClosing && !IsDisposed)
                {
                    UpdateExportSourceControls();
                }
            }
        }

        /// <summary>
        /// A lazy iterator that reads the checkboxes when enumerated, in the fixed order IMU, GPS,
        /// PT100. When nothing is checked it yields nothing, so the overwrite check finds no
        /// conflict.
        /// </summary>
        private IEnumerable<string> GetSelectedExportExtensions()
        {
            if (exportIMU.Checked)
                yield return ".IMU.csv";
            if (exportGPS.Checked)
                yield return ".GPS.csv";
            if (ExportPT100.Checked)
                yield return ".PT100.csv";
        }

        /// <summary>
        /// Adds a timestamped line, keeps the log bounded and preserves the user's selection. Above
        /// 200 lines the oldest 100 are dropped and the selection is shifted back by the number of
        /// characters removed.
        /// </summary>
        private void AppendAutomaticExportStatus(string message)
        {
            int selectionStart = automaticExportStatus.SelectionStart;
            int selectionLength = automaticExportStatus.SelectionLength;
            if (automaticExportStatus.Lines.Length > 200)
            {
                int textLengthBeforeTrim = automaticExportStatus.TextLength;
                automaticExportStatus.Lines = automaticExportStatus.Lines.Skip(100).ToArray();
                int removedLength = textLengthBeforeTrim - automaticExportStatus.TextLength;
                // Example: selection start 500, length 40, and 300 characters removed gives end
                // 240, start 200, length 40. If the selection lay wholly in the removed part
                // (start 100, length 50), end and start become 0 and length 0, so the caret moves
                // to the end.
                int selectionEnd = Math.Max(0, selectionStart + selectionLength - removedLength);
                selectionStart = Math.Max(0, selectionStart - removedLength);
                selectionLength = Math.Max(0, selectionEnd - selectionStart);
            }
            automaticExportStatus.AppendText(
                DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
            // A live selection is restored and the box does not scroll, so text the user is
            // copying stays marked. Otherwise the caret goes to the end and the newest line
            // scrolls into view.
            if (selectionLength > 0)
            {
                automaticExportStatus.Select(selectionStart, selectionLength);
                return;
            }
            automaticExportStatus.SelectionStart = automaticExportStatus.TextLength;
            automaticExportStatus.ScrollToCaret();
        }

        private void CopyAutomaticExportLog(object sender, EventArgs e)
        {
            // Clipboard.SetText throws on an empty string, so an empty log is skipped.
            if (string.IsNullOrEmpty(automaticExportStatus.Text))
            {
                return;
            }

            // Clipboard.SetText raises ExternalException when the clipboard cannot be opened. The
            // user is asked to retry instead of the form crashing.
            try
            {
                Clipboard.SetText(automaticExportStatus.Text);
            }
            catch (ExternalException)
            {
                MessageBox.Show("The clipboard is busy. Please try copying again.", "Copy log");
            }
        }

        /// <summary>
        /// A new array is built on each access. Its order matches the metadata array in
        /// AnalyseSingleFile_Click (Versions, Imu, Pt100, Analog, Dwo, DebugMessages), and the
        /// index pairing there depends on it.
        /// </summary>
        private TextBox[] singleFileMetadataFields => new[]
        {
            singleFileVersionsTextBox,
            singleFileImuTextBox,
            singleFilePt100TextBox,
            singleFileAnalogTextBox,
            singleFileDwoTextBox,
            singleFileDebugTextBox
        };

        /// <summary>
        /// Ignored while an analysis runs. Results are cleared only when the path differs
        /// case-insensitively, so selecting the same file again keeps its results. The button is
        /// enabled only if the file exists.
        /// </summary>
        private void SelectSingleFile(string path)
        {
            if (isSingleFileAnalysisRunning || string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            if (!string.Equals(FileToOpen.Text, path, StringComparison.OrdinalIgnoreCase))
            {
                FileToOpen.Text = path;
                ResetSingleFileResults();
                foreach (var field in singleFileMetadataFields)
                {
                    field.Text = "Noch nicht analysiert.";
                }
            }
            analyseSingleFileButton.Enabled = File.Exists(path);
        }

        /// <summary>
        /// Picks a path in priority order: the first checked dataset file, then the selected grid
        /// row with the lowest index that has a path, then the selected tree node if it is a file
        /// node. If none is found, the current selection stays.
        /// </summary>
        private void CopyDataSetSelectionToSingleFile()
        {
            string candidate = GetCheckedDataSetFilePaths().FirstOrDefault();
            if (candidate == null && dataSetGrid != null)
            {
                candidate = dataSetGrid.SelectedRows
                    .Cast<DataGridViewRow>()
                    .OrderBy(row => row.Index)
                    .Select(row => row.DataBoundItem as DataSetGridEntry)
                    .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.FilePath))
                    .Select(entry => ResolveDataOverviewPath(entry.FilePath))
                    .FirstOrDefault();
            }
            if (candidate == null && dataSetTreeView?.SelectedNode?.Tag is DataSetTreeTag tag
                && tag.IsFileNode)
            {
                candidate = tag.FullPath;
            }
            if (candidate != null)
            {
                SelectSingleFile(candidate);
            }
        }

        /// <summary>
        /// Sets the summary labels to "-/-", turns both pass/fail indicators neutral and clears the
        /// system log.
        /// </summary>
        private void ResetSingleFileResults()
        {
            foreach (var label in new[] { GNSSdistance, SpeedVMean, SpeedVMax, PT1average, LoggerFWVersion })
            {
                label.Text = "-/-";
            }
            QSPass.BackColor = QSCheck.BackColor = Color.Transparent;
            QSPass.Text = QSCheck.Text = "Pass/Fail";
            SysLog.Clear();
        }

        private async void AnalyseSingleFile_Click(object sender, EventArgs e)
        {
            // Refuses while any other long operation runs, including an automatic export.
            if (isSingleFileAnalysisRunning || isMapGraphGenerationRunning || isDataScanRunning || isExportRunning)
            {
                return;
            }
            string path = FileToOpen.Text;
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "Bitte eine vorhandene Logdatei auswählen.", "Single File Check", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // CSV files are treated as reference data. They skip the minimum-size check and the
            // logger metadata read.
            bool isCsv = string.Equals(IOPath.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);
            if (!isCsv && !ImportHelper.IsLargeEnoughLogFile(path))
            {
                MessageBox.Show(this, "Es werden nur Dateien mit mehr als 100 kByte (100.000 Byte) geladen.", "Datei zu klein", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The flag is set before the first await, and the tabs and buttons are disabled so
            // nothing else can start. The finally block restores all of them.
            isSingleFileAnalysisRunning = true;
            analyseSingleFileButton.Enabled = OpenHex.Enabled = false;
            MainTabs.Enabled = false;
            try
            {
                ResetSingleFileResults();
                foreach (var field in singleFileMetadataFields)
                {
                    field.Text = "Analyse läuft …";
                }

                if (isCsv)
                {
                    foreach (var field in singleFileMetadataFields)
                    {
                        field.Text = "In CSV-Referenzdaten nicht enthalten.";
                    }
                    singleFileVersionsTextBox.Text = "CSV-Referenzdaten (FormatDataCSV_R1)\r\n10 Hz; gpsSog [m/s]; gpsCog [°]; gpsNumsat."; 
                }
                else
                {
                    // The metadata read runs on the thread pool.
                    var metadata = await Task.Run(() => LogFileMetadata.Read(path));
                    var values = new[] { metadata.Versions, metadata.Imu, metadata.Pt100, metadata.Analog, metadata.Dwo, metadata.DebugMessages };
                    // Entry i of values fills field i of singleFileMetadataFields. An empty list
                    // shows a not-present text instead of a blank box.
                    for (int i = 0; i < values.Length; i++)
                    {
                        singleFileMetadataFields[i].Text = values[i].Count == 0
                            ? "Nicht in der Datei vorhanden."
                            : string.Join(Environment.NewLine, values[i]);
                    }
                    // Replaces the generic not-present text with one that names the expected
                    // message type.
                    if (metadata.DebugMessages.Count == 0)
                    {
                        singleFileDebugTextBox.Text = "Keine $GNTXT-Debugmeldungen in der Datei vorhanden.";
                    }
                }
                // If this analysis throws, the catch also overwrites the metadata fields that were
                // just filled.
                await AnalyseSingleFileAsync(path);
            }
            catch (Exception ex)
            {
                // Any failure, in the metadata read or in the analysis, clears all results and
                // shows the message in SysLog and in a dialog.
                ResetSingleFileResults();
                foreach (var field in singleFileMetadataFields)
                {
                    field.Text = "Analyse fehlgeschlagen.";
                }
                SysLog.Text = "ERROR: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Single File Check", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                isSingleFileAnalysisRunning = false;
                MainTabs.Enabled = true;
                OpenHex.Enabled = true;
                // Re-enabled only if the path in the box still exists.
                analyseSingleFileButton.Enabled = File.Exists(FileToOpen.Text);
            }
        }

        private void LogStartup(string message)
        {
            // All startup tracing goes to StartupDiagnostics under the Form1 source.
            StartupDiagnostics.Write("Form1", message);
        }

        /// <summary>
        /// Logs before and after Directory.Exists. A start entry with no matching end entry shows
        /// that the check never returned.
        /// </summary>
        private bool CheckDirectoryExistsWithStartupLog(string path, string context)
        {
            LogStartup(context + " | Directory.Exists start | path=" + path);
            bool exists = Directory.Exists(path);
            LogStartup(string.Format(CultureInfo.InvariantCulture, "{0} | Directory.Exists end | exists={1} | path={2}", context, exists, path));
            return exists;
        }

        /// <summary>
        /// Same start and end logging around File.Exists.
        /// </summary>
        private bool CheckFileExistsWithStartupLog(string path, string context)
        {
            LogStartup(context + " | File.Exists start | path=" + path);
            bool exists = File.Exists(path);
            LogStartup(string.Format(CultureInfo.InvariantCulture, "{0} | File.Exists end | exists={1} | path={2}", context, exists, path));
            return exists;
        }

        /// <summary>
        /// Both the full path and its root lose trailing separators before a case-insensitive
        /// comparison. "C:\" gives "C:" for both and returns true. "C:\Data" differs from "C:" and
        /// returns false. Paths that GetFullPath rejects return false.
        /// </summary>
        private bool IsRootDataStoragePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string root = Path.GetPathRoot(fullPath)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return !string.IsNullOrWhiteSpace(root) && string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shown at most once per form instance. Afterwards the Tool Settings tab is selected if it
        /// exists.
        /// </summary>
        private void ShowRootPathAutoLoadWarning()
        {
            if (rootPathAutoLoadWarningShown)
            {
                return;
            }

            rootPathAutoLoadWarningShown = true;
            MessageBox.Show(
                "The data storage path is set to a drive root. Automatic dataset loading is disabled for root paths because scanning the entire drive can block the user interface. Please choose a specific subfolder in Tool Settings.",
                "Automatic Dataset Loading Disabled",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            if (ToolSettings != null)
            {
                MainTabs.SelectedTab = ToolSettings;
            }
        }

        /// <summary>
        /// Shows whether the DataDir setting exists (green when it does, otherwise pink with the
        /// Tool Settings tab selected). Then loads and binds the data overview, applies overrides
        /// and device orientations, and queues the dataset tree load. The Restart button on Tool
        /// Settings runs it again for the folder just chosen.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            LogStartup("Form1_Load enter");
            LogStartup("Form1_Load before reading DataDir setting");
            datastoragepath.Text = Settings.Default.DataDir;
            LogStartup("Form1_Load after reading DataDir setting | DataDir=" + datastoragepath.Text);
            if (!string.IsNullOrWhiteSpace(datastoragepath.Text)
                && CheckDirectoryExistsWithStartupLog(datastoragepath.Text, "Form1_Load DataDir"))
            {
                datastoragepath.BackColor = Color.LightGreen;
            }
            else
            {
                // switch to tool settings
                foreach (TabPage existingTab in MainTabs.TabPages)
                {
                    // The tab is found by its caption text, so renaming the tab breaks this
                    // lookup.
                    if (existingTab.Text == "Tool Settings")
                    {
                        MainTabs.SelectedTab = existingTab;
                        break;
                    }
                }
                datastoragepath.BackColor = Color.MistyRose;
            }

            //load data overview list
            LogStartup("Form1_Load before LoadDataOverview");
            List<DataOverview> initialDataOverview = LoadDataOverview();
            LogStartup(string.Format("Form1_Load after LoadDataOverview | count={0}", initialDataOverview.Count));
            // The list is replaced first, then the path index is invalidated and the handler
            // attached to the new list, so the index never serves entries from the empty initial
            // list.
            dataoverviewlist = new BindingList<DataOverview>(initialDataOverview);
            this.InvalidateDataOverviewEntryByPathIndex();
            dataoverviewlist.ListChanged += Dataoverviewlist_ListChanged;

            dataOverviewBindingSource.DataSource = dataoverviewlist;
            dataOverviewGrid.DataSource = dataOverviewBindingSource;
            // Overrides must be loaded before they are applied to the entries.
            LoadDataSetOverrides();
            ApplyDataSetOverridesToAllEntries();
            LoadDeviceOrientations();
            RefreshDeviceOrientationRows();

            if (dataSetStatusLabel != null)
            {
                dataSetStatusLabel.Text = "Dataset tree not loaded yet. Open the tab and click Refresh if needed.";
            }

            // BeginInvoke runs the lambda after Load returns. The tree loads only when the DataSet
            // tab is selected and the path is not a drive root, and IsDisposed guards against a
            // form closed in between.
            BeginInvoke(new Action(() =>
            {
                LogStartup("Form1_Load BeginInvoke enter");
                if (!IsDisposed && MainTabs != null && MainTabs.SelectedTab == DataSet)
                {
                    if (IsRootDataStoragePath(datastoragepath.Text))
                    {
                        LogStartup("Form1_Load BeginInvoke blocked | root data storage path");
                        ShowRootPathAutoLoadWarning();
                    }
                    else
                    {
                        LogStartup("Form1_Load BeginInvoke before EnsureDataSetTreeLoaded");
                        EnsureDataSetTreeLoaded();
                        LogStartup("Form1_Load BeginInvoke after EnsureDataSetTreeLoaded");
                    }
                }
                LogStartup("Form1_Load BeginInvoke exit");
            }));

            LogStartup("Form1_Load exit");
        }
        // define a list of Gps positions
        public List<GPSpos> GPSposList = new List<GPSpos>(); //  the main GPS ist to be plotted on the map

        public List<GPSpos> GPSposRef = new List<GPSpos>(); //  a GPS list that is added to the map, for instance reference or competitor tracks
        public List<GPSpos> GPSposRef2 = new List<GPSpos>(); // a second GPS list that is added for instance a competitor
        internal List<PowerOnMarkerEntry> PowerOnMarkers = new List<PowerOnMarkerEntry>();
        internal List<SetMarkerEntry> SetMarkers = new List<SetMarkerEntry>();
		

        // Global variable to store GPS coordinates from the selected checkpoint
        private List<GPSpos> gpsCoordinates = new List<GPSpos>();
        /// <summary>
        /// Two integer-keyed dictionaries pair each route overlay with its own position list.
        /// </summary>
        private readonly Dictionary<int, GMap.NET.WindowsForms.GMapOverlay> mapRouteOverlaysByZoom = new Dictionary<int, GMap.NET.WindowsForms.GMapOverlay>();
        private readonly Dictionary<int, List<GPSpos>> mapRoutePositionsByZoom = new Dictionary<int, List<GPSpos>>();
        private readonly Dictionary<long, List<GPSpos>> mapTooltipSpatialIndex = new Dictionary<long, List<GPSpos>>();
        private List<GPSpos> mapRouteSourcePositions = new List<GPSpos>();
        private readonly List<GMarkerGoogle> mapPowerOnMarkers = new List<GMarkerGoogle>();
        /// <summary>
        /// Stores a pixel offset per gap marker.
        /// </summary>
        private readonly Dictionary<GMarkerGoogle, Point> mapGapMarkerOffsets = new Dictionary<GMarkerGoogle, Point>();

        public List<PT1xpos> PT1xposList = new List<PT1xpos>();
        public List<VxPos> VxPosList = new List<VxPos>();
        public List<DSNEntry> DSNlist = new List<DSNEntry>();
        public List<GnssAccelerationEntry> GnssAccelerationList = new List<GnssAccelerationEntry>();
        private List<GnssAccelerationEntry> gnssVectorDisplayList = new List<GnssAccelerationEntry>();


        /// <summary>
        /// Fixed sizes: 25 satellite-count slots, 21 bins for speed and for each IMU axis, and 20
        /// distance bins. An index outside these sizes throws.
        /// </summary>
        public int[] NumOfSat = new int[25];
        public int[] SpeedHistogram = new int[21];
        public int[] IMUlongHisto = new int[21];
        public int[] IMUlatHisto = new int[21];
        public int[] HistoDist = new int[20];
        public BindingList<DataOverview> dataoverviewlist = new BindingList<DataOverview>();
        public BindingSource dataOverviewBindingSource = new BindingSource();
        /// <summary>
        /// A case-insensitive lookup from path to overview entry. The dirty flag and base path
        /// record when it must be rebuilt.
        /// </summary>
        private Dictionary<string, DataOverview> dataOverviewEntryByPathIndex = new Dictionary<string, DataOverview>(StringComparer.OrdinalIgnoreCase);
        private bool dataOverviewEntryByPathIndexDirty = true;
        private string dataOverviewEntryByPathIndexBasePath = string.Empty;
        private List<string> reportDataSetFilePaths = new List<string>();
        private string dataOverviewFileVersion = "2.6"; // version string of the DataObject.xml structure
        private readonly Dictionary<string, DataSetOverride> dataSetOverrides = new Dictionary<string, DataSetOverride>(StringComparer.OrdinalIgnoreCase); // manual dataset entries, such as Valkenswaard_A2
        private DateTime lastMapToolTipLookupUtc = DateTime.MinValue;
        private List<GPSpos> mapTooltipPositions = new List<GPSpos>(); // time-sorted GPS positions for local map marker tooltip lookup
        private List<VxPos> mapTooltipVelocitySamples = new List<VxPos>(); // time-sorted GNSS velocity samples for local map marker tooltip lookup
        private List<DSNEntry> mapTooltipDsnSamples = new List<DSNEntry>(); // time-sorted cn0 samples for local map marker tooltip lookup
        private List<PT1xpos> mapTooltipTemperatureSamples = new List<PT1xpos>(); // time-sorted PT1/PT2 samples for local map marker tooltip lookup
        private BindingList<Device> deviceListbinding = new BindingList<Device>();
        private readonly BindingList<DeviceOrientationRow> deviceOrientationRows = new BindingList<DeviceOrientationRow>();
        /// <summary>
        /// Vehicle IDs are compared case-insensitively, so duplicates that differ only in case
        /// collapse.
        /// </summary>
        private readonly HashSet<string> currentAnalysisVehicleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Stores all currently running FTP processes
        private HashSet<string> runningFtpIps = new HashSet<string>();

        /// <summary>
        /// The field initializer runs before the constructor body, so this default is in place when
        /// the settings initialisers run.
        /// </summary>
        private CalculationVersion activeCalculationVersion =
            CalculationVersion.EceNovember2026;
        public List<AnalogSample> AnalogSamples = new List<AnalogSample>();


        /// <summary>
        /// Builds the designer controls, then, outside the designer, sets up charts, map helpers,
        /// grids and dataset tabs. It restores checkbox settings, subscribes events and hides the
        /// main UI if the licence has expired.
        /// </summary>
        public Form1()
        {
            LogStartup("Form1 ctor enter");
            InitializeComponent();
            LogStartup("Form1 ctor after InitializeComponent");

             
            // In the Visual Studio designer only the designed controls are built. Settings, map
            // events and chart setup are skipped.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }
            InitializeAccelerationHeatmap();
            InitializeAccelerationSectionPlot();
            InitializeEvaluationTable();
            InitializeMapRouteTooltip();
            InitializeMapRouteLegend();
            gmap.OnMapZoomChanged += Gmap_OnMapZoomChanged;
            // Selects the first color when none is selected and items exist.
            if (MapItemColor != null && MapItemColor.SelectedIndex < 0 && MapItemColor.Items.Count > 0)
            {
                MapItemColor.SelectedIndex = 0;
            }
            // These tabs stay in the designed layout but are removed from the running form.
            MainTabs.TabPages.Remove(GarleraIntern);
            MainTabs.TabPages.Remove(this.DataOverview);
            LogStartup("Form1 ctor after tab visibility adjustments");

            ApplyAxisLineStylesToAllCharts(this);
            LogStartup("Form1 ctor after ApplyAxisLineStylesToAllCharts");

            InitDataGridView();
            LogStartup("Form1 ctor after InitDataGridView");
            InitializeDeviceOrientationTable();
            LogStartup("Form1 ctor after InitializeDeviceOrientationTable");
            InitDataOverviewGrid();
            LogStartup("Form1 ctor after InitDataOverviewGrid");
            InitializeDataSetTab();
            InitializeExportSourceSelection();

            // Wire up hover events for velocity chart
            InitializeVelocityChartInteractions();
            InitializeDsnChartInteractions();
            InitializeAnalogChart();
            InitializeTemperatureChartInteractions();
            InitializeTemperatureSourceSettings();
            InitializeCalculationVersionSettings();
            LogStartup("Form1 ctor after chart and dataset initialization");

            ChartVhisto.Visible = true;
            ChartVhisto.Titles.Clear();
            ChartVhisto.Titles.Add("Speed Histogram");

            // set check boxes for settings
            DebugONOFF.Checked = Settings.Default.DebugOut;
            ShowGaps.Checked = Settings.Default.CfgShowGaps;
            checkBox1.Checked = Settings.Default.CfgLoadCheckpoints;
            //add event handler for tab control change
            MainTabs.SelectedIndexChanged += MainTabs_SelectedIndexChanged;
            this.Resize += Form1_Resize;
            tabPage3.SizeChanged += TabPage3_SizeChanged;
            Shown += Form1_Shown;
            Activated += (sender, args) => LogStartup("Form1 Activated");
            ResizeChartsGrid();
            LogStartup("Form1 ctor after ResizeChartsGrid");

            // On expiry the tabs and file controls are hidden and an expiry notice is shown. The
            // constructor still completes.
            if (IsFreeLicenseExpired(DateTime.Today))
            {
                MainTabs.Visible = false;
                LicenseExpired.Visible = true;
                OpenHex.Visible = false;
                FileToOpen.Visible = false;
                progressBar1.Visible = false;
            }
            LogStartup("Form1 ctor exit");
        }

        /// <summary>
        /// Compares dates only. The cutoff day itself still counts as valid, and expiry starts the
        /// day after.
        /// </summary>
        private static bool IsFreeLicenseExpired(DateTime date)
        {
            return date.Date > new DateTime(2027, 4, 1);
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            LogStartup("Form1 Shown");
            // Runs once the form has been shown, after its initial layout.
            ApplyInitialDataSetSplitterDistance();
        }
        /// <summary>
        /// Accepts one path or a ';'-separated list. The label shows the raw string, and the box
        /// lists file names one per line, so " C:\a\x.hex; C:\b\y.hex" becomes "x.hex" and "y.hex".
        /// </summary>
        public void UpdateSelectedFileLabel(string filePath)
        {
            selectedfile.Text = "Selected file: " + filePath;

            // Populate the file list in the text box
            var fileNames = filePath
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => path.Trim())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.GetFileName(path));

            FileListTextBox.Text = string.Join(Environment.NewLine, fileNames);
        }

        
        /// <summary>
        /// Treats the LastCheckpointDir setting as a file path and loads it only if the file
        /// exists. Exceptions are shown in a message box.
        /// </summary>
        private void LoadLastUsedFile()
        {
            var lastFile = Settings.Default.LastCheckpointDir;
            LogStartup("LoadLastUsedFile enter | LastCheckpointDir=" + lastFile);
            if (!string.IsNullOrEmpty(lastFile) && CheckFileExistsWithStartupLog(lastFile, "LoadLastUsedFile"))
            {
                try
                {
                    LogStartup("LoadLastUsedFile before LoadGPSFromXml");
                    LoadGPSFromXml(lastFile);
                    LogStartup("LoadLastUsedFile after LoadGPSFromXml");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Laden der letzten Datei: " + ex.Message, "Fehler");
                }
            }
            LogStartup("LoadLastUsedFile exit");
        }
        /// <summary>
        /// Clears gpsCoordinates, then loads the XML named by the LastCheckpointDir setting and
        /// puts its Content element into richTextBox1 as RTF. A missing Content element shows a
        /// warning, and load or RTF errors are swallowed.
        /// </summary>
        private void LoadGPSFromXml(string filePath)
        {
            gpsCoordinates.Clear();
            try
            {
                XElement contentElement = XDocument.Load(Settings.Default.LastCheckpointDir).Root.Element("Content");
                if (contentElement != null)
                {
                    richTextBox1.Rtf = contentElement.Value;
                    // Mono raises no TextChanged for Rtf, so the lines are read here.
                    richTextBox1_TextChanged(richTextBox1, EventArgs.Empty);
                }
                else MessageBox.Show("Ungültige XML-Datei: Kein Inhalt gefunden.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception)
            {
                // no valid XML or no RTF content – gpsCoordinates stays empty
            }
        }

        /// <summary>
        /// The tooltip appears after 150 ms, stays for 5 s and reappears after 100 ms. ShowAlways
        /// lets it show while the form is inactive.
        /// </summary>
        private void InitializeMapRouteTooltip()
        {
            mapRouteToolTip = new ToolTip
            {
                AutoPopDelay = 5000,
                InitialDelay = 150,
                ReshowDelay = 100,
                ShowAlways = true
            };
        }

        /// <summary>
        /// Builds the legend once and places it on top of the map. It returns early when there is
        /// no map or the panel already exists. The panel starts hidden, a Paint handler draws the
        /// gradient bar, and PositionMapRouteLegend runs now and on every map resize.
        /// </summary>
        private void InitializeMapRouteLegend()
        {
            if (gmap == null || mapRouteLegendPanel != null)
            {
                return;
            }

            mapRouteLegendPanel = new Panel
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(260, 70),
                Visible = false
            };

            mapRouteLegendTitleLabel = new Label
            {
                AutoEllipsis = true,
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(8, 6),
                Size = new Size(242, 17),
                TextAlign = ContentAlignment.MiddleLeft
            };

            mapRouteLegendGradientPanel = new Panel
            {
                BackColor = Color.Transparent,
                Location = new Point(10, 28),
                Size = new Size(238, 14)
            };
            mapRouteLegendGradientPanel.Paint += MapRouteLegendGradientPanel_Paint;

            // The three 88-pixel labels start at 8, 85 and 164. With left, centre and right
            // alignment their text sits at the start, middle and end of the 238-pixel bar that
            // begins at 10.
            mapRouteLegendMinLabel = CreateMapRouteLegendValueLabel(new Point(8, 46), ContentAlignment.MiddleLeft);
            mapRouteLegendMidLabel = CreateMapRouteLegendValueLabel(new Point(85, 46), ContentAlignment.MiddleCenter);
            mapRouteLegendMaxLabel = CreateMapRouteLegendValueLabel(new Point(164, 46), ContentAlignment.MiddleRight);

            mapRouteLegendPanel.Controls.Add(mapRouteLegendTitleLabel);
            mapRouteLegendPanel.Controls.Add(mapRouteLegendGradientPanel);
            mapRouteLegendPanel.Controls.Add(mapRouteLegendMinLabel);
            mapRouteLegendPanel.Controls.Add(mapRouteLegendMidLabel);
            mapRouteLegendPanel.Controls.Add(mapRouteLegendMaxLabel);
            gmap.Controls.Add(mapRouteLegendPanel);
            gmap.Resize += (sender, args) => PositionMapRouteLegend();
            PositionMapRouteLegend();
        }

        /// <summary>
        /// Value labels use the form's font family at 8 pt with a fixed 88×16 size. AutoEllipsis
        /// shortens values that do not fit.
        /// </summary>
        private Label CreateMapRouteLegendValueLabel(Point location, ContentAlignment alignment)
        {
            return new Label
            {
                AutoEllipsis = true,
                Font = new Font(Font.FontFamily, 8F, FontStyle.Regular),
                Location = location,
                Size = new Size(88, 16),
                TextAlign = alignment
            };
        }
		
    }
}
