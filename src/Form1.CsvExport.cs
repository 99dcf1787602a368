/*
 * Turns ticked dataset files, one chosen file, or a watched folder into CSV exports, and builds
 * the dataset tree that users tick files from. A click on the start button checks the source, the
 * export types and the target folder, sets isExportRunning, and calls ExecuteDataExport. That
 * method analyses each file (or the whole ticked group) and then writes one CSV per ticked type.
 * The writers read DSNlist, GPSposList and the temperature samples held on the form, so each write
 * must follow the analysis of the files it is named after. A stop request ends the run between
 * steps by throwing OperationCanceledException, which the click handler catches. Tree checks
 * spread down to children and up to parents, and they decide what the grid shows and which files
 * count as ticked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.DirectoryServices.ActiveDirectory;
using System.Windows.Forms.DataVisualization.Charting;
using GMap.NET.MapProviders;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using System.Xml.Linq;
using System.ComponentModel.Design;
using GMap.NET;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Shapes = MigraDoc.DocumentObjectModel.Shapes;
using PdfSharp.Pdf;
using Document = MigraDoc.DocumentObjectModel.Document;
using Path = System.IO.Path;
using PdfSharp.Drawing;
using PdfSharp.Drawing.BarCodes;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using Console = System.Console;
using Font = MigraDoc.DocumentObjectModel.Font;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        private int exportRunGeneration;

        /// <summary>
        /// Brings every export control in line with the current source mode and busy state, and is
        /// called again whenever a run starts or ends. Busy means a manual export is running,
        /// folder monitoring is on, or an automatic tick is running. While busy, every input that
        /// could change the running export is locked.
        /// </summary>
        private void UpdateExportSourceControls()
        {
            var singleFileExport = IsSingleFileExport;
            var automaticExport = IsAutomaticExport;
            var exportBusy = isExportRunning || IsMonitoringExports || automaticExportTickRunning;

            ExportList.Visible = !singleFileExport && !automaticExport;
            label90.Text = automaticExport ? "Watch directory (5 seconds stable)" :
                           singleFileExport ? "Selected file (full path)" : "Selected files in 'Data Set'";
            selectExportFile.Visible = singleFileExport || automaticExport;
            selectExportFile.Text = automaticExport ? "Select directory..." : "Select file...";
            exportSingleFilePath.Visible = singleFileExport;
            automaticExportDirectoryPath.Visible = automaticExport;
            automaticExportStatus.Visible = automaticExport;
            GroupFiles.Enabled = !singleFileExport && !automaticExport && !exportBusy;
            // The mode panel stays usable while monitoring so the user can still switch modes;
            // during a manual export it is locked.
            exportSourceModePanel.Enabled = !exportBusy || IsMonitoringExports;
            selectExportFile.Enabled = !exportBusy;
            FindExportDir.Enabled = !exportBusy;
            exportdir.Enabled = !exportBusy;
            exportIMU.Enabled = exportGPS.Enabled = ExportPT100.Enabled = radioButton1.Enabled = radioButton2.Enabled = !exportBusy;
            if (imuExportUnitComboBox != null)
            {
                imuExportUnitComboBox.Enabled = exportIMU.Checked && !exportBusy;
            }
            // The start button is disabled only while an automatic tick runs without monitoring.
            // During a manual run it stays enabled, because a second click is how the user asks to
            // stop.
            button10.Enabled = !automaticExportTickRunning || IsMonitoringExports;
            button10.Text = automaticExport ? (IsMonitoringExports ? "Stop monitoring" : "Start monitoring") : "Start Export";
        }

        /// <summary>
        /// In automatic mode the same button picks the watched directory, so the handler hands off
        /// and returns before any file dialog opens.
        /// </summary>
        private void SelectExportFile_Click(object sender, EventArgs e)
        {
            if (IsAutomaticExport)
            {
                SelectAutomaticExportDirectory();
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Select file to convert and export";
                dialog.Filter = "Log / reference data|*.hex;*.txt;*.csv|Reference CSV files|*.csv|HEX Files|*.hex|Text Files|*.txt";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;

                // The dialog reopens at the previously chosen file when it still exists; otherwise
                // it opens in the data storage folder if that exists.
                if (File.Exists(exportSingleFilePath.Text))
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(exportSingleFilePath.Text);
                    dialog.FileName = Path.GetFileName(exportSingleFilePath.Text);
                }
                else if (Directory.Exists(datastoragepath.Text))
                {
                    dialog.InitialDirectory = datastoragepath.Text;
                }

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The full path is stored because StartExportButton_Click checks File.Exists on
                // this exact text.
                exportSingleFilePath.Text = Path.GetFullPath(dialog.FileName);
                // Clears any selection and puts the caret at the start of the path.
                exportSingleFilePath.SelectionStart = 0;
                exportSingleFilePath.SelectionLength = 0;

                // A new file means any green or rose colour and any filled progress bar from the
                // last run no longer apply, so both are reset.
                ResetStartExportButtonVisualState();
                ResetExportProgressBar();
            }
        }

        /// <summary>
        /// Prepares an export from the dataset tab without starting it. The handler fills the
        /// export list with the checked files, switches to selected-files mode, and opens the
        /// export tab. It refuses while any export or monitoring is active, so the list shown never
        /// disagrees with a running job.
        /// </summary>
        private void ExportDataSetButton_Click(object sender, EventArgs e)
        {
            if (IsMonitoringExports || isExportRunning || automaticExportTickRunning)
            {
                MessageBox.Show("Please stop monitoring and wait for the current export to finish first.", "Export busy");
                return;
            }

            List<string> checkedFiles = GetCheckedDataSetFilePaths();
            if (checkedFiles.Count == 0)
            {
                MessageBox.Show(
                    "Please check at least one dataset entry first.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            exportSelectedFilesMode.Checked = true;
            UpdateExportFileList(checkedFiles);
            // Fills in a default target folder only when the user has not chosen one.
            EnsureExportDirectoryDefault();

            if (MainTabs != null && DataExport != null)
            {
                MainTabs.SelectedTab = DataExport;
            }
        }

        /// <summary>
        /// Shows only the file names, one per line. A null list or blank names produce empty or
        /// skipped lines, and the full paths are never shown here.
        /// </summary>
        private void UpdateExportFileList(List<string> filePaths)
        {
            if (ExportList == null)
            {
                return;
            }

            ExportList.Text = string.Join(Environment.NewLine, (filePaths ?? new List<string>())
                .Select(path => Path.GetFileName(path))
                .Where(fileName => !string.IsNullOrWhiteSpace(fileName)));
        }

        /// <summary>
        /// Only fills an empty target. Given a storage root, it creates the root's "export"
        /// subfolder on disk right away and uses it, so a later export can write there without
        /// asking.
        /// </summary>
        private void EnsureExportDirectoryDefault()
        {
            if (exportdir == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(exportdir.Text))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(datastoragepath?.Text))
            {
                var defaultExportDirectory = Path.Combine(datastoragepath.Text, "export");
                Directory.CreateDirectory(defaultExportDirectory);
                exportdir.Text = defaultExportDirectory;
            }
        }

        /// <summary>
        /// Turning off UseVisualStyleBackColor is needed, otherwise the theme paints over the
        /// custom back colour.
        /// </summary>
        private void SetStartExportButtonVisualState(Color backColor)
        {
            if (button10 == null)
            {
                return;
            }

            button10.UseVisualStyleBackColor = false;
            button10.BackColor = backColor;
        }

        private void ResetStartExportButtonVisualState()
        {
            if (button10 == null)
            {
                return;
            }

            button10.UseVisualStyleBackColor = true;
            button10.BackColor = SystemColors.Control;
        }

        /// <summary>
        /// Minimum 0, Maximum 1 and Value 0 give an empty bar without relying on the previous
        /// range.
        /// </summary>
        public void ResetExportProgressBar()
        {
            if (exportprogress == null)
            {
                return;
            }

            exportprogress.Minimum = 0;
            exportprogress.Maximum = 1;
            exportprogress.Value = 0;
        }

        public void ResetExportAndScanProgressBars()
        {
            ResetExportProgressBar();
            if (progressBar1 == null)
            {
                return;
            }

            progressBar1.Minimum = 0;
            progressBar1.Maximum = 1;
            progressBar1.Value = 0;
        }

        /// <summary>
        /// Does nothing unless IsExportRunning, so progress reports arriving outside a run cannot
        /// change the bar. The floor of 1 keeps the range valid: a maximum of 0 becomes 1, so the
        /// final fill to Maximum still shows a full bar when there was no work.
        /// </summary>
        public void SetExportProgressMaximum(int maximum)
        {
            if (exportprogress == null || !IsExportRunning)
            {
                return;
            }

            exportprogress.Minimum = 0;
            exportprogress.Maximum = Math.Max(1, maximum);
            exportprogress.Value = 0;
        }

        public void SetExportProgressValue(int value)
        {
            if (exportprogress == null || !IsExportRunning)
            {
                return;
            }

            // Clamps into the current range so out-of-range reports cannot make the ProgressBar
            // throw. For example, with range 0 to 10, a value of 15 shows 10 and a value of -3
            // shows 0.
            int safeValue = Math.Max(exportprogress.Minimum, Math.Min(value, exportprogress.Maximum));
            exportprogress.Value = safeValue;
        }

        /// <summary>
        /// Starts a manual export, or, in automatic mode, toggles monitoring. Button colours report
        /// the outcome: khaki while running, light green on success, misty rose after a stop, and
        /// the default colour after an error.
        /// </summary>
        private async void StartExportButton_Click(object sender, EventArgs e)
        {
            if (IsAutomaticExport)
            {
                ToggleAutomaticExportMonitoring();
                return;
            }

            // A click while an export is marked running becomes a stop request. The rose colour
            // shows that the request was accepted.
            if (isExportRunning)
            {
                RequestStopDataScan();
                SetStartExportButtonVisualState(Color.MistyRose);
                return;
            }

            List<string> selectedFilePaths;
            if (IsSingleFileExport)
            {
                if (!File.Exists(exportSingleFilePath.Text))
                {
                    MessageBox.Show("Please select an existing file to convert and export first.", "No File Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                selectedFilePaths = new List<string> { exportSingleFilePath.Text };
            }
            else
            {
                selectedFilePaths = GetCheckedDataSetFilePaths();
                if (selectedFilePaths.Count == 0)
                {
                    MessageBox.Show(
                        "Please check at least one dataset entry first.",
                        "No Selection",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                UpdateExportFileList(selectedFilePaths);
            }

            // Blocks the run only when all three type boxes exist and are all unticked, because
            // otherwise no CSV would be written.
            if (exportIMU != null && !exportIMU.Checked && exportGPS != null && !exportGPS.Checked && ExportPT100 != null && !ExportPT100.Checked)
            {
                MessageBox.Show(
                    "Please select at least one export type first.",
                    "No Export Type",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(exportdir?.Text))
            {
                MessageBox.Show("Please choose a valid target directory first.", "Invalid Target Directory", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var wasCancelled = false;

            try
            {
                // The running flag is set before the controls refresh, so the inputs lock before
                // any work begins. The stop flag is cleared so a stale request cannot cancel this
                // run.
                isExportRunning = true;
                exportRunGeneration++;
                UpdateExportSourceControls();
                stopDataScanRequested = false;
                SetStartExportButtonVisualState(Color.Khaki);
                ResetExportProgressBar();

                // Creates the target folder, including missing parents, so the writers never fail
                // on a missing directory.
                Directory.CreateDirectory(exportdir.Text);
                ExecuteDataExport(selectedFilePaths);
                // Fills the bar on success, whatever the last reported step was.
                SetExportProgressValue(exportprogress != null ? exportprogress.Maximum : 0);
                SetStartExportButtonVisualState(Color.LightGreen);
            }
            catch (OperationCanceledException)
            {
                wasCancelled = true;
                SetStartExportButtonVisualState(Color.MistyRose);
            }
            catch (Exception ex)
            {
                ResetStartExportButtonVisualState();

                MessageBox.Show(
                    "Export failed: " + ex.Message,
                    "Export Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block always clears the running and stop flags and unlocks the
                // controls, whether the run finished, was cancelled or failed.
                isExportRunning = false;
                UpdateExportSourceControls();
                stopDataScanRequested = false;
            }
            if (wasCancelled)
            {
                // After a cancel, the rose colour stays visible for 5 seconds. It is then reset
                // only if no new export has started and the export tab is still shown.
                int cancelledRunGeneration = exportRunGeneration;
                await Task.Delay(5000);

                if (!isExportRunning && cancelledRunGeneration == exportRunGeneration && MainTabs.SelectedTab == DataExport)
                {
                    ResetStartExportButtonVisualState();
                    ResetExportAndScanProgressBars();
                }
            }
        }

        /// <summary>
        /// The browser starts at the current target folder when it exists, otherwise at the data
        /// storage folder. Cancelling the dialog leaves the target unchanged.
        /// </summary>
        private void FindExportDir_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog directoryDialog = new FolderBrowserDialog())
            {
                if (!string.IsNullOrWhiteSpace(exportdir?.Text) && Directory.Exists(exportdir.Text))
                {
                    directoryDialog.SelectedPath = exportdir.Text;
                }
                else if (!string.IsNullOrWhiteSpace(datastoragepath?.Text) && Directory.Exists(datastoragepath.Text))
                {
                    directoryDialog.SelectedPath = datastoragepath.Text;
                }

                if (directoryDialog.ShowDialog(this) == DialogResult.OK && exportdir != null)
                {
                    exportdir.Text = directoryDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Precondition: filePaths is not empty, which both callers ensure. Grouped mode, used only
        /// when not in single-file mode, analyses all files together and writes one set of CSVs.
        /// Otherwise each file is analysed and written on its own. Stop checks come before and
        /// after each analysis, so a stop never interrupts a write that has already begun.
        /// </summary>
        private void ExecuteDataExport(List<string> filePaths)
        {
            if (!IsSingleFileExport && GroupFiles != null && GroupFiles.Checked)
            {
                if (ShouldStopDataScan())
                {
                    throw new OperationCanceledException("Export cancelled.");
                }

                AnalyzeDataForFilePaths(filePaths);

                if (ShouldStopDataScan())
                {
                    throw new OperationCanceledException("Export cancelled.");
                }

                // A grouped export is named after its first file. For example, the group [a.hex,
                // b.hex] yields a.IMU.csv and so on.
                string baseFileName = Path.GetFileNameWithoutExtension(filePaths.First());
                WriteSelectedExportFiles(baseFileName, true);
            }
            else
            {
                foreach (string filePath in filePaths)
                {
                    if (ShouldStopDataScan())
                    {
                        throw new OperationCanceledException("Export cancelled.");
                    }

                    // Only one path is passed, so the data written next comes from this file
                    // alone.
                    AnalyzeDataForFilePaths(new List<string> { filePath });

                    if (ShouldStopDataScan())
                    {
                        throw new OperationCanceledException("Export cancelled.");
                    }

                    string baseFileName = Path.GetFileNameWithoutExtension(filePath);
                    WriteSelectedExportFiles(baseFileName, true);
                }
            }
        }

        /// <summary>
        /// Writes one CSV per ticked type to the target folder, using the base name plus a type
        /// suffix. For example, run7 gives run7.IMU.csv, run7.GPS.csv and run7.PT100.csv. A blank
        /// base name or target writes nothing. Each file goes through AtomicExportFile.Write with
        /// the writer method and the overwrite flag.
        /// </summary>
        private void WriteSelectedExportFiles(string baseFileName, bool overwrite = true)
        {
            if (string.IsNullOrWhiteSpace(baseFileName) || string.IsNullOrWhiteSpace(exportdir?.Text))
            {
                return;
            }

            if (exportIMU != null && exportIMU.Checked)
            {
                AtomicExportFile.Write(
                    Path.Combine(exportdir.Text, baseFileName + ".IMU.csv"),
                    WriteImuExport,
                    overwrite);
            }

            if (exportGPS != null && exportGPS.Checked)
            {
                AtomicExportFile.Write(
                    Path.Combine(exportdir.Text, baseFileName + ".GPS.csv"),
                    WriteGpsExport,
                    overwrite);
            }

            if (ExportPT100 != null && ExportPT100.Checked)
            {
                AtomicExportFile.Write(
                    Path.Combine(exportdir.Text, baseFileName + ".PT100.csv"),
                    WriteTemperatureExport,
                    overwrite);
            }
        }

        /// <summary>
        /// Semicolon when radioButton2 is checked; a comma in every other case, including when the
        /// control is missing.
        /// </summary>
        private string GetSelectedExportDelimiter()
        {
            if (radioButton2 != null && radioButton2.Checked)
            {
                return ";";
            }

            return ",";
        }

        private void WriteImuExport(string filePath)
        {
            string delimiter = GetSelectedExportDelimiter();
            // The combo box index is cast directly to ImuExportUnit, so the list order must match
            // the enum order. Index 0 is used when the combo box does not exist.
            var selectedImuUnit = (ImuExportUnit)(imuExportUnitComboBox != null ? imuExportUnitComboBox.SelectedIndex : 0);

            // Passing false for append overwrites any content already at this path. UTF-8 is
            // passed explicitly.
            using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                ImuCsvExport.Write(sw, DSNlist, delimiter, selectedImuUnit);
            }
        }

        private void WriteGpsExport(string filePath)
        {
            string delimiter = GetSelectedExportDelimiter();

            using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                sw.NewLine = "\r\n";
                // The header joins names with the delimiter plus a space, giving "Date, Time,
                // PUBX" or "Date; Time; PUBX". The data rows use the same delimiter-and-space
                // pattern.
                sw.WriteLine(String.Join(delimiter + " ", new string[] { "Date", "Time", "PUBX" }));
                foreach (GPSpos point in GPSposList)
                {
                    // timestamp is read as Unix milliseconds and shown in local time. This is why
                    // the time column has .fff precision.
                    DateTime dateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)point.timestamp).LocalDateTime;
                    // The raw PUBX sentence keeps its own fields, but its commas are swapped for
                    // the chosen delimiter so the fields line up as CSV columns. A missing
                    // sentence writes an empty column.
                    string pubxText = (point.pubxRaw ?? string.Empty).Replace(",", delimiter);
                    // Invariant culture keeps the date and time separators fixed, whatever the
                    // system locale.
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "{0:yyyy.MM.dd}{3} {1:HH:mm:ss.fff}{3} {2}",
                        dateTime,
                        dateTime,
                        pubxText,
                        delimiter));
                }
            }
        }

        private void WriteTemperatureExport(string filePath)
        {
            string delimiter = GetSelectedExportDelimiter();

            using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                sw.NewLine = "\r\n";
                sw.WriteLine(String.Join(delimiter + " ", new string[] { "Date", "Time", "Milliseconds", "Temperature" }));
                // The choice between the maximum value and the normal temperature value is read
                // once per file, so every row uses the same column.
                bool useMaximum = ShouldUseTempMaxTemperature();
                List<PT1xpos> orderedSamples = GetOrderedTemperatureSamples();
                foreach (PT1xpos sample in orderedSamples)
                {
                    DateTime dateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime;
                    // Milliseconds get their own zero-padded column, so 7 ms is written as "007".
                    // The temperature always has two decimals with a dot, so 21.456 becomes
                    // "21.46" and cannot clash with a comma delimiter.
                    sw.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "{0:yyyy.MM.dd}{4} {1:HH:mm:ss}{4} {2:000}{4} {3:F2}",
                        dateTime,
                        dateTime,
                        dateTime.Millisecond,
                        GetTemperatureValue(sample, useMaximum),
                        delimiter));
                }
            }
        }

        /// <summary>
        /// Rebuilds the dataset tree from scratch in the chosen grouping mode. BeginUpdate holds
        /// off repainting until the tree is complete, and the grid is cleared first so it never
        /// shows rows from the old tree.
        /// </summary>
        private void RefreshDataSetTree()
        {
            if (dataSetTreeView == null || dataSetGrid == null)
            {
                return;
            }

            dataSetTreeView.BeginUpdate();
            dataSetTreeView.Nodes.Clear();
            dataSetGrid.DataSource = null;

            string rootPath = datastoragepath.Text?.Trim();
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
            {
                dataSetStatusLabel.Text = "Dataset root path is not available.";
                dataSetTreeView.EndUpdate();
                return;
            }

            try
            {
                TreeNode rootNode;
                // The FileManager mode walks the folders on disk. Date, Job, Set and vehicle modes
                // are built from dataoverviewlist instead. Any other value falls through to the
                // vehicle grouping.
                DataSetGroupingMode groupingMode = GetCurrentDataSetGroupingMode();

                if (groupingMode == DataSetGroupingMode.Filename)
                {
                    DirectoryInfo rootDirectory = new DirectoryInfo(rootPath);
                    rootNode = CreateDirectoryTreeNode(rootDirectory, rootPath);
                    if (rootNode != null)
                    {
                        rootNode.Text = rootDirectory.Name;
                    }
                }
                else if (groupingMode == DataSetGroupingMode.Date)
                {
                    rootNode = CreateDateGroupTree();
                }
                else if (groupingMode == DataSetGroupingMode.Job)
                {
                    // In Job, Set and vehicle modes, files inside each date are ordered by
                    // measurement date, then by path relative to storage, so the order stays the
                    // same between refreshes.
                    rootNode = CreateLogicalGroupTree("Jobs", item => item.Job, entries => entries
                        .OrderBy(entry => NormalizeGroupValue(entry.MeasDate))
                        .ThenBy(entry => MakeRelativeToDataStorage(ResolveDataOverviewPath(entry.Dateipfad))));
                }
                else if (groupingMode == DataSetGroupingMode.Set)
                {
                    rootNode = CreateLogicalGroupTree("Sets", item => item.Set, entries => entries
                        .OrderBy(entry => NormalizeGroupValue(entry.MeasDate))
                        .ThenBy(entry => MakeRelativeToDataStorage(ResolveDataOverviewPath(entry.Dateipfad))));
                }
                else
                {
                    rootNode = CreateLogicalGroupTree("Vehicle IDs", item => item.VehicleId, entries => entries
                        .OrderBy(entry => NormalizeGroupValue(entry.MeasDate))
                        .ThenBy(entry => MakeRelativeToDataStorage(ResolveDataOverviewPath(entry.Dateipfad))));
                }
                // A null root means nothing passed the filters, or the root folder could not be
                // read. The user gets a status message instead of an empty tree.
                if (rootNode == null)
                {
                    dataSetStatusLabel.Text = "No supported files found below the dataset path.";
                    dataSetTreeView.EndUpdate();
                    return;
                }

                dataSetTreeView.Nodes.Add(rootNode);
                rootNode.Expand();
                dataSetStatusLabel.Text = string.Format("Loaded dataset tree from {0} ({1})", rootPath, groupingMode);
            }
            catch (Exception ex)
            {
                dataSetStatusLabel.Text = "Failed to load dataset tree: " + ex.Message;
            }
            finally
            {
                dataSetTreeView.EndUpdate();
            }

            // The grid and the action buttons are refreshed from whatever is checked once the tree
            // is in place, and also after a load error.
            UpdateDataSetGridFromCheckedNodes();
            UpdateDataSetActionButtonState();
        }

        /// <summary>
        /// Builds a folder node recursively: subfolders first, then files, each sorted by name.
        /// Folders with nothing supported below them are pruned by returning null, except the base
        /// folder, which is compared ignoring case. Any error while listing a folder, such as
        /// denied access, drops that folder's whole subtree.
        /// </summary>
        private TreeNode CreateDirectoryTreeNode(DirectoryInfo directory, string basePath)
        {
            TreeNode directoryNode = new TreeNode(directory.Name)
            {
                Tag = new DataSetTreeTag
                {
                    FullPath = directory.FullName,
                    IsFileNode = false,
                    DisplayPath = MakeRelativeToDataStorage(directory.FullName)
                }
            };

            bool hasSupportedDescendant = false;

            try
            {
                foreach (DirectoryInfo childDirectory in directory.GetDirectories().OrderBy(d => d.Name))
                {
                    TreeNode childDirectoryNode = CreateDirectoryTreeNode(childDirectory, basePath);
                    if (childDirectoryNode != null)
                    {
                        directoryNode.Nodes.Add(childDirectoryNode);
                        hasSupportedDescendant = true;
                    }
                }

                foreach (FileInfo file in directory.GetFiles().OrderBy(f => f.Name))
                {
                    // Only supported extensions larger than 100000 bytes are listed, so small
                    // files stay out of the tree.
                    if (IsSupportedDataSetFile(file.Extension) && file.Length>ImportHelper.MinimumLogFileSizeBytes)
                    {
                        directoryNode.Nodes.Add(new TreeNode(file.Name)
                        {
                            Tag = new DataSetTreeTag
                            {
                                FullPath = file.FullName,
                                IsFileNode = true,
                                DisplayPath = MakeRelativeToDataStorage(file.FullName)
                            }
                        });
                        hasSupportedDescendant = true;
                    }
                }
            }
            catch
            {
                return null;
            }

            if (!hasSupportedDescendant && !string.Equals(directory.FullName, basePath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return directoryNode;
        }

        /// <summary>
        /// Builds a Dates root with one child per normalized measurement date and the files under
        /// each date. Entries with a null value, an unresolvable path, an unsupported extension or
        /// a file that is too small are filtered out first. Returns null when no date keeps a file.
        /// </summary>
        private TreeNode CreateDateGroupTree()
        {
            if (dataoverviewlist == null)
            {
                return null;
            }

            var entries = dataoverviewlist
                .Where(entry => entry != null)
                .Select(entry => new { Entry = entry, FullPath = ResolveDataOverviewPath(entry.Dateipfad) })
                .Where(item => !string.IsNullOrWhiteSpace(item.FullPath))
                .Where(item => IsSupportedDataSetFile(Path.GetExtension(item.FullPath)) && ImportHelper.IsLargeEnoughLogFile(item.FullPath))
                .ToList();

            TreeNode datesRoot = new TreeNode("Dates")
            {
                Tag = new DataSetTreeTag
                {
                    IsFileNode = false,
                    DisplayPath = "Dates"
                }
            };
            // Keys are compared as strings with an ordinal, case-insensitive order.
            // NormalizeGroupValue merges entries whose raw dates normalize to the same text.
            var groupedEntries = entries
                .GroupBy(item => NormalizeGroupValue(item.Entry.MeasDate))
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var group in groupedEntries)
            {
                TreeNode dateNode = new TreeNode(group.Key)
                {
                    Tag = new DataSetTreeTag
                    {
                        IsFileNode = false,
                        DisplayPath = group.Key
                    }
                };

                foreach (var item in group.OrderBy(item => MakeRelativeToDataStorage(item.FullPath), StringComparer.OrdinalIgnoreCase))
                {
                    dateNode.Nodes.Add(new TreeNode(Path.GetFileName(item.FullPath))
                    {
                        Tag = new DataSetTreeTag
                        {
                            FullPath = item.FullPath,
                            IsFileNode = true,
                            DisplayPath = MakeRelativeToDataStorage(item.FullPath)
                        }
                    });
                }

                if (dateNode.Nodes.Count > 0)
                {
                    datesRoot.Nodes.Add(dateNode);
                }
            }

            return datesRoot.Nodes.Count > 0 ? datesRoot : null;
        }

        /// <summary>
        /// Builds a three-level tree: primary key, then measurement date, then files.
        /// primarySelector picks the first grouping field, and secondaryOrder sorts the files
        /// inside each date. The same filters as the date tree apply. Empty date and key nodes are
        /// dropped, and null is returned when nothing remains.
        /// </summary>
        private TreeNode CreateLogicalGroupTree(string rootLabel, Func<DataOverview, string> primarySelector, Func<IEnumerable<DataOverview>, IOrderedEnumerable<DataOverview>> secondaryOrder)
        {
            if (dataoverviewlist == null)
            {
                return null;
            }

            var entries = dataoverviewlist
                .Where(entry => entry != null)
                .Select(entry => new { Entry = entry, FullPath = ResolveDataOverviewPath(entry.Dateipfad) })
                .Where(item => !string.IsNullOrWhiteSpace(item.FullPath))
                .Where(item => IsSupportedDataSetFile(Path.GetExtension(item.FullPath)) && ImportHelper.IsLargeEnoughLogFile(item.FullPath))
                .ToList();

            TreeNode root = new TreeNode(rootLabel)
            {
                Tag = new DataSetTreeTag
                {
                    IsFileNode = false,
                    DisplayPath = rootLabel
                }
            };

            var groupedRoots = entries
                .GroupBy(item => NormalizeGroupValue(primarySelector(item.Entry)))
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var rootGroup in groupedRoots)
            {
                TreeNode rootGroupNode = new TreeNode(rootGroup.Key)
                {
                    Tag = new DataSetTreeTag
                    {
                        IsFileNode = false,
                        DisplayPath = rootGroup.Key
                    }
                };

                var groupedDates = rootGroup
                    .GroupBy(item => NormalizeGroupValue(item.Entry.MeasDate))
                    .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

                foreach (var dateGroup in groupedDates)
                {
                    TreeNode dateNode = new TreeNode(dateGroup.Key)
                    {
                        Tag = new DataSetTreeTag
                        {
                            IsFileNode = false,
                            DisplayPath = rootGroup.Key + "\\" + dateGroup.Key
                        }
                    };

                    foreach (DataOverview entry in secondaryOrder(dateGroup.Select(item => item.Entry)))
                    {
                        // The path is resolved again because secondaryOrder yields bare entries.
                        // Entries that resolve to blank are skipped rather than shown as nameless
                        // nodes.
                        string fullPath = ResolveDataOverviewPath(entry.Dateipfad);
                        if (string.IsNullOrWhiteSpace(fullPath))
                        {
                            continue;
                        }

                        dateNode.Nodes.Add(new TreeNode(Path.GetFileName(fullPath))
                        {
                            Tag = new DataSetTreeTag
                            {
                                FullPath = fullPath,
                                IsFileNode = true,
                                DisplayPath = MakeRelativeToDataStorage(fullPath)
                            }
                        });
                    }

                    if (dateNode.Nodes.Count > 0)
                    {
                        rootGroupNode.Nodes.Add(dateNode);
                    }
                }

                if (rootGroupNode.Nodes.Count > 0)
                {
                    root.Nodes.Add(rootGroupNode);
                }
            }

            return root.Nodes.Count > 0 ? root : null;
        }

        /// <summary>
        /// Extension matching ignores case, so ".HEX" and ".hex" both count as long as
        /// DataSetSupportedExtensions lists that extension in either case.
        /// </summary>
        private static bool IsSupportedDataSetFile(string extension)
        {
            return DataSetSupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Setting Checked in code raises AfterCheck again. The guard flag makes those nested
        /// events return at once, so one user click spreads down and up only once. The finally
        /// block always clears the flag, so later clicks still work.
        /// </summary>
        private void DataSetTreeView_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (suppressDataSetAfterCheck)
            {
                return;
            }

            suppressDataSetAfterCheck = true;
            try
            {
                // Checking a folder or group checks every descendant, and unchecking clears them
                // all.
                SetChildNodesCheckedState(e.Node, e.Node.Checked);
                UpdateParentNodeCheckedState(e.Node.Parent);
            }
            finally
            {
                suppressDataSetAfterCheck = false;
            }

            UpdateDataSetGridFromCheckedNodes();
            UpdateDataSetActionButtonState();
        }

        private void SetChildNodesCheckedState(TreeNode node, bool isChecked)
        {
            foreach (TreeNode child in node.Nodes)
            {
                child.Checked = isChecked;
                SetChildNodesCheckedState(child, isChecked);
            }
        }

        /// <summary>
        /// Walks up to the root. A parent is checked only when it has children and all of them are
        /// checked. Unchecking one file therefore unchecks every ancestor, while checking the last
        /// unchecked sibling checks the parent.
        /// </summary>
        private void UpdateParentNodeCheckedState(TreeNode node)
        {
            while (node != null)
            {
                bool allChecked = node.Nodes.Count > 0 && node.Nodes.Cast<TreeNode>().All(child => child.Checked);
                node.Checked = allChecked;
                node = node.Parent;
            }
        }

        /// <summary>
        /// Checked nodes take priority: the grid follows the highlighted node only while nothing is
        /// checked.
        /// </summary>
        private void DataSetTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (GetCheckedTreeNodes().Any())
            {
                return;
            }

            UpdateDataSetGridForSelection(e.Node);
        }

        /// <summary>
        /// Collects checked nodes from every root node. A missing tree gives an empty list, never
        /// null, so callers can use Any without a null check.
        /// </summary>
        private List<TreeNode> GetCheckedTreeNodes()
        {
            List<TreeNode> checkedNodes = new List<TreeNode>();
            if (dataSetTreeView == null)
            {
                return checkedNodes;
            }

            foreach (TreeNode node in dataSetTreeView.Nodes)
            {
                CollectCheckedNodes(node, checkedNodes);
            }

            return checkedNodes;
        }
    }
}
