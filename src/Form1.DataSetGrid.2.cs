/*
 * Fills the dataset grid for a tree selection and prepares time-ordered sample data for the
 * charts. A selected node is expanded to file paths, and each path is matched to a DataOverview
 * record through a cached dictionary keyed by several path forms. The rows are then sorted by the
 * grouping chosen in the combo box. The cache is rebuilt lazily when it is flagged dirty or when
 * the storage base path text changes, and single records can be added to it while it is still
 * valid. The remaining helpers sort velocity, temperature and DSN samples by timestamp, derive
 * chart point budgets and minimum zoom spans, and bind the velocity series for a visible time
 * window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;


namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns at once when the grid does not exist. Otherwise the rebuild runs inside
        /// ExecuteDataSetGridUpdate, so the wait cursor and suspended layout cover the whole work.
        /// </summary>
        private void UpdateDataSetGridForSelection(TreeNode selectedNode)
        {
            if (dataSetGrid == null)
            {
                return;
            }

            ExecuteDataSetGridUpdate("Loading data set selection...", () =>
            {
                // A missing node and a node without a DataSetTreeTag both clear the grid and show
                // the same message.
                if (selectedNode == null)
                {
                    dataSetGrid.DataSource = null;
                    if (dataSetStatusLabel != null)
                    {
                        dataSetStatusLabel.Text = "No dataset item selected.";
                    }
                    return;
                }

                DataSetTreeTag selectedTag = selectedNode.Tag as DataSetTreeTag;
                if (selectedTag == null)
                {
                    dataSetGrid.DataSource = null;
                    if (dataSetStatusLabel != null)
                    {
                        dataSetStatusLabel.Text = "No dataset item selected.";
                    }
                    return;
                }

                List<DataSetGridEntry> entries = new List<DataSetGridEntry>();

                if (!selectedTag.IsFileNode)
                {
                    // A folder node contributes every file beneath it. Distinct is
                    // case-insensitive, so one file reached twice with different casing gives one
                    // row. Entries that failed to build (null) are dropped. The query is lazy and
                    // runs the recursive tree walk only when AddRange enumerates it.
                    var selectedFiles = GetFilePathsForNode(selectedNode)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(CreateGridEntryFromFilePath)
                        .Where(entry => entry != null);
                    entries.AddRange(selectedFiles);
                }
                else
                {
                    // A file node uses its own FullPath directly. A blank path yields null from
                    // CreateGridEntryFromFilePath, and then no row is added.
                    DataSetGridEntry fileEntry = CreateGridEntryFromFilePath(selectedTag.FullPath);
                    if (fileEntry != null)
                    {
                        entries.Add(fileEntry);
                    }
                }

                // The comparer reads the grouping combo box once, here, so the sort reflects the
                // grouping selected at this moment.
                IComparer<DataSetGridEntry> comparer = GetDataSetGridEntryComparer();
                // The grid gets a BindingList over a sorted copy. OrderBy is a stable sort, so
                // entries that compare equal keep their collection order.
                dataSetGrid.DataSource = new BindingList<DataSetGridEntry>(
                    entries
                        .OrderBy(entry => entry, comparer)
                        .ToList());

                if (dataSetStatusLabel != null)
                {
                    // Zero entries give the same text as no selection. The node's Text is used
                    // when the tag has no DisplayPath.
                    dataSetStatusLabel.Text = entries.Count == 0
                        ? "No dataset item selected."
                        : $"Showing {entries.Count} item(s) for {selectedTag.DisplayPath ?? selectedNode.Text}";
                }
            });
        }

        /// <summary>
        /// Shows the loading text and wait cursor, suspends grid layout and runs the action
        /// synchronously. The finally block resumes layout and restores the cursor even if the
        /// action throws, and the exception still reaches the caller. A null action does nothing.
        /// </summary>
        private void ExecuteDataSetGridUpdate(string loadingText, Action updateAction)
        {
            if (updateAction == null)
            {
                return;
            }

            // Saved so the cursor that was active before the update is restored, rather than
            // always the default cursor.
            Cursor previousCursor = Cursor.Current;
            try
            {
                UseWaitCursor = true;
                Cursor.Current = Cursors.WaitCursor;

                if (dataSetStatusLabel != null && !string.IsNullOrWhiteSpace(loadingText))
                {
                    dataSetStatusLabel.Text = loadingText;
                    // Refresh repaints the label immediately, because the synchronous action that
                    // follows keeps the UI thread busy and would otherwise delay the paint.
                    dataSetStatusLabel.Refresh();
                }

                dataSetGrid?.SuspendLayout();
                updateAction();
            }
            finally
            {
                dataSetGrid?.ResumeLayout();
                UseWaitCursor = false;
                Cursor.Current = previousCursor;
            }
        }

        /// <summary>
        /// Lazy recursive depth-first walk in tree order. A file node with a non-blank path yields
        /// that path and stops there. Any other tagged node, including a file node with a blank
        /// path, descends into its children. A node without a DataSetTreeTag yields nothing, and
        /// its subtree is never visited.
        /// </summary>
        private IEnumerable<string> GetFilePathsForNode(TreeNode node)
        {
            DataSetTreeTag tag = node?.Tag as DataSetTreeTag;
            if (tag == null)
            {
                yield break;
            }

            if (tag.IsFileNode && !string.IsNullOrWhiteSpace(tag.FullPath))
            {
                yield return tag.FullPath;
                yield break;
            }

            foreach (TreeNode childNode in node.Nodes)
            {
                foreach (string path in GetFilePathsForNode(childNode))
                {
                    yield return path;
                }
            }
        }

        /// <summary>
        /// Builds one grid row. When no overview record matches, the row still appears, with
        /// FilePath filled and every other column an empty string. Any exception during the lookup
        /// returns null, and the caller then drops the row.
        /// </summary>
        private DataSetGridEntry CreateGridEntryFromFilePath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return null;
            }

            // FilePath shows the path relative to the storage base when the file lies inside it,
            // and the unchanged input otherwise.
            string relativePath = MakeRelativeToDataStorage(fullPath);
            try
            {
                DataOverview match = FindDataOverviewEntryByPath(fullPath);
                return new DataSetGridEntry
                {
                    Job = match?.Job ?? string.Empty,
                    Set = match?.Set ?? string.Empty,
                    Driver = match?.Driver ?? string.Empty,
                    DistanceKm = match?.Distance ?? string.Empty,
                    VMeanKmh = match?.VMean ?? string.Empty,
                    VMaxKmh = match?.VMax ?? string.Empty,
                    TempMaxC = match?.TempMax ?? string.Empty,
                    TempMinC = match?.TempMin ?? string.Empty,
                    MeasDate = match?.MeasDate ?? string.Empty,
                    SumGpsG = match?.SumGpsG ?? string.Empty,
                    FilePath = relativePath,
                    GpsMs = match?.GPShz ?? string.Empty,
                    Notes = match?.Notes ?? string.Empty
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries three keys in order and returns the first hit: the normalized full path, the path
        /// resolved against the storage base and then normalized, and the relative path. Because
        /// the index keeps the first record for each key, the earlier record in dataoverviewlist
        /// wins when two records share a key.
        /// </summary>
        private DataOverview FindDataOverviewEntryByPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || dataoverviewlist == null)
            {
                return null;
            }

            Dictionary<string, DataOverview> pathIndex = GetDataOverviewEntryByPathIndex();
            string normalizedPath = NormalizePath(fullPath);
            if (pathIndex.TryGetValue(CreateDataOverviewFullPathKey(normalizedPath), out DataOverview normalizedMatch))
            {
                return normalizedMatch;
            }

            // This differs from the first lookup only for a relative input, which is combined with
            // the storage base instead of the process's current directory.
            string resolvedPath = ResolveDataOverviewPath(fullPath);
            string resolvedFullPath = NormalizePath(resolvedPath);
            if (pathIndex.TryGetValue(CreateDataOverviewFullPathKey(resolvedFullPath), out DataOverview resolvedMatch))
            {
                return resolvedMatch;
            }

            // Example: with base D:\data, the input D:\data\run1\a.bin gives the key R|run1\a.bin,
            // which matches a record stored as run1\a.bin.
            string relativePath = MakeRelativeToDataStorage(fullPath);
            if (pathIndex.TryGetValue(CreateDataOverviewRelativePathKey(relativePath), out DataOverview relativeMatch))
            {
                return relativeMatch;
            }

            return null;
        }

        /// <summary>
        /// Returns the cached dictionary unless it is flagged dirty or the trimmed storage path
        /// text differs, case-insensitively, from the text used for the last build. A rebuild fills
        /// a fresh case-insensitive dictionary and swaps it in only when complete.
        /// </summary>
        private Dictionary<string, DataOverview> GetDataOverviewEntryByPathIndex()
        {
            string currentBasePath = datastoragepath?.Text?.Trim() ?? string.Empty;
            if (!dataOverviewEntryByPathIndexDirty &&
                string.Equals(dataOverviewEntryByPathIndexBasePath, currentBasePath, StringComparison.OrdinalIgnoreCase))
            {
                return dataOverviewEntryByPathIndex;
            }

            Dictionary<string, DataOverview> pathIndex = new Dictionary<string, DataOverview>(StringComparer.OrdinalIgnoreCase);
            if (dataoverviewlist != null)
            {
                foreach (DataOverview entry in dataoverviewlist)
                {
                    AddDataOverviewEntryToPathIndex(pathIndex, entry);
                }
            }

            dataOverviewEntryByPathIndex = pathIndex;
            dataOverviewEntryByPathIndexBasePath = currentBasePath;
            dataOverviewEntryByPathIndexDirty = false;
            return dataOverviewEntryByPathIndex;
        }

        /// <summary>
        /// Indexes a record under up to four keys: its raw path normalized, its path resolved
        /// against the base, and the relative forms of both. Keys that coincide are skipped.
        /// Records with a blank Dateipfad are never indexed and can never match.
        /// </summary>
        private void AddDataOverviewEntryToPathIndex(Dictionary<string, DataOverview> pathIndex, DataOverview entry)
        {
            if (pathIndex == null || entry == null || string.IsNullOrWhiteSpace(entry.Dateipfad))
            {
                return;
            }

            AddDataOverviewPathKey(pathIndex, CreateDataOverviewFullPathKey(NormalizePath(entry.Dateipfad)), entry);

            string resolvedPath = ResolveDataOverviewPath(entry.Dateipfad);
            AddDataOverviewPathKey(pathIndex, CreateDataOverviewFullPathKey(NormalizePath(resolvedPath)), entry);
            AddDataOverviewPathKey(pathIndex, CreateDataOverviewRelativePathKey(MakeRelativeToDataStorage(entry.Dateipfad)), entry);
            AddDataOverviewPathKey(pathIndex, CreateDataOverviewRelativePathKey(MakeRelativeToDataStorage(resolvedPath)), entry);
        }

        /// <summary>
        /// The first record to claim a key keeps it. Null keys, which come from blank paths, are
        /// ignored.
        /// </summary>
        private void AddDataOverviewPathKey(Dictionary<string, DataOverview> pathIndex, string key, DataOverview entry)
        {
            if (string.IsNullOrWhiteSpace(key) || pathIndex.ContainsKey(key))
            {
                return;
            }

            pathIndex.Add(key, entry);
        }

        /// <summary>
        /// The F| and R| prefixes keep full-path keys and relative keys apart. This matters because
        /// MakeRelativeToDataStorage returns an absolute path unchanged when it lies outside the
        /// base, so an R| key can hold an absolute string.
        /// </summary>
        private string CreateDataOverviewFullPathKey(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? null : "F|" + path;
        }

        private string CreateDataOverviewRelativePathKey(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? null : "R|" + path.Trim();
        }

        /// <summary>
        /// Only sets the flag, and the next GetDataOverviewEntryByPathIndex call rebuilds the whole
        /// dictionary.
        /// </summary>
        private void InvalidateDataOverviewEntryByPathIndex()
        {
            dataOverviewEntryByPathIndexDirty = true;
        }

        /// <summary>
        /// Adds one record to the live cache. It is skipped while the cache is dirty, because the
        /// coming rebuild reads the whole list anyway. If the base path changed since the last
        /// build, the cache is marked dirty instead, because the existing keys were computed
        /// against the old base.
        /// </summary>
        private void UpdateDataOverviewEntryPathIndex(DataOverview entry)
        {
            if (dataOverviewEntryByPathIndexDirty || entry == null)
            {
                return;
            }

            string currentBasePath = datastoragepath?.Text?.Trim() ?? string.Empty;
            if (!string.Equals(dataOverviewEntryByPathIndexBasePath, currentBasePath, StringComparison.OrdinalIgnoreCase))
            {
                InvalidateDataOverviewEntryByPathIndex();
                return;
            }

            AddDataOverviewEntryToPathIndex(dataOverviewEntryByPathIndex, entry);
        }

        /// <summary>
        /// Mode is captured once. Key order is: Date uses MeasDate then FilePath; Job and Set use
        /// their own field, then MeasDate, then FilePath; any other mode uses FilePath only. All
        /// comparisons are ordinal and case-insensitive on text, so MeasDate sorts as text and not
        /// by time, for example "10" before "9". Null entries compare as empty paths.
        /// </summary>
        private IComparer<DataSetGridEntry> GetDataSetGridEntryComparer()
        {
            DataSetGroupingMode mode = GetCurrentDataSetGroupingMode();

            return Comparer<DataSetGridEntry>.Create((left, right) =>
            {
                switch (mode)
                {
                    case DataSetGroupingMode.Date:
                        {
                            int dateCompare = StringComparer.OrdinalIgnoreCase.Compare(
                                NormalizeGroupValue(left?.MeasDate),
                                NormalizeGroupValue(right?.MeasDate));
                            if (dateCompare != 0)
                            {
                                return dateCompare;
                            }

                            return StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty);
                        }
                    case DataSetGroupingMode.Job:
                        {
                            int jobCompare = StringComparer.OrdinalIgnoreCase.Compare(
                                NormalizeGroupValue(left?.Job),
                                NormalizeGroupValue(right?.Job));
                            if (jobCompare != 0)
                            {
                                return jobCompare;
                            }

                            int nestedDateCompare = StringComparer.OrdinalIgnoreCase.Compare(
                                NormalizeGroupValue(left?.MeasDate),
                                NormalizeGroupValue(right?.MeasDate));
                            if (nestedDateCompare != 0)
                            {
                                return nestedDateCompare;
                            }

                            return StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty);
                        }
                    case DataSetGroupingMode.Set:
                        {
                            int setCompare = StringComparer.OrdinalIgnoreCase.Compare(
                                NormalizeGroupValue(left?.Set),
                                NormalizeGroupValue(right?.Set));
                            if (setCompare != 0)
                            {
                                return setCompare;
                            }

                            int nestedDateCompare = StringComparer.OrdinalIgnoreCase.Compare(
                                NormalizeGroupValue(left?.MeasDate),
                                NormalizeGroupValue(right?.MeasDate));
                            if (nestedDateCompare != 0)
                            {
                                return nestedDateCompare;
                            }

                            return StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty);
                        }
                    default:
                        return StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty);
                }
            });
        }

        /// <summary>
        /// Returns the path relative to the storage base, or the input unchanged when the base is
        /// blank, the path lies outside the base, or either path is invalid. Example: base D:\data
        /// and D:\data\run1\a.bin give run1\a.bin. The base itself gives ".".
        /// </summary>
        private string MakeRelativeToDataStorage(string fullPath)
        {
            string basePath = datastoragepath.Text?.Trim();
            if (string.IsNullOrWhiteSpace(basePath))
            {
                return fullPath;
            }

            try
            {
                string normalizedBasePath = Path.GetFullPath(basePath);
                string normalizedFullPath = Path.GetFullPath(fullPath);
                if (!normalizedFullPath.StartsWith(normalizedBasePath, StringComparison.OrdinalIgnoreCase))
                {
                    return fullPath;
                }

                // Prefix matching alone would accept D:\data2\x under base D:\data. Requiring a
                // separator right after the base rejects that case, unless the base already ends
                // with a separator.
                if (normalizedFullPath.Length > normalizedBasePath.Length
                    && !normalizedBasePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                    && normalizedFullPath[normalizedBasePath.Length] != Path.DirectorySeparatorChar)
                {
                    return fullPath;
                }

                // The leading separator is removed so that the result never starts with one.
                string relative = normalizedFullPath.Substring(normalizedBasePath.Length).TrimStart(Path.DirectorySeparatorChar);
                return string.IsNullOrWhiteSpace(relative) ? "." : relative;
            }
            catch
            {
                return fullPath;
            }
        }

        /// <summary>
        /// Maps the selected item's text to a mode. No selection or any other text falls back to
        /// Filename ordering.
        /// </summary>
        private DataSetGroupingMode GetCurrentDataSetGroupingMode()
        {
            switch (dataSetGroupingComboBox?.SelectedItem?.ToString())
            {
                case "Date":
                    return DataSetGroupingMode.Date;
                case "Job":
                    return DataSetGroupingMode.Job;
                case "Set":
                    return DataSetGroupingMode.Set;
                default:
                    return DataSetGroupingMode.Filename;
            }
        }

        /// <summary>
        /// Blank values become "empty" so that missing values group together. That word is then
        /// sorted alphabetically among the real values, not placed first or last.
        /// </summary>
        private string NormalizeGroupValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "empty" : value.Trim();
        }

        /// <summary>
        /// A rooted path is normalized as it is. A relative path is combined with the storage base,
        /// or resolved against the process's current directory when the base is blank. Blank input
        /// gives null, and an invalid path returns the input unchanged.
        /// </summary>
        private string ResolveDataOverviewPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                if (Path.IsPathRooted(path))
                {
                    return Path.GetFullPath(path);
                }

                string basePath = datastoragepath.Text?.Trim();
                if (string.IsNullOrWhiteSpace(basePath))
                {
                    return Path.GetFullPath(path);
                }

                return Path.GetFullPath(Path.Combine(basePath, path));
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// A trailing separator is removed so that D:\data\ and D:\data give the same key. Blank
        /// input gives an empty string, which produces no key, and an invalid path falls back to
        /// the trimmed input.
        /// </summary>
        private string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Sorts a copy, so VxPosList keeps its order. List.Sort is not stable, so samples with
        /// equal timestamps may appear in any relative order.
        /// </summary>
        private List<VxPos> GetOrderedVelocitySamples()
        {
            if (VxPosList == null || VxPosList.Count == 0)
            {
                return new List<VxPos>();
            }

            List<VxPos> orderedSamples = VxPosList.ToList();
            orderedSamples.Sort((left, right) => left.timestamp.CompareTo(right.timestamp));
            return orderedSamples;
        }

        /// <summary>
        /// The temperature field is chosen for the whole list first. Samples whose chosen value is
        /// not valid are removed before the sort by timestamp.
        /// </summary>
        private List<PT1xpos> GetOrderedTemperatureSamples()
        {
            if (PT1xposList == null || PT1xposList.Count == 0)
            {
                return new List<PT1xpos>();
            }

            bool useTempMax = ShouldUseTempMaxTemperature();
            List<PT1xpos> orderedSamples = PT1xposList
                .Where(sample => IsValidTemperatureValue(GetTemperatureValue(sample, useTempMax)))
                .ToList();
            orderedSamples.Sort((left, right) => left.timestamp.CompareTo(right.timestamp));
            return orderedSamples;
        }

        /// <summary>
        /// A single valid TempMax anywhere switches every sample to TempMax. Samples with an
        /// invalid TempMax are then excluded, even if their TempADC is valid.
        /// </summary>
        private bool ShouldUseTempMaxTemperature()
        {
            return PT1xposList != null && PT1xposList.Any(sample => IsValidTemperatureValue(sample.TempMax));
        }

        /// <summary>
        /// Uses the same field choice as the chart data. It returns false, with both outputs 0,
        /// when there are no samples or no valid values; otherwise it reports the largest and
        /// smallest valid value.
        /// </summary>
        public bool TryGetPreferredTemperatureRange(out double temperatureMax, out double temperatureMin)
        {
            temperatureMax = 0;
            temperatureMin = 0;

            if (PT1xposList == null || PT1xposList.Count == 0)
            {
                return false;
            }

            bool useTempMax = ShouldUseTempMaxTemperature();
            List<double> validTemperatures = PT1xposList
                .Select(sample => GetTemperatureValue(sample, useTempMax))
                .Where(IsValidTemperatureValue)
                .ToList();

            if (validTemperatures.Count == 0)
            {
                return false;
            }

            temperatureMax = validTemperatures.Max();
            temperatureMin = validTemperatures.Min();
            return true;
        }

        private static double GetTemperatureValue(PT1xpos sample, bool useTempMax)
        {
            return useTempMax ? sample.TempMax : sample.TempADC;
        }

        /// <summary>
        /// Valid means finite and between -100 and 200 inclusive. For example, 200.0 passes and
        /// 200.1 fails.
        /// </summary>
        public static bool IsValidTemperatureValue(double temperature)
        {
            return !double.IsNaN(temperature)
                && !double.IsInfinity(temperature)
                && temperature >= -100.0
                && temperature <= 200.0;
        }

        /// <summary>
        /// Like the velocity helper, this sorts a copy and gives an empty list for null or empty
        /// input.
        /// </summary>
        private List<DSNEntry> GetOrderedDsnSamples()
        {
            if (DSNlist == null || DSNlist.Count == 0)
            {
                return new List<DSNEntry>();
            }

            List<DSNEntry> orderedSamples = DSNlist.ToList();
            orderedSamples.Sort((left, right) => left.timestamp.CompareTo(right.timestamp));
            return orderedSamples;
        }

        /// <summary>
        /// Budgets two points per pixel of chart width, clamped to the Min and Max display
        /// constants. No chart or zero width gives the minimum. Example: 500 pixels gives 1000
        /// before clamping.
        /// </summary>
        private int GetTargetVelocityPointCount()
        {
            int targetWidth = ChartVlist?.ClientSize.Width ?? 0;
            if (targetWidth <= 0)
            {
                return MinVelocityDisplayPoints;
            }

            return Math.Max(MinVelocityDisplayPoints, Math.Min(MaxVelocityDisplayPoints, targetWidth * 2));
        }

        /// <summary>
        /// The zoomed view budgets eight points per pixel, capped at 12000 but never below
        /// MaxVelocityDisplayPoints. No chart or zero width gives that maximum.
        /// </summary>
        private int GetTargetVelocityPointCountForZoom()
        {
            int targetWidth = ChartVlist?.ClientSize.Width ?? 0;
            if (targetWidth <= 0)
            {
                return MaxVelocityDisplayPoints;
            }

            return Math.Max(MaxVelocityDisplayPoints, Math.Min(12000, targetWidth * 8));
        }

        /// <summary>
        /// Same rule as GetTargetVelocityPointCount, measured on ChartDSN and sharing the velocity
        /// constants.
        /// </summary>
        private int GetTargetDsnPointCount()
        {
            int targetWidth = ChartDSN?.ClientSize.Width ?? 0;
            if (targetWidth <= 0)
            {
                return MinVelocityDisplayPoints;
            }

            return Math.Max(MinVelocityDisplayPoints, Math.Min(MaxVelocityDisplayPoints, targetWidth * 2));
        }

        /// <summary>
        /// Same rule as the velocity zoom budget, measured on ChartDSN.
        /// </summary>
        private int GetTargetDsnPointCountForZoom()
        {
            int targetWidth = ChartDSN?.ClientSize.Width ?? 0;
            if (targetWidth <= 0)
            {
                return MaxVelocityDisplayPoints;
            }

            return Math.Max(MaxVelocityDisplayPoints, Math.Min(12000, targetWidth * 8));
        }

        /// <summary>
        /// Expects timestamp-ordered input, since the gaps are unsigned subtractions. It gathers
        /// the first 256 positive gaps at most, takes the middle one after sorting (the upper
        /// middle for an even count) and multiplies it by 20, with a floor of 5000 ms. Example: a
        /// middle gap of 100 gives 5 s, and 1000 gives 20 s.
        /// </summary>
        private TimeSpan GetMinimumVelocityZoomRange(IReadOnlyList<VxPos> orderedSamples)
        {
            if (orderedSamples == null || orderedSamples.Count < 2)
            {
                return TimeSpan.FromSeconds(10);
            }

            List<ulong> deltas = new List<ulong>(Math.Min(orderedSamples.Count - 1, 256));
            for (int index = 1; index < orderedSamples.Count; index++)
            {
                ulong delta = orderedSamples[index].timestamp - orderedSamples[index - 1].timestamp;
                if (delta > 0)
                {
                    deltas.Add(delta);
                }

                if (deltas.Count >= 256)
                {
                    break;
                }
            }

            // Every gap was zero because all timestamps are equal, so the fixed 10 s span applies.
            if (deltas.Count == 0)
            {
                return TimeSpan.FromSeconds(10);
            }

            deltas.Sort();
            ulong medianDelta = deltas[deltas.Count / 2];
            return TimeSpan.FromMilliseconds(Math.Max(5000.0, medianDelta * 20.0));
        }

        /// <summary>
        /// Same computation as GetMinimumVelocityZoomRange, applied to DSN samples.
        /// </summary>
        private TimeSpan GetMinimumDsnZoomRange(IReadOnlyList<DSNEntry> orderedSamples)
        {
            if (orderedSamples == null || orderedSamples.Count < 2)
            {
                return TimeSpan.FromSeconds(10);
            }

            List<ulong> deltas = new List<ulong>(Math.Min(orderedSamples.Count - 1, 256));
            for (int index = 1; index < orderedSamples.Count; index++)
            {
                ulong delta = orderedSamples[index].timestamp - orderedSamples[index - 1].timestamp;
                if (delta > 0)
                {
                    deltas.Add(delta);
                }

                if (deltas.Count >= 256)
                {
                    break;
                }
            }

            if (deltas.Count == 0)
            {
                return TimeSpan.FromSeconds(10);
            }

            deltas.Sort();
            ulong medianDelta = deltas[deltas.Count / 2];
            return TimeSpan.FromMilliseconds(Math.Max(5000.0, medianDelta * 20.0));
        }

        /// <summary>
        /// Does nothing without a live chart, samples, or a series named Velocity. A valid window
        /// draws the samples inside it, inclusive, plus the nearest sample on each side so the line
        /// reaches both edges, using the zoom point budget. Otherwise every sample is drawn with
        /// the normal budget. The result is reduced by BuildVelocityDisplaySamples and bound as
        /// local times.
        /// </summary>
        private void UpdateVelocityChartSeries(IReadOnlyList<VxPos> orderedSamples, DateTime? visibleStart, DateTime? visibleEnd)
        {
            if (ChartVlist == null || ChartVlist.IsDisposed || orderedSamples == null || orderedSamples.Count == 0)
            {
                return;
            }

            System.Windows.Forms.DataVisualization.Charting.Series velocitySeries = ChartVlist.Series.FirstOrDefault(s => s.Name == "Velocity");
            if (velocitySeries == null)
            {
                return;
            }

            List<VxPos> samplesToDraw;
            int targetPointCount;
            if (visibleStart.HasValue && visibleEnd.HasValue && visibleEnd.Value > visibleStart.Value)
            {
                // The DateTimeOffset constructor reads the DateTime Kind, treating Unspecified as
                // local time. This matches the LocalDateTime conversion applied to the x values
                // below.
                ulong startTimestamp = (ulong)new DateTimeOffset(visibleStart.Value).ToUnixTimeMilliseconds();
                ulong endTimestamp = (ulong)new DateTimeOffset(visibleEnd.Value).ToUnixTimeMilliseconds();

                samplesToDraw = orderedSamples
                    .Where(sample => sample.timestamp >= startTimestamp && sample.timestamp <= endTimestamp)
                    .ToList();

                int beforeRangeIndex = -1;
                // The input is time-ordered, so the backward scan stops at the last sample before
                // the window.
                for (int index = orderedSamples.Count - 1; index >= 0; index--)
                {
                    if (orderedSamples[index].timestamp < startTimestamp)
                    {
                        beforeRangeIndex = index;
                        break;
                    }
                }

                if (beforeRangeIndex >= 0)
                {
                    VxPos sampleBeforeRange = orderedSamples[beforeRangeIndex];
                    if (!samplesToDraw.Any(sample => sample.timestamp == sampleBeforeRange.timestamp))
                    {
                        // Inserted at the front so the drawn list stays in time order.
                        samplesToDraw.Insert(0, sampleBeforeRange);
                    }
                }

                int afterRangeIndex = -1;
                // The forward scan stops at the first sample after the window, which is appended
                // at the end.
                for (int index = 0; index < orderedSamples.Count; index++)
                {
                    if (orderedSamples[index].timestamp > endTimestamp)
                    {
                        afterRangeIndex = index;
                        break;
                    }
                }

                if (afterRangeIndex >= 0)
                {
                    VxPos sampleAfterRange = orderedSamples[afterRangeIndex];
                    if (!samplesToDraw.Any(sample => sample.timestamp == sampleAfterRange.timestamp))
                    {
                        samplesToDraw.Add(sampleAfterRange);
                    }
                }

                if (samplesToDraw.Count == 0)
                {
                    VxPos nearestSample = orderedSamples
                        .OrderBy(sample => Math.Abs((long)sample.timestamp - (long)startTimestamp))
                        .FirstOrDefault();
                    samplesToDraw.Add(nearestSample);
                }

                targetPointCount = GetTargetVelocityPointCountForZoom();
            }
            else
            {
                samplesToDraw = orderedSamples.ToList();
                targetPointCount = GetTargetVelocityPointCount();
            }

            var displaySamples = BuildVelocityDisplaySamples(samplesToDraw, targetPointCount);
            DateTime[] xValues = displaySamples
                .Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime)
                .ToArray();
            double[] yValues = displaySamples.Select(sample => sample.Velocity).ToArray();

            // The flag is true only while DataBindXY runs and is reset even if binding throws.
            updatingVelocityChartView = true;
            try
            {
                velocitySeries.Points.DataBindXY(xValues, yValues);
            }
            finally
            {
                updatingVelocityChartView = false;
            }
        }
    }
}
