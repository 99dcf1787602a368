/*
 * Loads, repairs and shows the overview of recorded measurement sets, and drives the scan, import
 * and cancel state in the main window. LoadDataOverview either reads dataoverview.xml through
 * LoadDataOverviewTolerant, which strips invalid XML characters and deserializes each entry on its
 * own, or seeds and saves a demo entry. The version and load-problem flags set while loading are
 * exposed to callers, and a successful scan clears the problem flags. Scan and import work runs in
 * Begin/End pairs that share flags, byte counters and the status label, and the stop button
 * cancels whichever operation is active. The grid setup methods bind the overview, device and
 * orientation tables, and the overview table shows relative paths and sorts on header clicks.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        // ─── Datei-Verwaltung ─────────────────────────────────────────────────

        /// <summary>
        /// Loads dataoverview.xml from the data storage directory, or creates
        /// a demo entry and saves it when the file does not exist yet.
        /// </summary>
        private System.Collections.Generic.List<DataOverview> LoadDataOverview()
        {
            // The file is looked up in whatever folder the data storage text box holds at call
            // time, so that box must be filled before this runs.
            string filePath = Path.Combine(datastoragepath.Text, "dataoverview.xml");

            LogStartup($"LoadDataOverview enter | path={filePath}");

            // An existing file goes through the tolerant loader. A missing file starts a new
            // overview with one demo entry instead.
            if (CheckFileExistsWithStartupLog(filePath, "LoadDataOverview"))
            {
                try
                {
                    LogStartup("LoadDataOverview before LoadDataOverviewTolerant");
                    var loaded = LoadDataOverviewTolerant(filePath);
                    LogStartup($"LoadDataOverview after LoadDataOverviewTolerant | count={loaded.Count}");
                    return loaded;
                }
                catch (Exception ex)
                {
                    // Any exception that escapes the tolerant loader, such as a read failure, ends
                    // here. The user sees the message and the caller gets an empty list, never
                    // null; the load is marked as faulty so the file is not overwritten with it.
                    dataOverviewLoadHadIssues = true;
                    MessageBox.Show("Die Datei 'dataoverview.xml' konnte nicht gelesen werden.\n" + ex.Message,
                                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return new System.Collections.Generic.List<DataOverview>();
                }
            }
            else
            {
                // A fresh file is written at the current schema version, so no re-scan prompt
                // applies to it.
                dataOverviewFileVersion          = "2.6";
                dataOverviewVersionOutdated = false;

                // Unlike the load path, this adds to the bound dataoverviewlist field directly,
                // because SaveDataOverview is called right after.
                dataoverviewlist.Add(new DataOverview
                {
                    Version  = "2.6",
                    Job      = "Demo Job",
                    Set      = "Demo",
                    Driver   = "Driver ID",
                    Notes    = string.Empty,
                    SumGpsG  = string.Empty
                }.SanitizeForXml());
                var list = dataoverviewlist;
                SaveDataOverview();
                LogStartup($"LoadDataOverview exit with demo data | count={list.Count}");
                // ToList returns a separate copy, so the caller's list and the bound list can
                // change independently.
                return list.ToList();
            }
        }

        /// <summary>
        /// Reads the whole file, cleans it and pulls out each entry with a regex instead of
        /// deserializing the document as a whole. A single damaged entry therefore costs only that
        /// entry, not the whole file. The version and issue flags are set as a side effect.
        /// </summary>
        private System.Collections.Generic.List<DataOverview> LoadDataOverviewTolerant(string filePath)
        {
            var xmlContent = File.ReadAllText(filePath);
            // Cleaning runs before the version regex and the entry regex, so both see the repaired
            // text. The two counts feed the warning shown below.
            var sanitized = RemoveInvalidXmlCharacters(xmlContent, out int removedCharacterCount, out int removedCharacterReferenceCount);
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(DataOverview));
            var loaded = new System.Collections.Generic.List<DataOverview>();
            var skipped = 0;

            // The file itself carries the schema version <DataOverviewFile Version="...">.
            // Anything written before we exposed that attribute is treated as a
            // legacy/unversioned file; anything older than CurrentVersion gets a
            // re-scan prompt so the in-memory values can be refreshed.
            var fileVersion = ExtractDataOverviewFileVersion(sanitized);
            dataOverviewFileVersion = fileVersion;
            // A file with no version attribute gets a null version here, and that null is what
            // IsCurrentVersion judges.
            dataOverviewVersionOutdated = !DataOverviewXmlSchema.IsCurrentVersion(fileVersion);

            // The \b after DataOverview keeps the DataOverviewFile root element from matching,
            // because the F that follows is a word character. The lazy .*? with Singleline ends
            // each match at the first closing tag, even across line breaks.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                sanitized,
                @"<DataOverview\b[^>]*>.*?</DataOverview>",
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                try
                {
                    using (var entryReader = new StringReader(match.Value))
                    {
                        // Each match is deserialized alone as a DataOverview. A match of another
                        // type adds nothing, and it is not counted as skipped either.
                        if (serializer.Deserialize(entryReader) is DataOverview entry)
                        {
                            // Inherit the parent file's schema version when the
                            // per-row Version attnode is absent (older exports).
                            if (string.IsNullOrWhiteSpace(entry.Version))
                            {
                                entry.Version = fileVersion;
                            }
                            loaded.Add(entry);
                        }
                    }
                }
                catch
                {
                    // Any failure for a single entry is only counted. The loop goes on with the
                    // next match.
                    skipped++;
                }
            }

            // The warning shows only when something was actually removed or skipped. In that case
            // dataOverviewLoadHadIssues stays true until MarkDataOverviewAsRecovered clears it.
            if (removedCharacterCount > 0 || removedCharacterReferenceCount > 0 || skipped > 0)
            {
                dataOverviewLoadHadIssues = true;
                MessageBox.Show(
                    "Die Datei 'dataoverview.xml' enthielt fehlerhafte Inhalte.\n" +
                    $"Entfernte ungültige Zeichen: {removedCharacterCount}\n" +
                    $"Entfernte ungültige Zeichenreferenzen: {removedCharacterReferenceCount}\n" +
                    $"Übersprungene Einträge: {skipped}\n" +
                    $"Geladene Einträge: {loaded.Count}",
                    "Warnung",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
            }

            // This prompt can follow the problem warning, so a damaged and outdated file shows two
            // message boxes in a row.
            if (dataOverviewVersionOutdated)
            {
                MessageBox.Show(
                    $"The file 'dataoverview.xml' was created with an outdated data version. " +
                    $"Please run a re-scan so all values can be recalculated. The 'Notes' entry will be preserved.",
                    "Outdated Data Version",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
            }

            return loaded;
        }

        /// <summary>
        /// Clears both load-problem flags. EndDataScan calls this after a successful scan.
        /// </summary>
        public void MarkDataOverviewAsRecovered()
        {
            dataOverviewLoadHadIssues = false;
            dataOverviewSaveBlockedNoticeShown = false;
        }

        /// <summary>
        /// Tags the loaded data overview file as the current schema version.
        /// </summary>
        public void MarkDataOverviewAsCurrentVersion()
        {
            // Sets the same values as the demo-file path, so the schema version string "2.6"
            // appears in both places.
            dataOverviewFileVersion          = "2.6";
            dataOverviewVersionOutdated = false;
        }

        /// <summary>
        /// Allows callers to check whether the currently loaded data overview
        /// contains entries with an outdated schema version.
        /// </summary>
        public bool RequiresDataOverviewRescan()
        {
            // Reflects only the file-level version check made at load time, not the per-row
            // Version values.
            return dataOverviewVersionOutdated;
        }

        /// <summary>
        /// Clears any stop request left over from before, so a new scan never starts already
        /// stopped. The null checks let this run before the controls exist.
        /// </summary>
        public void BeginDataScan()
        {
            stopDataScanRequested = false;
            isDataScanRunning = true;
            if (StopScanButton != null)
            {
                StopScanButton.Enabled = true;
                StopScanButton.Visible = true;
            }
            if (CurrentScanFileLabel != null)
            {
                CurrentScanFileLabel.Text = "Scanning files...";
            }
        }

        /// <summary>
        /// The stop button is disabled here but left visible. The problem flags are cleared only
        /// when the caller reports success, so a stopped or failed scan keeps them set.
        /// </summary>
        public void EndDataScan(bool completedSuccessfully)
        {
            isDataScanRunning = false;
            stopDataScanRequested = false;
            if (StopScanButton != null)
            {
                StopScanButton.Enabled = false;
            }
            if (CurrentScanFileLabel != null)
            {
                CurrentScanFileLabel.Text = string.Empty;
            }
            if (completedSuccessfully)
            {
                MarkDataOverviewAsRecovered();
            }
        }

        /// <summary>
        /// Only sets a flag. Code that reads it through ShouldStopDataScan decides when to stop,
        /// and Begin/EndDataScan reset it.
        /// </summary>
        public void RequestStopDataScan()
        {
            stopDataScanRequested = true;
        }

        public bool ShouldStopDataScan()
        {
            return stopDataScanRequested;
        }

        /// <summary>
        /// The label shows "Reading: " and the path made relative to the data storage folder. A
        /// blank result clears the label instead.
        /// </summary>
        public void UpdateCurrentScanFile(string filePath)
        {
            if (CurrentScanFileLabel == null)
            {
                return;
            }

            var displayPath = MakeRelativeToDataStorage(filePath);
            CurrentScanFileLabel.Text = string.IsNullOrWhiteSpace(displayPath)
                ? string.Empty
                : "Reading: " + displayPath;
        }

        /// <summary>
        /// Read-only views of the run flags, so other code can check activity without changing it.
        /// </summary>
        public bool IsFastGraphImportActive => isFastGraphImportActive;
        public bool IsMapGraphGenerationRunning => isMapGraphGenerationRunning;
        public bool IsExportRunning => isExportRunning;

        /// <summary>
        /// The wait cursor and the button style are set before layout is suspended. Refresh
        /// repaints the button right away, so the new style shows before the import starts.
        /// </summary>
        public void BeginFastGraphImport()
        {
            isFastGraphImportActive = true;
            this.UseWaitCursor = true;
            ApplyCreateDataSetMapButtonStyle();

            createDataSetMapButton?.Refresh();

            // Layout is suspended from the inner tab page outward. EndFastGraphImport resumes in
            // reverse order, and every Suspend needs its matching Resume.
            if (tabPage3 != null)    tabPage3.SuspendLayout();
            if (GraphTab != null)    GraphTab.SuspendLayout();
            if (MainTabs != null)    MainTabs.SuspendLayout();
        }

        public void EndFastGraphImport()
        {
            isFastGraphImportActive = false;
            this.UseWaitCursor = false;

            if (MainTabs != null) MainTabs.ResumeLayout();
            if (GraphTab != null) GraphTab.ResumeLayout();
            if (tabPage3 != null) tabPage3.ResumeLayout();

            // The button style is applied again after the flag is cleared, so it shows the idle
            // state.
            ApplyCreateDataSetMapButtonStyle();
        }

        /// <summary>
        /// Sets up byte-based progress for a batch. Paths that differ only in case count once and
        /// missing files add nothing to the byte total, but the file count shown is the raw
        /// collection size.
        /// </summary>
        private void BeginAnalysisImport(System.Collections.Generic.IReadOnlyCollection<string> filePaths)
        {
            analysisImportTotalBytes = (filePaths ?? Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(File.Exists)
                .Sum(path => new FileInfo(path).Length);
            analysisImportCompletedBytes = 0;
            analysisImportCurrentFileBytes = 0;
            analysisImportCurrentFile = 0;
            analysisImportFileCount = filePaths?.Count ?? 0;
            // Resets the bar to 0% with the "0/n" text before the first file is announced.
            SetAnalysisProgress(0, string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "Import · 0/{0} Dateien · 0%",
                analysisImportFileCount));
        }

        /// <summary>
        /// Adds the previous file's size to the completed bytes before taking the new file's size.
        /// The first call therefore adds 0, and each file counts in full once the next one begins.
        /// Nothing happens unless map graph generation is running.
        /// </summary>
        public void BeginAnalysisImportFile(string filePath)
        {
            if (!isMapGraphGenerationRunning) return;

            analysisImportCompletedBytes += analysisImportCurrentFileBytes;
            analysisImportCurrentFileBytes = File.Exists(filePath)
                ? new FileInfo(filePath).Length
                : 0;
            analysisImportCurrentFile++;
            UpdateAnalysisImportProgress(0, analysisImportCurrentFileBytes);
        }

        /// <summary>
        /// Clamps processed bytes to the file size and divides by the batch total, which is at
        /// least 1 so an empty batch can't divide by zero. Import fills only the first 40% of the
        /// bar. Example: 400 bytes completed plus 100 processed of a 1000-byte total gives 0.5,
        /// shown as 20%.
        /// </summary>
        public void UpdateAnalysisImportProgress(long processedBytes, long fileSizeBytes)
        {
            if (!isMapGraphGenerationRunning) return;

            long safeFileSize = Math.Max(0, fileSizeBytes);
            long safeProcessedBytes = Math.Max(0, Math.Min(processedBytes, safeFileSize));
            long totalBytes = Math.Max(1, analysisImportTotalBytes);
            double fraction = Math.Max(0, Math.Min(1,
                (analysisImportCompletedBytes + safeProcessedBytes) / (double)totalBytes));
            double percent = 40 * fraction;

            SetAnalysisProgress(percent, string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "Import · Datei {0}/{1} · {2:F0}%",
                analysisImportCurrentFile,
                analysisImportFileCount,
                percent));
        }

        /// <summary>
        /// The bar runs from 0 to 1000 so it moves in tenths of a percent. Example: 20% becomes
        /// 200, and 37.26% becomes 373 after rounding. Values outside 0 to 100 are clamped first.
        /// </summary>
        private void SetAnalysisProgress(double percent, string status)
        {
            double safePercent = Math.Max(0, Math.Min(100, percent));
            progressBar1.Style = ProgressBarStyle.Continuous;
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 1000;
            progressBar1.Value = (int)Math.Round(safePercent * 10);
            progressBar1.Visible = true;
            CurrentScanFileLabel.Text = status ?? string.Empty;
        }

        /// <summary>
        /// Works in two passes: first it drops numeric character references that name no valid XML
        /// character, then it drops raw characters that XmlConvert rejects. Each pass keeps its own
        /// count. Null or empty input comes back unchanged with both counts at zero.
        /// </summary>
        private string RemoveInvalidXmlCharacters(string input, out int removedCharacterCount, out int removedCharacterReferenceCount)
        {
            if (string.IsNullOrEmpty(input))
            {
                removedCharacterCount = 0;
                removedCharacterReferenceCount = 0;
                return input;
            }

            var removedReferenceCount = 0;
            // Matches decimal (&#65;) and lower-case-x hex (&#x41;) references. An upper-case X
            // form does not match and passes through unchanged.
            var withoutInvalidCharacterReferences = System.Text.RegularExpressions.Regex.Replace(
                input,
                @"&#(?:(?<dec>\d+)|x(?<hex>[0-9A-Fa-f]+));",
                match =>
                {
                    int codePoint;
                    if (match.Groups["dec"].Success)
                    {
                        // A decimal value too large for int fails TryParse and the reference is
                        // dropped.
                        if (!int.TryParse(match.Groups["dec"].Value, out codePoint))
                        {
                            removedReferenceCount++;
                            return string.Empty;
                        }
                    }
                    else if (!int.TryParse(match.Groups["hex"].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out codePoint))
                    {
                        removedReferenceCount++;
                        return string.Empty;
                    }

                    if (codePoint < 0 || codePoint > 0x10ffff)
                    {
                        removedReferenceCount++;
                        return string.Empty;
                    }

                    // ConvertFromUtf32 throws for surrogate code points such as D800, so the catch
                    // removes those references as well.
                    try
                    {
                        var referenced = char.ConvertFromUtf32(codePoint);
                        if (referenced.Length == 1 && !System.Xml.XmlConvert.IsXmlChar(referenced[0]))
                        {
                            removedReferenceCount++;
                            return string.Empty;
                        }
                    }
                    catch
                    {
                        removedReferenceCount++;
                        return string.Empty;
                    }

                    // Valid references stay in their escaped form. Only the deserializer turns
                    // them into characters.
                    return match.Value;
                },
                System.Text.RegularExpressions.RegexOptions.Singleline);

            removedCharacterReferenceCount = removedReferenceCount;

            var filteredCharacters = new System.Text.StringBuilder(withoutInvalidCharacterReferences.Length);
            var removedCharacters = 0;

            // Characters are tested one by one, and a valid surrogate pair is kept as a whole, so
            // every other char that IsXmlChar rejects is removed and counted on its own.
            for (var i = 0; i < withoutInvalidCharacterReferences.Length; i++)
            {
                var ch = withoutInvalidCharacterReferences[i];
                if (System.Xml.XmlConvert.IsXmlChar(ch))
                {
                    filteredCharacters.Append(ch);
                }
                else if (i + 1 < withoutInvalidCharacterReferences.Length
                    && System.Xml.XmlConvert.IsXmlSurrogatePair(withoutInvalidCharacterReferences[i + 1], ch))
                {
                    filteredCharacters.Append(ch).Append(withoutInvalidCharacterReferences[i + 1]);
                    i++;
                }
                else
                {
                    removedCharacters++;
                }
            }

            removedCharacterCount = removedCharacters;
            return filteredCharacters.ToString();
        }

        /// <summary>
        /// Returns the Version attribute of the DataOverviewFile element, or null when the text is
        /// blank or the attribute is missing. Example: Version="2.6" gives "2.6". The value must be
        /// in double quotes to match.
        /// </summary>
        private string ExtractDataOverviewFileVersion(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                return null;
            }

            var match = System.Text.RegularExpressions.Regex.Match(
                xmlContent,
                @"<DataOverviewFile\b[^>]*\bVersion\s*=\s*""(?<version>[^""]+)""",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

            if (match.Success)
            {
                return match.Groups["version"].Value;
            }

            return null;
        }

        /// <summary>
        /// Stops only one thing per click, in this order: an analysis run, then an evaluation whose
        /// token isn't cancelled yet, then a plain data scan. Checking IsCancellationRequested
        /// keeps an already cancelled evaluation from blocking the scan branch.
        /// </summary>
        private void StopScanButton_Click(object sender, EventArgs e)
        {
            if (isMapGraphGenerationRunning)
            {
                // An analysis run both sets the scan stop flag and cancels the evaluation token,
                // so cooperative loops and token-based work both see the request.
                RequestStopDataScan();
                evaluationCancellationTokenSource?.Cancel();
                StopScanButton.Enabled = false;
                CurrentScanFileLabel.Text = "Analyse wird abgebrochen...";
                return;
            }

            if (evaluationCancellationTokenSource != null && !evaluationCancellationTokenSource.IsCancellationRequested)
            {
                evaluationCancellationTokenSource.Cancel();
                StopScanButton.Enabled = false;
                CurrentScanFileLabel.Text = "Evaluation wird abgebrochen...";
                return;
            }

            // With nothing running the click does nothing.
            if (!isDataScanRunning) return;

            RequestStopDataScan();
            if (StopScanButton != null)
            {
                StopScanButton.Enabled = false;
            }
        }

        // ─── Grid-Initialisierung ─────────────────────────────────────────────

        private void InitDataOverviewGrid()
        {
            // Columns are built by hand because AutoGenerateColumns is off. Clearing the columns
            // first means old ones are removed, but the event handlers below are added again on
            // every call.
            dataOverviewGrid.AutoGenerateColumns = false;
            dataOverviewGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataOverviewGrid.DataSource = dataoverviewlist;
            dataOverviewGrid.Columns.Clear();

            // Optional file path transformation replaces DataStoragePath with a relative prefix.

            dataOverviewGrid.CellFormatting += DataOverviewGrid_CellFormatting;
            dataOverviewGrid.CellEndEdit += DataOverviewGrid_CellEndEdit;
            dataOverviewGrid.ColumnHeaderMouseClick += DataOverviewGrid_ColumnHeaderMouseClick;

            // Fill weights are relative: the path and notes columns get 50 each against 10 for
            // most others. The order in AddRange, not the order declared here, decides the display
            // order.
            var jobColumn     = new DataGridViewTextBoxColumn { HeaderText = "Job",        DataPropertyName = "Job",     Name = "Job",     FillWeight = 10.0f };
            var setColumn     = new DataGridViewTextBoxColumn { HeaderText = "Set",        DataPropertyName = "Set",     Name = "Set",     FillWeight = 10.0f };
            var driverColumn  = new DataGridViewTextBoxColumn { HeaderText = "Driver",     DataPropertyName = "Driver",                       FillWeight = 20.0f };
            var measDateColumn = new DataGridViewTextBoxColumn { HeaderText = "Meas.Date", DataPropertyName = "MeasDate", Name = "MeasDate", FillWeight = 10.0f, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }, HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } } };
            var sumGpsGColumn = new DataGridViewTextBoxColumn { HeaderText = "Sum g (GPS)", DataPropertyName = "SumGpsG",      Name = "SumGpsG", FillWeight = 10.0f, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }, HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } } };
            var filePathColumn = new DataGridViewTextBoxColumn { HeaderText = "Dateipfad",  DataPropertyName = "Dateipfad", Name = "Dateipfad", FillWeight = 50.0f };
            var anzahl        = new DataGridViewTextBoxColumn { HeaderText = "Anzahl",     DataPropertyName = "Anzahl",    FillWeight = 5.0f, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }, HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } } };
            var distanceColumn = new DataGridViewTextBoxColumn { HeaderText = "Distance (km)",  DataPropertyName = "Distance",  FillWeight = 10.0f, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }, HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } } };
            // The lower-case property names are matched without regard to case when sorting,
            // because ApplyDataOverviewSort looks them up with IgnoreCase.
            var vmeanColumn   = new DataGridViewTextBoxColumn { HeaderText = "V-Mean (km/h)",   DataPropertyName = "vmean",     FillWeight = 10.0f, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }, HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } } };
            var vmaxColumn    = new DataGridViewTextBoxColumn { HeaderText = "V-Max (km/h)",   DataPropertyName = "vmax",      FillWeight = 10.0f, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }, HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } } };
            var gpshzColumn   = new DataGridViewTextBoxColumn { HeaderText = "GPS (Hz)",    DataPropertyName = "gpshz",     Name = "gpshz", FillWeight = 10.0f, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }, HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } } };
            var notesColumn   = new DataGridViewTextBoxColumn { HeaderText = "Notes",     DataPropertyName = "Notes",     Name = "Notes",  FillWeight = 50.0f };

            dataOverviewGrid.Columns.AddRange(new DataGridViewColumn[]
            {
                jobColumn, setColumn, driverColumn, distanceColumn, vmeanColumn, vmaxColumn, measDateColumn, sumGpsGColumn, filePathColumn, gpshzColumn, notesColumn
            });

            // Programmatic sort mode turns off the grid's built-in sorting. Header clicks go to
            // DataOverviewGrid_ColumnHeaderMouseClick, which rebuilds the list in order.
            foreach (DataGridViewColumn column in dataOverviewGrid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
            }
        }

        /// <summary>
        /// Returns the trimmed contents of datastoragepath.txt next to the executable, or null when
        /// it is missing, blank or unreadable, so the caller can fall back to the text box. The
        /// file is read again on every call.
        /// </summary>
        private string GetDataStoragePathFromFile()
        {
            try
            {
                string pathFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datastoragepath.txt");
                if (File.Exists(pathFile))
                {
                    string content = File.ReadAllText(pathFile).Trim();
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        return content;
                    }
                }
            }
            catch
            {
                // Ignore und nutze GUI-Wert
            }
            return null;
        }

        /// <summary>
        /// Changes only the displayed text, never the bound value. Example: with a storage path of
        /// D:\Data\, the value D:\Data\Job1\set.xml shows as Job1\set.xml.
        /// </summary>
        private void DataOverviewGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Convert absolute paths in "Dateipfad" column to relative paths.
            if (dataOverviewGrid.Columns[e.ColumnIndex].DataPropertyName != "Dateipfad")
            {
                return;
            }

            var pfad = e.Value as string;
            if (string.IsNullOrWhiteSpace(pfad))
            {
                return;
            }

            // The file setting wins over the text box.
            string dataStoragePath = GetDataStoragePathFromFile() ?? datastoragepath.Text;
            if (string.IsNullOrWhiteSpace(dataStoragePath))
            {
                return;
            }

            try
            {
                // Trailing separators are removed so the prefix length matches and the leftover
                // path can be trimmed of its leading separator.
                string fullDataStoragePath = Path.GetFullPath(dataStoragePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fullPath = Path.GetFullPath(pfad);

                if (fullPath.StartsWith(fullDataStoragePath, StringComparison.OrdinalIgnoreCase)
                    && (fullPath.Length == fullDataStoragePath.Length
                        || fullPath[fullDataStoragePath.Length] == Path.DirectorySeparatorChar
                        || fullPath[fullDataStoragePath.Length] == Path.AltDirectorySeparatorChar))
                {
                    string relativePath = fullPath.Substring(fullDataStoragePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    e.Value = relativePath;
                    // Setting FormattingApplied tells the grid the value is final, so it does no
                    // further conversion.
                    e.FormattingApplied = true;
                }
            }
            catch
            {
                // Falls Pfad-Konvertierung fehlschlägt, zeige vollständigen Pfad wie gehabt
            }
        }

        private void DataOverviewGrid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Clicks on the row-header corner give a negative index and are ignored.
            if (e.ColumnIndex < 0 || e.ColumnIndex >= dataOverviewGrid.Columns.Count)
            {
                return;
            }

            var column = dataOverviewGrid.Columns[e.ColumnIndex];
            string propertyName = column.DataPropertyName;
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            // Toggle sort direction
            ListSortDirection direction = ListSortDirection.Ascending;
            // A second click on the ascending column sorts it descending. A click on any other
            // column, or on a descending one, sorts ascending.
            if (dataOverviewSortColumn == column && dataOverviewSortDirection == ListSortDirection.Ascending)
            {
                direction = ListSortDirection.Descending;
            }

            ApplyDataOverviewSort(propertyName, column, direction);
        }

        /// <summary>
        /// Reads the property by name through reflection, case-insensitively, and sorts with the
        /// default comparer on the boxed values. Example: sorting by Distance compares the values
        /// the Distance property returns.
        /// </summary>
        private void ApplyDataOverviewSort(string propertyName, DataGridViewColumn column, ListSortDirection direction)
        {
            var propertyInfo = typeof(DataOverview).GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (propertyInfo == null)
            {
                return;
            }

            // OrderBy keeps equal values in their current order, so sorting one column after
            // another keeps the earlier order inside ties.
            var ordered = direction == ListSortDirection.Ascending
                ? dataoverviewlist.OrderBy(item => propertyInfo.GetValue(item, null))
                : dataoverviewlist.OrderByDescending(item => propertyInfo.GetValue(item, null));

            // The handler is moved from the old list to the new one, so edits to the sorted list
            // still raise it and the discarded list no longer does.
            dataoverviewlist.ListChanged -= Dataoverviewlist_ListChanged;
            dataoverviewlist = new System.ComponentModel.BindingList<DataOverview>(ordered.ToList());
            dataoverviewlist.ListChanged += Dataoverviewlist_ListChanged;
            // Runs after the new list object is in place, because entries now sit at different
            // positions.
            InvalidateDataOverviewEntryByPathIndex();
            // The binding source gets the new list, so the grid shows the sorted order without its
            // columns being rebuilt.
            dataOverviewBindingSource.DataSource = dataoverviewlist;

            // Only one column shows a sort arrow, so the previous column's arrow is cleared first.
            if (dataOverviewSortColumn != null)
            {
                dataOverviewSortColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
            }

            column.HeaderCell.SortGlyphDirection = direction == ListSortDirection.Ascending
                ? SortOrder.Ascending
                : SortOrder.Descending;

            dataOverviewSortColumn = column;
            dataOverviewSortDirection = direction;
        }

        /// <summary>
        /// Binds the device table to deviceListbinding and hands cell formatting to
        /// DataGridViewFormatter. Columns are shown as device, status, progress, IP address and
        /// last contact.
        /// </summary>
        private void InitDataGridView()
        {
            dataGridViewDevices.AutoGenerateColumns   = false;
            dataGridViewDevices.AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill;
            dataGridViewDevices.DataSource            = deviceListbinding;
            dataGridViewDevices.Columns.Clear();

            dataGridViewDevices.CellFormatting += DataGridViewFormatter.HandleCellFormatting;
            dataGridViewDevices.CellEndEdit    += DataGridViewDevices_CellEndEdit;

            var deviceNameColumn  = new DataGridViewTextBoxColumn { HeaderText = "Device Name",     DataPropertyName = "DeviceName",                      FillWeight = 20.0f };
            var statusColumn      = new DataGridViewTextBoxColumn { HeaderText = "Status",          DataPropertyName = "Status",      Name = "Status",    FillWeight = 10.0f };
            statusColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            var lastContactColumn = new DataGridViewTextBoxColumn { HeaderText = "Letzter Kontakt", DataPropertyName = "LastContact",                     FillWeight = 40.0f };
            var ipAddressColumn   = new DataGridViewTextBoxColumn { HeaderText = "IP-Adresse",      DataPropertyName = "IPAdresse",   Name = "IPAdresse", FillWeight = 20.0f };
            // Progress has no DataPropertyName, so its cells are not tied to any list property.
            // ReadOnly stops users from editing it.
            var progressColumn    = new DataGridViewTextBoxColumn { Name = "Progress", HeaderText = "Progress", ReadOnly = true, FillWeight = 10.0f, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
            progressColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            dataGridViewDevices.Columns.AddRange(new DataGridViewColumn[]
            {
                deviceNameColumn, statusColumn, progressColumn, ipAddressColumn, lastContactColumn
            });
        }

        /// <summary>
        /// Builds the orientation grid in code, binds it to deviceOrientationRows and adds it to
        /// tabPage4. Only the axis and notes columns can be edited.
        /// </summary>
        private void InitializeDeviceOrientationTable()
        {
            deviceOrientationGrid = new DataGridView
            {
                AllowUserToAddRows    = false,
                AllowUserToDeleteRows = false,
                AutoGenerateColumns   = false,
                AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                Dock                  = DockStyle.Fill,
                Name                  = "deviceOrientationGrid",
                RowHeadersVisible     = false,
                DataSource            = deviceOrientationRows
            };

            deviceOrientationGrid.CellEndEdit += DeviceOrientationGrid_CellEndEdit;

            const string headerText = "Longitudinal";
            // Both axis columns take the width of the longer "Longitudinal" header plus 16 pixels
            // of padding, so the two keep the same fixed width.
            int columnWidth = System.Windows.Forms.TextRenderer.MeasureText(headerText, deviceOrientationGrid.Font, Size.Empty, System.Windows.Forms.TextFormatFlags.SingleLine).Width + 16;

            var axisCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };

            var axisHeaderStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };

            deviceOrientationGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                AutoSizeMode      = DataGridViewAutoSizeColumnMode.AllCells,
                DataPropertyName  = "VehicleId",
                HeaderText        = "Vehicle ID",
                MinimumWidth      = 100,
                Name              = "DeviceOrientationVehicle",
                ReadOnly          = true
            });

            deviceOrientationGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                AutoSizeMode      = DataGridViewAutoSizeColumnMode.None,
                DataPropertyName  = "Longitudinal",
                DefaultCellStyle   = axisCellStyle,
                HeaderCell        = { Style = axisHeaderStyle },
                HeaderText        = "Longitudinal",
                Name              = "DeviceOrientationLongitudinal",
                Width             = columnWidth
            });

            // Cloned styles keep the Lateral column from sharing style objects with the
            // Longitudinal column, so changing one doesn't change the other.
            deviceOrientationGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                AutoSizeMode      = DataGridViewAutoSizeColumnMode.None,
                DataPropertyName  = "Lateral",
                DefaultCellStyle  = axisCellStyle.Clone(),
                HeaderCell        = { Style = axisHeaderStyle.Clone() },
                HeaderText        = "Lateral",
                Name              = "DeviceOrientationLateral",
                Width             = columnWidth
            });

            // The notes column takes the remaining width because the columns before it are fixed
            // or sized to their content.
            deviceOrientationGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                AutoSizeMode      = DataGridViewAutoSizeColumnMode.Fill,
                DataPropertyName  = "Notes",
                HeaderText        = "Notes",
                MinimumWidth      = 120,
                Name              = "DeviceOrientationNotes"
            });

            tabPage4.Controls.Add(deviceOrientationGrid);
        }
    }
}
