/*
 * Turns tree check marks or grid row selections into lists of measurement file paths, builds data
 * set grid rows from the cached overview records, and condenses those rows into a one-line summary
 * of totals, peaks and weighted means. Tree nodes carry a DataSetTreeTag: file nodes yield their
 * own path, and group nodes yield every file beneath them. Each path is matched to a DataOverview
 * record through a lazily rebuilt, case-insensitive path index. Grid rows store paths relative to
 * the data storage folder typed in datastoragepath, so that folder shapes the index keys and how
 * grid paths are resolved back to full paths. Metrics stay as display text and are parsed into
 * numbers only for the summary, accepting both comma and dot decimals.
 */
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.DirectoryServices;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Collects the paths of all checked nodes, with group nodes expanded to their files. If a
        /// group and a file inside it are both checked, the file appears twice, so duplicates are
        /// collapsed case-insensitively.
        /// </summary>
        public List<string> GetCheckedDataSetFilePaths()
        {
            return GetCheckedTreeNodes()
                .SelectMany(GetFilePathsForNode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Checked tree nodes take priority. The grid's selected rows are used only when nothing is
        /// checked, so selecting rows has no effect while any check mark is set.
        /// </summary>
        private List<string> GetMarkedDataSetFilePaths()
        {
            var checkedPaths = GetCheckedDataSetFilePaths();
            if (checkedPaths.Count > 0)
            {
                return checkedPaths;
            }

            if (dataSetGrid == null || dataSetGrid.SelectedRows.Count == 0)
            {
                return new List<string>();
            }

            // Grid rows hold paths relative to the storage folder, so each one is resolved back to
            // a full path before de-duplication. Rows whose path is blank or cannot be resolved
            // are dropped.
            return dataSetGrid.SelectedRows
                .Cast<DataGridViewRow>()
                .Select(row => row.DataBoundItem as DataSetGridEntry)
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.FilePath))
                .Select(entry => ResolveDataOverviewPath(entry.FilePath))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Unlike GetMarkedDataSetFilePaths, only checked tree nodes count here, so a grid row
        /// selection alone leaves both buttons disabled. Both also stay disabled while map and
        /// graph generation is running.
        /// </summary>
        private void UpdateDataSetActionButtonState()
        {
            if (createDataSetMapButton == null)
            {
                return;
            }

            bool hasSelectedDataSets = GetCheckedDataSetFilePaths().Count > 0;
            createDataSetMapButton.Enabled = hasSelectedDataSets && !isMapGraphGenerationRunning;

            if (exportDataSetButton != null)
            {
                exportDataSetButton.Enabled = hasSelectedDataSets && !isMapGraphGenerationRunning;
            }
        }

        /// <summary>
        /// Walks depth-first, adding a parent before its children. A checked node does not stop the
        /// walk, so checked descendants of a checked node are added as well.
        /// </summary>
        private void CollectCheckedNodes(TreeNode node, List<TreeNode> target)
        {
            if (node.Checked)
            {
                target.Add(node);
            }

            foreach (TreeNode child in node.Nodes)
            {
                CollectCheckedNodes(child, target);
            }
        }

        /// <summary>
        /// Shows every file under the checked nodes. With nothing checked, it clears the summary
        /// and falls back to the tree's current selection.
        /// </summary>
        private void UpdateDataSetGridFromCheckedNodes()
        {
            var checkedNodes = GetCheckedTreeNodes();
            if (checkedNodes.Count == 0)
            {
                UpdateDataSetSummary(null);
                UpdateDataSetGridForSelection(dataSetTreeView?.SelectedNode);
                return;
            }

            ExecuteDataSetGridUpdate("Loading checked data sets...", () =>
            {
                // Distinct removes repeated full paths. The later GroupBy on the relative FilePath
                // also merges different spellings of one file that resolve to the same relative
                // path, keeping the first.
                var entries = checkedNodes
                    .SelectMany(GetFilePathsForNode)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(CreateGridEntryFromFilePath)
                    .Where(entry => entry != null)
                    .GroupBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(entry => entry, GetDataSetGridEntryComparer())
                    .ToList();

                // A fresh BindingList replaces the data source on every update rather than editing
                // the bound list in place.
                dataSetGrid.DataSource = new BindingList<DataSetGridEntry>(entries);
                UpdateDataSetSummary(entries);
                dataSetStatusLabel.Text = $"{entries.Count} item(s) checked.";
            });
        }

        /// <summary>
        /// Null or empty input shows a placeholder message. Otherwise each metric shows "-/-" when
        /// no entry supplied a usable value for it.
        /// </summary>
        private void UpdateDataSetSummary(IEnumerable<DataSetGridEntry> entries)
        {
            if (dataSetSummaryLabel == null)
            {
                return;
            }

            var entryList = entries?.Where(entry => entry != null).ToList() ?? new List<DataSetGridEntry>();
            if (entryList.Count == 0)
            {
                dataSetSummaryLabel.Text = "Summary: no selected data sets.";
                return;
            }

            DataSetSummaryValues summary = CalculateDataSetSummary(entryList);
            string totalDistanceText = summary.DistanceValueCount > 0 ? $"{summary.TotalDistanceKm:N1} km" : "-/-";
            // This is a distance-weighted mean: total distance over total derived duration. For
            // example, 10 km at 50 km/h (0.2 h) plus 30 km at 100 km/h (0.3 h) gives 40 / 0.5 = 80
            // km/h, not the plain average of 75.
            string meanVelocityText = summary.VMeanDurationHours > 0 && summary.VMeanDistanceKm > 0 ? $"{summary.VMeanDistanceKm / summary.VMeanDurationHours:N1} km/h" : "-/-";
            string maxVelocityText = summary.HasVMax ? $"{summary.VMaxKmh:N1} km/h" : "-/-";
            string maxTempText = summary.HasTempMax ? $"{summary.TempMaxC:N1} C" : "-/-";
            string minTempText = summary.HasTempMin ? $"{summary.TempMinC:N1} C" : "-/-";
            // This is a time-weighted GPS rate. For example, 10 Hz over 0.2 h and 20 Hz over 0.3 h
            // gives (2 + 6) / 0.5 = 16 Hz.
            string gpsHzText = summary.GpsWeightHours > 0 ? $"{summary.GpsWeightedSum / summary.GpsWeightHours:N1} Hz" : "-/-";
            string sumGpsGText = summary.SumGpsGValueCount > 0 ? $"{summary.TotalSumGpsG:N3} g" : "-/-";
            string maxLeftText = summary.HasMaxLeft ? $"{summary.MaxLeft:N2} m/s²" : "-/-";
            string maxRightText = summary.HasMaxRight ? $"{summary.MaxRight:N2} m/s²" : "-/-";
            string maxBrakeText = summary.HasMaxBrake ? $"{summary.MaxBrake:N2} m/s²" : "-/-";
            string maxAccText = summary.HasMaxAcc ? $"{summary.MaxAcc:N2} m/s²" : "-/-";

            dataSetSummaryLabel.Text = $"Selected: {summary.FileCount:N0} file(s) | Distance: {totalDistanceText} | MaxLeft: {maxLeftText} | MaxRight: {maxRightText} | MaxBrake: {maxBrakeText} | MaxAcc: {maxAccText} | Sum g (GPS): {sumGpsGText} | V-Mean: {meanVelocityText} | V-Max: {maxVelocityText} | Temp (Max): {maxTempText} | Temp (Min): {minTempText} | GPS: {gpsHzText}";
        }

        /// <summary>
        /// Makes one pass over the rows, keeping sums for distance and sum g, running extremes for
        /// peaks and temperatures, and duration-weighted accumulators for mean speed and GPS rate.
        /// A Has flag marks each extreme, so the first parsed value seeds it whatever its sign.
        /// </summary>
        private DataSetSummaryValues CalculateDataSetSummary(IReadOnlyCollection<DataSetGridEntry> entries)
        {
            // FileCount counts every row passed in, including rows whose metrics are all blank.
            var summary = new DataSetSummaryValues
            {
                FileCount = entries?.Count ?? 0,
            };

            if (entries == null)
            {
                return summary;
            }

            foreach (DataSetGridEntry entry in entries)
            {
                if (entry == null)
                {
                    continue;
                }

                // Negative distances are ignored entirely, both for the total and for the mean
                // speed below.
                bool hasDistance = TryParseDataSetMetric(entry.DistanceKm, out double distanceKm) && distanceKm >= 0;
                if (hasDistance)
                {
                    summary.DistanceValueCount++;
                    summary.TotalDistanceKm += distanceKm;
                }

                if (TryParseDataSetMetric(entry.SumGpsG, out double sumGpsG) && sumGpsG >= 0)
                {
                    summary.SumGpsGValueCount++;
                    summary.TotalSumGpsG += sumGpsG;
                }

                // MaxLeft and MaxAcc keep the largest value. MaxRight and MaxBrake below keep the
                // smallest, so for signed values the most negative reading wins there.
                if (TryParseDataSetMetric(entry.MaxLeft, out double maxLeft) && (!summary.HasMaxLeft || maxLeft > summary.MaxLeft))
                {
                    summary.HasMaxLeft = true;
                    summary.MaxLeft = maxLeft;
                }

                if (TryParseDataSetMetric(entry.MaxRight, out double maxRight) && (!summary.HasMaxRight || maxRight < summary.MaxRight))
                {
                    summary.HasMaxRight = true;
                    summary.MaxRight = maxRight;
                }

                if (TryParseDataSetMetric(entry.MaxBrake, out double maxBrake) && (!summary.HasMaxBrake || maxBrake < summary.MaxBrake))
                {
                    summary.HasMaxBrake = true;
                    summary.MaxBrake = maxBrake;
                }

                if (TryParseDataSetMetric(entry.MaxAcc, out double maxAcc) && (!summary.HasMaxAcc || maxAcc > summary.MaxAcc))
                {
                    summary.HasMaxAcc = true;
                    summary.MaxAcc = maxAcc;
                }

                double durationHours = 0;
                // Duration comes from the row's own distance and mean speed. A row lacking either
                // positive value adds nothing to the mean speed, and because durationHours stays
                // 0, nothing to the GPS rate either.
                if (hasDistance && distanceKm > 0 && TryParseDataSetMetric(entry.VMeanKmh, out double meanVelocityKmh) && meanVelocityKmh > 0)
                {
                    durationHours = distanceKm / meanVelocityKmh;
                    summary.VMeanDistanceKm += distanceKm;
                    summary.VMeanDurationHours += durationHours;
                }

                if (TryParseDataSetMetric(entry.VMaxKmh, out double maxVelocityKmh) && (!summary.HasVMax || maxVelocityKmh > summary.VMaxKmh))
                {
                    summary.HasVMax = true;
                    summary.VMaxKmh = maxVelocityKmh;
                }

                if (TryParseDataSetMetric(entry.TempMaxC, out double maxTempC) && (!summary.HasTempMax || maxTempC > summary.TempMaxC))
                {
                    summary.HasTempMax = true;
                    summary.TempMaxC = maxTempC;
                }

                if (TryParseDataSetMetric(entry.TempMinC, out double minTempC) && (!summary.HasTempMin || minTempC < summary.TempMinC))
                {
                    summary.HasTempMin = true;
                    summary.TempMinC = minTempC;
                }

                // The GpsMs field is read as a rate in Hz and weighted by the row's derived
                // driving time.
                if (durationHours > 0 && TryParseDataSetMetric(entry.GpsMs, out double gpsHz) && gpsHz > 0)
                {
                    summary.GpsWeightedSum += gpsHz * durationHours;
                    summary.GpsWeightHours += durationHours;
                }
            }

            return summary;
        }

        /// <summary>
        /// Pulls the first number out of text that may carry units or digit grouping. For example,
        /// "1.234,5 km" matches "1.234,5" and normalizes to "1234.5". Text without a digit returns
        /// false with value 0.
        /// </summary>
        private bool TryParseDataSetMetric(string valueText, out double value)
        {
            value = 0d;
            if (string.IsNullOrWhiteSpace(valueText))
            {
                return false;
            }

            // The pattern accepts runs of digit groups joined by a dot, a comma or a single
            // whitespace character, so "1 234" stays one match.
            Match match = Regex.Match(valueText, @"[-+]?\d+(?:[\.,\s]\d+)*");
            if (!match.Success)
            {
                return false;
            }

            // Invariant culture fits the normalized form, which holds only digits, an optional
            // leading sign and at most one dot.
            return double.TryParse(NormalizeDataSetMetricText(match.Value), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Removes whitespace first, so all indices refer to the compacted string. It then keeps
        /// digits, a sign only at the very start, and only the one separator chosen as the decimal
        /// point, dropping every other dot or comma as grouping.
        /// </summary>
        private string NormalizeDataSetMetricText(string valueText)
        {
            string raw = Regex.Replace(valueText ?? string.Empty, @"\s+", string.Empty);
            if (raw.Length == 0)
            {
                return string.Empty;
            }

            int lastCommaIndex = raw.LastIndexOf(',');
            int lastDotIndex = raw.LastIndexOf('.');
            int decimalSeparatorIndex = GetDataSetMetricDecimalSeparatorIndex(raw, lastCommaIndex, lastDotIndex);
            var normalized = new StringBuilder(raw.Length);
            for (int index = 0; index < raw.Length; index++)
            {
                char character = raw[index];
                if (char.IsDigit(character))
                {
                    normalized.Append(character);
                }
                else if ((character == '-' || character == '+') && normalized.Length == 0)
                {
                    normalized.Append(character);
                }
                else if (index == decimalSeparatorIndex)
                {
                    normalized.Append('.');
                }
            }

            return normalized.ToString();
        }

        /// <summary>
        /// Decides which separator, if any, is the decimal point. With both kinds present the later
        /// one wins: "1,234.56" uses the dot and "1.234,56" the comma. With one kind, it counts as
        /// decimal only when it occurs once and is not followed by exactly three characters, so
        /// "12,5" becomes "12.5" while "1,234" and "1.2.3" are read as grouping and become "1234"
        /// and "123".
        /// </summary>
        private int GetDataSetMetricDecimalSeparatorIndex(string valueText, int lastCommaIndex, int lastDotIndex)
        {
            if (lastCommaIndex >= 0 && lastDotIndex >= 0)
            {
                return Math.Max(lastCommaIndex, lastDotIndex);
            }

            int separatorIndex = Math.Max(lastCommaIndex, lastDotIndex);
            if (separatorIndex < 0)
            {
                return -1;
            }

            char separator = valueText[separatorIndex];
            int separatorCount = valueText.Count(character => character == separator);
            // Counts every character after the separator. Within matched text these are digits, so
            // exactly three of them reads as a thousands group.
            int digitsAfterSeparator = valueText.Length - separatorIndex - 1;
            if (separatorCount != 1 || digitsAfterSeparator == 3)
            {
                return -1;
            }

            return separatorIndex;
        }

        /// <summary>
        /// Shows the files for one tree node: a file node gives one row, and a group node gives
        /// every file beneath it. A null or untagged node clears the grid.
        /// </summary>
        private void UpdateDataSetGridForSelection(TreeNode selectedNode)
        {
            if (dataSetGrid == null)
            {
                return;
            }

            ExecuteDataSetGridUpdate("Loading data set selection...", () =>
            {
                if (selectedNode == null)
                {
                    dataSetGrid.DataSource = null;
                    if (dataSetStatusLabel != null)
                    {
                        dataSetStatusLabel.Text = "No dataset item selected.";
                    }

                    return;
                }

                // Nodes without a DataSetTreeTag are treated the same as no selection.
                if (!(selectedNode.Tag is DataSetTreeTag tag))
                {
                    dataSetGrid.DataSource = null;
                    if (dataSetStatusLabel != null)
                    {
                        dataSetStatusLabel.Text = "No dataset item selected.";
                    }

                    return;
                }

                var entries = new List<DataSetGridEntry>();
                if (!tag.IsFileNode)
                {
                    entries.AddRange(
                        GetFilePathsForNode(selectedNode)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Select(CreateGridEntryFromFilePath)
                            .Where(entry => entry != null));
                }
                else
                {
                    DataSetGridEntry entry = CreateGridEntryFromFilePath(tag.FullPath);
                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                }

                // Sorts with the current grouping comparer, so rows line up the same way as in the
                // checked-node view.
                dataSetGrid.DataSource = new BindingList<DataSetGridEntry>(entries.OrderBy(entry => entry, GetDataSetGridEntryComparer()).ToList());
                if (dataSetStatusLabel != null)
                {
                    dataSetStatusLabel.Text = entries.Count == 0
                        ? "No dataset item selected."
                        : $"Showing {entries.Count} item(s) for {(tag.DisplayPath ?? selectedNode.Text)}";
                }
            });
        }

        /// <summary>
        /// Runs a grid update synchronously on the UI thread, with a wait cursor and the grid
        /// layout suspended. The finally block restores layout and cursor even when the action
        /// throws, and the exception still propagates to the caller.
        /// </summary>
        private void ExecuteDataSetGridUpdate(string loadingText, Action updateAction)
        {
            if (updateAction == null)
            {
                return;
            }

            System.Windows.Forms.Cursor previousCursor = System.Windows.Forms.Cursor.Current;
            try
            {
                UseWaitCursor = true;
                System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                if (dataSetStatusLabel != null && !string.IsNullOrWhiteSpace(loadingText))
                {
                    dataSetStatusLabel.Text = loadingText;
                    // Refresh paints the loading text at once, since the synchronous update blocks
                    // normal repainting until it returns.
                    dataSetStatusLabel.Refresh();
                }

                dataSetGrid?.SuspendLayout();
                updateAction();
            }
            finally
            {
                dataSetGrid?.ResumeLayout();
                UseWaitCursor = false;
                System.Windows.Forms.Cursor.Current = previousCursor;
            }
        }

        /// <summary>
        /// Walks the tree lazily and recursively. A tagged file node yields its own path and stops,
        /// while other tagged nodes yield from all their children. An untagged node ends the walk
        /// for its whole subtree, and a file node with a blank path falls through to its children.
        /// </summary>
        private IEnumerable<string> GetFilePathsForNode(TreeNode node)
        {
            if (!(node?.Tag is DataSetTreeTag tag))
            {
                yield break;
            }

            if (tag.IsFileNode && !string.IsNullOrWhiteSpace(tag.FullPath))
            {
                yield return tag.FullPath;
                yield break;
            }

            foreach (TreeNode child in node.Nodes)
            {
                foreach (string filePath in GetFilePathsForNode(child))
                {
                    yield return filePath;
                }
            }
        }

        /// <summary>
        /// Builds a grid row even when no overview record matches, with blank metrics and the
        /// relative path, so unknown files still appear. Any exception returns null, which every
        /// caller filters out, so one bad path drops only its own row.
        /// </summary>
        private DataSetGridEntry CreateGridEntryFromFilePath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return null;
            }

            string relativePath = MakeRelativeToDataStorage(fullPath);
            try
            {
                DataOverview entry = FindDataOverviewEntryByPath(fullPath);
                return new DataSetGridEntry
                {
                    Job = entry?.Job ?? string.Empty,
                    Set = entry?.Set ?? string.Empty,
                    VehicleId = entry?.VehicleId ?? string.Empty,
                    Driver = entry?.Driver ?? string.Empty,
                    DistanceKm = entry?.Distance ?? string.Empty,
                    VMeanKmh = entry?.VMean ?? string.Empty,
                    VMaxKmh = entry?.VMax ?? string.Empty,
                    TempMaxC = entry?.TempMax ?? string.Empty,
                    TempMinC = entry?.TempMin ?? string.Empty,
                    MeasDate = entry?.MeasDate ?? string.Empty,
                    SumGpsG = entry?.SumGpsG ?? string.Empty,
                    MaxLeft = entry?.MaxLeft ?? string.Empty,
                    MaxRight = entry?.MaxRight ?? string.Empty,
                    MaxBrake = entry?.MaxBrake ?? string.Empty,
                    MaxAcc = entry?.MaxAcc ?? string.Empty,
                    FilePath = relativePath,
                    GpsMs = entry?.GPShz ?? string.Empty,
                    Notes = entry?.Notes ?? string.Empty,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries three keys in order: the normalized path as given, the path resolved against the
        /// storage folder, and the path made relative to that folder. The first hit wins.
        /// </summary>
        private DataOverview FindDataOverviewEntryByPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || dataoverviewlist == null)
            {
                return null;
            }

            Dictionary<string, DataOverview> pathIndex = GetDataOverviewEntryByPathIndex();
            string normalizedFullPath = NormalizePath(fullPath);
            if (pathIndex.TryGetValue(CreateDataOverviewFullPathKey(normalizedFullPath), out DataOverview entry))
            {
                return entry;
            }

            string resolvedPath = ResolveDataOverviewPath(fullPath);
            string normalizedResolvedPath = NormalizePath(resolvedPath);
            if (pathIndex.TryGetValue(CreateDataOverviewFullPathKey(normalizedResolvedPath), out entry))
            {
                return entry;
            }

            string relativePath = MakeRelativeToDataStorage(fullPath);
            if (pathIndex.TryGetValue(CreateDataOverviewRelativePathKey(relativePath), out entry))
            {
                return entry;
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the cached index when it is marked dirty or the storage folder text has
        /// changed, because resolved and relative keys depend on that folder. Otherwise the cached
        /// dictionary is reused.
        /// </summary>
        private Dictionary<string, DataOverview> GetDataOverviewEntryByPathIndex()
        {
            string basePath = datastoragepath?.Text?.Trim() ?? string.Empty;
            if (!dataOverviewEntryByPathIndexDirty && string.Equals(dataOverviewEntryByPathIndexBasePath, basePath, StringComparison.OrdinalIgnoreCase))
            {
                return dataOverviewEntryByPathIndex;
            }

            var newIndex = new Dictionary<string, DataOverview>(StringComparer.OrdinalIgnoreCase);
            if (dataoverviewlist != null)
            {
                foreach (DataOverview entry in dataoverviewlist)
                {
                    AddDataOverviewEntryToPathIndex(newIndex, entry);
                }
            }

            dataOverviewEntryByPathIndex = newIndex;
            dataOverviewEntryByPathIndexBasePath = basePath;
            dataOverviewEntryByPathIndexDirty = false;
            return dataOverviewEntryByPathIndex;
        }

        /// <summary>
        /// Registers up to four keys per record: full and relative forms of both the stored
        /// Dateipfad and its resolved path. Lookups then succeed whether a caller holds an
        /// absolute, relative or differently spelled path.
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

            string relativePath = MakeRelativeToDataStorage(entry.Dateipfad);
            AddDataOverviewPathKey(pathIndex, CreateDataOverviewRelativePathKey(relativePath), entry);

            string resolvedRelativePath = MakeRelativeToDataStorage(resolvedPath);
            AddDataOverviewPathKey(pathIndex, CreateDataOverviewRelativePathKey(resolvedRelativePath), entry);
        }

        /// <summary>
        /// The first writer wins: if two records share a key, the one met earlier in
        /// dataoverviewlist keeps it.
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
        /// The F| and R| prefixes keep full-path and relative-path keys apart in one dictionary, so
        /// a relative path cannot match a full-path key by accident. Blank input gives null, which
        /// AddDataOverviewPathKey skips.
        /// </summary>
        private string CreateDataOverviewFullPathKey(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? null : "F|" + path;
        }

        private string CreateDataOverviewRelativePathKey(string path)
        {
            return string.IsNullOrWhiteSpace(path) ? null : "R|" + path.Trim();
        }

        private void InvalidateDataOverviewEntryByPathIndex()
        {
            dataOverviewEntryByPathIndexDirty = true;
        }

        /// <summary>
        /// Adds one new record to the live index without a full rebuild. It does nothing while the
        /// index is dirty, because the next lookup rebuilds it from the whole list anyway. A
        /// changed storage folder marks the index dirty instead of mixing keys built against two
        /// folders.
        /// </summary>
        private void UpdateDataOverviewEntryPathIndex(DataOverview entry)
        {
            if (dataOverviewEntryByPathIndexDirty || entry == null)
            {
                return;
            }

            string basePath = datastoragepath?.Text?.Trim() ?? string.Empty;
            if (!string.Equals(dataOverviewEntryByPathIndexBasePath, basePath, StringComparison.OrdinalIgnoreCase))
            {
                InvalidateDataOverviewEntryByPathIndex();
                return;
            }

            AddDataOverviewEntryToPathIndex(dataOverviewEntryByPathIndex, entry);
        }

        /// <summary>
        /// Orders by the chosen group field, then MeasDate, then FilePath, all as case-insensitive
        /// text, with blank group values compared as "empty". MeasDate is compared as a string, not
        /// parsed as a date. Filename mode orders by FilePath alone.
        /// </summary>
        private IComparer<DataSetGridEntry> GetDataSetGridEntryComparer()
        {
            switch (GetCurrentDataSetGroupingMode())
            {
                case DataSetGroupingMode.Date:
                    return Comparer<DataSetGridEntry>.Create((left, right) =>
                    {
                        int compare = StringComparer.OrdinalIgnoreCase.Compare(NormalizeGroupValue(left?.MeasDate), NormalizeGroupValue(right?.MeasDate));
                        return compare != 0 ? compare : StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty);
                    });

                case DataSetGroupingMode.Job:
                    return Comparer<DataSetGridEntry>.Create((left, right) =>
                    {
                        int compare = StringComparer.OrdinalIgnoreCase.Compare(NormalizeGroupValue(left?.Job), NormalizeGroupValue(right?.Job));
                        if (compare != 0)
                        {
                            return compare;
                        }

                        compare = StringComparer.OrdinalIgnoreCase.Compare(NormalizeGroupValue(left?.MeasDate), NormalizeGroupValue(right?.MeasDate));
                        return compare != 0 ? compare : StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty);
                    });

                case DataSetGroupingMode.Set:
                    return Comparer<DataSetGridEntry>.Create((left, right) =>
                    {
                        int compare = StringComparer.OrdinalIgnoreCase.Compare(NormalizeGroupValue(left?.Set), NormalizeGroupValue(right?.Set));
                        if (compare != 0)
                        {
                            return compare;
                        }

                        compare = StringComparer.OrdinalIgnoreCase.Compare(NormalizeGroupValue(left?.MeasDate), NormalizeGroupValue(right?.MeasDate));
                        return compare != 0 ? compare : StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty);
                    });

                case DataSetGroupingMode.VehicleId:
                    return Comparer<DataSetGridEntry>.Create((left, right) =>
                    {
                        int compare = StringComparer.OrdinalIgnoreCase.Compare(NormalizeGroupValue(left?.VehicleId), NormalizeGroupValue(right?.VehicleId));
                        if (compare != 0)
                        {
                            return compare;
                        }

                        compare = StringComparer.OrdinalIgnoreCase.Compare(NormalizeGroupValue(left?.MeasDate), NormalizeGroupValue(right?.MeasDate));
                        return compare != 0 ? compare : StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty);
                    });

                default:
                    return Comparer<DataSetGridEntry>.Create((left, right) =>
                        StringComparer.OrdinalIgnoreCase.Compare(left?.FilePath ?? string.Empty, right?.FilePath ?? string.Empty));
            }
        }

        /// <summary>
        /// Returns the path relative to the storage folder, or "." for the folder itself. It
        /// returns the original path when no folder is set, the path lies outside it, or either
        /// path cannot be normalized.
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
                string normalizedBase = Path.GetFullPath(basePath);
                string normalizedPath = Path.GetFullPath(fullPath);
                if (!normalizedPath.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
                {
                    return fullPath;
                }

                // Guards against prefix matches on a sibling folder. Base "C:\data" and path
                // "C:\database\x.csv" share the prefix, but the next character is 'b', not a
                // separator, so the full path is returned.
                if (normalizedPath.Length > normalizedBase.Length
                    && normalizedBase[normalizedBase.Length - 1] != Path.DirectorySeparatorChar
                    && normalizedPath[normalizedBase.Length] != Path.DirectorySeparatorChar)
                {
                    return fullPath;
                }

                string relative = normalizedPath.Substring(normalizedBase.Length).TrimStart(Path.DirectorySeparatorChar);
                return string.IsNullOrWhiteSpace(relative) ? "." : relative;
            }
            catch
            {
                return fullPath;
            }
        }

        /// <summary>
        /// Maps the combo box text to a grouping mode. Any other text, or no selection, means
        /// Filename order.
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
                case "Vehicle":
                    return DataSetGroupingMode.VehicleId;
                default:
                    return DataSetGroupingMode.Filename;
            }
        }

        private string NormalizeGroupValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "empty" : value.Trim();
        }

        /// <summary>
        /// Turns a stored or relative path into a full path. Rooted paths are normalized; others
        /// are combined with the storage folder, or with the process's current directory when no
        /// folder is set. Invalid paths come back unchanged.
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
        /// Trailing separators are trimmed so "C:\data\" and "C:\data" produce the same key. If
        /// normalization throws, the trimmed raw text is used.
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
        /// Sorts a copy so VxPosList keeps its own order. List.Sort is not stable, so samples with
        /// equal timestamps may swap.
        /// </summary>
        private List<VxPos> GetOrderedVelocitySamples()
        {
            if (VxPosList == null || VxPosList.Count == 0)
            {
                return new List<VxPos>();
            }

            var ordered = new List<VxPos>(VxPosList);
            ordered.Sort((left, right) => left.timestamp.CompareTo(right.timestamp));
            return ordered;
        }

        /// <summary>
        /// Drops samples whose chosen temperature is invalid, then sorts by timestamp. The
        /// temperature channel is chosen once for the whole list.
        /// </summary>
        private List<PT1xpos> GetOrderedTemperatureSamples()
        {
            if (PT1xposList == null || PT1xposList.Count == 0)
            {
                return new List<PT1xpos>();
            }

            bool useTempMax = ShouldUseTempMaxTemperature();
            var ordered = PT1xposList.Where(sample => IsValidTemperatureValue(GetTemperatureValue(sample, useTempMax))).ToList();
            ordered.Sort((left, right) => left.timestamp.CompareTo(right.timestamp));
            return ordered;
        }

        /// <summary>
        /// Comparing with true turns the nullable result into false when the list is null.
        /// </summary>
        private bool ShouldUseTempMaxTemperature()
        {
            return PT1xposList?.Any(sample => IsValidTemperatureValue(sample.TempMax)) == true;
        }
    }
}
