/*
 * Writes a delimited temperature export and runs the dataset browser. The browser builds a tree of
 * supported data files, either from the folder layout under the storage path or from the overview
 * list grouped by date, job or set. It keeps parent and child check marks consistent and fills the
 * grid, summary label and action buttons from the checked files, or from the selected node when
 * nothing is checked. RefreshDataSetTree rebuilds the tree and then refreshes the grid and
 * buttons. The AfterCheck handler uses suppressDataSetAfterCheck so that its own cascading check
 * changes do not re-enter it. The summary turns the grid's metric text into numbers with a parser
 * that accepts comma or dot decimals and digit grouping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Overwrites the file at filePath (append is false) with one header row and one row per
        /// ordered temperature sample, in the order that GetOrderedTemperatureSamples yields them.
        /// </summary>
        private void WriteTemperatureExport(string filePath)
        {
            string exportDelimiter = GetSelectedExportDelimiter();

            using (var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
            {
                // Line endings are fixed to CRLF, so the file is the same whatever the platform
                // default is.
                writer.NewLine = "\r\n";
                // The header joins names with the delimiter plus a space, which matches the data
                // rows, where the format puts {4} before a space.
                writer.WriteLine(string.Join(exportDelimiter + " ", new[] { "Date", "Time", "Milliseconds", "Temperature" }));

                // The temperature source is chosen once, before the loop, so every row of one file
                // uses the same source.
                bool useTemperatureMax = ShouldUseTempMaxTemperature();
                foreach (PT1xpos sample in GetOrderedTemperatureSamples())
                {
                    // The timestamp is read as Unix milliseconds, cast to long, and shown in the
                    // machine's local time zone.
                    DateTime localTime = DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime;
                    // InvariantCulture keeps a dot in the temperature whatever the UI culture is.
                    // Milliseconds are padded to three digits and the temperature is rounded to
                    // one decimal: 7 ms and 21.46 give "007" and "21.5". With ";" a row reads
                    // "yyyy.MM.dd; HH:mm:ss; 007; 21.5".
                    writer.WriteLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0:yyyy.MM.dd}{4} {1:HH:mm:ss}{4} {2:000}{4} {3:F1}",
                        localTime,
                        localTime,
                        localTime.Millisecond,
                        GetTemperatureValue(sample, useTemperatureMax),
                        exportDelimiter));
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole tree for the grouping mode now chosen. Any earlier check state is
        /// lost, because every node is recreated unchecked.
        /// </summary>
        private void RefreshDataSetTree()
        {
            // Returns quietly while the tree or the grid control does not exist yet.
            if (dataSetTreeView == null || dataSetGrid == null)
            {
                return;
            }

            dataSetTreeView.BeginUpdate();
            dataSetTreeView.Nodes.Clear();
            // Detaches the grid so rows from the previous tree are not shown while the new one is
            // built.
            dataSetGrid.DataSource = null;

            // A null Text yields null here, which the whitespace check below treats as a missing
            // path.
            string rootPath = datastoragepath.Text?.Trim();
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
            {
                dataSetStatusLabel.Text = "Dataset root path is not available.";
                dataSetTreeView.EndUpdate();
                return;
            }

            try
            {
                var groupingMode = GetCurrentDataSetGroupingMode();
                TreeNode rootNode;

                if (groupingMode == DataSetGroupingMode.Folder)
                {
                    var rootDirectory = new DirectoryInfo(rootPath);
                    // In folder mode, the root stays in the tree even if it holds no supported
                    // files, because its FullName equals basePath. It can still come back null if
                    // listing its contents throws.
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
                else
                {
                    // Job and Set modes share one builder and differ only in the grouping key.
                    // Inside each date group, files are ordered by normalized date and then by
                    // their path relative to the storage root.
                    rootNode = groupingMode == DataSetGroupingMode.Job
                        ? CreateLogicalGroupTree("Jobs", entry => entry.Job, entries => entries.OrderBy(entryItem => NormalizeGroupValue(entryItem.MeasDate)).ThenBy(entryItem => MakeRelativeToDataStorage(ResolveDataOverviewPath(entryItem.Dateipfad))))
                        : CreateLogicalGroupTree("Sets", entry => entry.Set, entries => entries.OrderBy(entryItem => NormalizeGroupValue(entryItem.MeasDate)).ThenBy(entryItem => MakeRelativeToDataStorage(ResolveDataOverviewPath(entryItem.Dateipfad))));
                }

                // Null here means that no supported file was found, or that the folder root could
                // not be read.
                if (rootNode == null)
                {
                    dataSetStatusLabel.Text = $"No supported files found below the dataset path.";
                    dataSetTreeView.EndUpdate();
                    return;
                }

                dataSetTreeView.Nodes.Add(rootNode);
                rootNode.Expand();
                dataSetStatusLabel.Text = $"Loaded dataset tree from {rootPath} ({groupingMode})";
            }
            catch (Exception ex)
            {
                // Errors are only shown in the status label. Execution still goes on to refresh
                // the grid and buttons below.
                dataSetStatusLabel.Text = $"Failed to load dataset tree: {ex.Message}";
            }
            finally
            {
                dataSetTreeView.EndUpdate();
            }

            // Nodes are freshly created and so unchecked, which sends the grid update down its
            // selection fallback path.
            UpdateDataSetGridFromCheckedNodes();
            UpdateDataSetActionButtonState();
        }

        /// <summary>
        /// Builds the folder tree depth first, putting subdirectories before files, each sorted by
        /// name. A directory with no supported file anywhere below it is pruned by returning null.
        /// An exception while listing a directory drops that directory entirely, including children
        /// already added to it.
        /// </summary>
        private TreeNode CreateDirectoryTreeNode(DirectoryInfo directory, string basePath)
        {
            var node = new TreeNode(directory.Name)
            {
                Tag = new DataSetTreeTag
                {
                    FullPath = directory.FullName,
                    IsFileNode = false,
                    DisplayPath = MakeRelativeToDataStorage(directory.FullName)
                }
            };

            bool hasContent = false;
            try
            {
                foreach (var childDirectory in directory.GetDirectories().OrderBy(d => d.Name))
                {
                    var childNode = CreateDirectoryTreeNode(childDirectory, basePath);
                    if (childNode != null)
                    {
                        node.Nodes.Add(childNode);
                        hasContent = true;
                    }
                }

                // Files whose extension is not in the supported list are skipped and do not count
                // as content.
                foreach (var file in directory.GetFiles().OrderBy(f => f.Name))
                {
                    if (!IsSupportedDataSetFile(file.Extension))
                    {
                        continue;
                    }

                    var fileNode = new TreeNode(file.Name)
                    {
                        Tag = new DataSetTreeTag
                        {
                            FullPath = file.FullName,
                            IsFileNode = true,
                            DisplayPath = MakeRelativeToDataStorage(file.FullName)
                        }
                    };
                    node.Nodes.Add(fileNode);
                    hasContent = true;
                }
            }
            catch
            {
                return null;
            }

            // The pruning ignores basePath, compared without regard to case, so the root node
            // survives even when it is empty. For example, an empty subfolder "old" returns null
            // and is not added, while an empty root still shows.
            if (!hasContent && !string.Equals(directory.FullName, basePath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return node;
        }

        /// <summary>
        /// Builds the Dates → date → file tree from the overview list. Entries are dropped if they
        /// are null, their path does not resolve, or their extension is unsupported.
        /// </summary>
        private TreeNode CreateDateGroupTree()
        {
            if (dataoverviewlist == null)
            {
                return null;
            }

            var rootNode = new TreeNode("Dates")
            {
                Tag = new DataSetTreeTag { IsFileNode = false, DisplayPath = "Dates" }
            };

            // GroupBy compares keys with the default case-sensitive comparer, while the ordering
            // ignores case. Keys that differ only in case therefore form separate groups that sort
            // next to each other.
            var grouped = dataoverviewlist
                .Where(entry => entry != null)
                .Select(entry => new
                {
                    Entry = entry,
                    FullPath = ResolveDataOverviewPath(entry.Dateipfad)
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.FullPath))
                .Where(item => IsSupportedDataSetFile(Path.GetExtension(item.FullPath)))
                .GroupBy(item => NormalizeGroupValue(item.Entry.MeasDate))
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var group in grouped)
            {
                var groupNode = new TreeNode(group.Key)
                {
                    Tag = new DataSetTreeTag { IsFileNode = false, DisplayPath = group.Key }
                };

                // Files within a date are sorted by their path relative to the storage root,
                // ignoring case, not by file name alone.
                foreach (var item in group.OrderBy(entry => MakeRelativeToDataStorage(entry.FullPath), StringComparer.OrdinalIgnoreCase))
                {
                    groupNode.Nodes.Add(new TreeNode(Path.GetFileName(item.FullPath))
                    {
                        Tag = new DataSetTreeTag
                        {
                            FullPath = item.FullPath,
                            IsFileNode = true,
                            DisplayPath = MakeRelativeToDataStorage(item.FullPath)
                        }
                    });
                }

                if (groupNode.Nodes.Count > 0)
                {
                    rootNode.Nodes.Add(groupNode);
                }
            }

            // Returns null when no group has files, which lets the caller show the "no supported
            // files" message.
            return rootNode.Nodes.Count > 0 ? rootNode : null;
        }

        /// <summary>
        /// Builds a three-level tree: rootLabel → primary value (job or set) → measurement date →
        /// files. primarySelector gives the first-level key, and secondaryOrder decides the order
        /// of files within each date.
        /// </summary>
        private TreeNode CreateLogicalGroupTree(string rootLabel, Func<DataOverview, string> primarySelector, Func<IEnumerable<DataOverview>, IOrderedEnumerable<DataOverview>> secondaryOrder)
        {
            if (dataoverviewlist == null)
            {
                return null;
            }

            var rootNode = new TreeNode(rootLabel)
            {
                Tag = new DataSetTreeTag { IsFileNode = false, DisplayPath = rootLabel }
            };

            var grouped = dataoverviewlist
                .Where(entry => entry != null)
                .Select(entry => new
                {
                    Entry = entry,
                    FullPath = ResolveDataOverviewPath(entry.Dateipfad)
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.FullPath))
                .Where(item => IsSupportedDataSetFile(Path.GetExtension(item.FullPath)))
                .ToList()
                .GroupBy(item => NormalizeGroupValue(primarySelector(item.Entry)))
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var group in grouped)
            {
                var groupNode = new TreeNode(group.Key)
                {
                    Tag = new DataSetTreeTag { IsFileNode = false, DisplayPath = group.Key }
                };

                // Within one job or set, entries are grouped again by normalized measurement date,
                // with the dates ordered ignoring case.
                foreach (var measurementGroup in group.GroupBy(item => NormalizeGroupValue(item.Entry.MeasDate)).OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var measurementNode = new TreeNode(measurementGroup.Key)
                    {
                        Tag = new DataSetTreeTag { IsFileNode = false, DisplayPath = group.Key + "\\" + measurementGroup.Key }
                    };

                    // secondaryOrder receives only the DataOverview entries, so the path resolved
                    // in the projection above is not available here. That is why it is resolved
                    // again on the next line.
                    foreach (var entry in secondaryOrder(measurementGroup.Select(item => item.Entry)))
                    {
                        var filePath = ResolveDataOverviewPath(entry.Dateipfad);
                        if (string.IsNullOrWhiteSpace(filePath))
                        {
                            continue;
                        }

                        measurementNode.Nodes.Add(new TreeNode(Path.GetFileName(filePath))
                        {
                            Tag = new DataSetTreeTag
                            {
                                FullPath = filePath,
                                IsFileNode = true,
                                DisplayPath = MakeRelativeToDataStorage(filePath)
                            }
                        });
                    }

                    // Date and group nodes are only added when they end up with children, so the
                    // tree never shows an empty branch.
                    if (measurementNode.Nodes.Count > 0)
                    {
                        groupNode.Nodes.Add(measurementNode);
                    }
                }

                if (groupNode.Nodes.Count > 0)
                {
                    rootNode.Nodes.Add(groupNode);
                }
            }

            return rootNode.Nodes.Count > 0 ? rootNode : null;
        }

        /// <summary>
        /// The extension includes its leading dot, as returned by Path.GetExtension or
        /// FileInfo.Extension, and is compared without regard to case. A file without an extension
        /// passes an empty string.
        /// </summary>
        private static bool IsSupportedDataSetFile(string extension)
        {
            return DataSetSupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Setting Checked in code raises AfterCheck again. The flag makes those nested events
        /// return at once, so the cascade runs once per user click, and the grid refresh after the
        /// finally block happens only once.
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
                // Children copy the clicked node's state down the whole subtree, and then the
                // ancestors are recomputed from their children.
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
        /// Walks from the given node up to the root. A node becomes checked only if it has children
        /// and all of them are checked, so unchecking one file unchecks every ancestor above it.
        /// </summary>
        private void UpdateParentNodeCheckedState(TreeNode node)
        {
            while (node != null)
            {
                bool allChildrenChecked = node.Nodes.Count > 0 && node.Nodes.Cast<TreeNode>().All(child => child.Checked);
                node.Checked = allChildrenChecked;
                node = node.Parent;
            }
        }

        private void DataSetTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Selection drives the grid only while nothing is checked. Once anything is checked,
            // the checked set takes priority.
            if (GetCheckedTreeNodes().Any())
            {
                return;
            }

            UpdateDataSetGridForSelection(e.Node);
        }

        private List<TreeNode> GetCheckedTreeNodes()
        {
            var checkedNodes = new List<TreeNode>();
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

        /// <summary>
        /// A checked folder and its checked files both add the same paths. Distinct, ignoring case,
        /// leaves each file listed once.
        /// </summary>
        public List<string> GetCheckedDataSetFilePaths()
        {
            return GetCheckedTreeNodes()
                .SelectMany(GetFilePathsForNode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Checked tree nodes take priority. Only when none are checked are the selected grid rows
        /// used, with each row's FilePath resolved and deduplicated ignoring case.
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
        /// Both buttons follow only the checked tree files, not the grid row selection. The export
        /// button is optional, while a missing map button skips the whole update.
        /// </summary>
        private void UpdateDataSetActionButtonState()
        {
            if (createDataSetMapButton == null)
            {
                return;
            }

            var hasSelection = GetCheckedDataSetFilePaths().Count > 0;
            createDataSetMapButton.Enabled = hasSelection;
            if (exportDataSetButton != null)
            {
                exportDataSetButton.Enabled = hasSelection;
            }
        }

        /// <summary>
        /// Pre-order walk that collects every checked node, so parents and their children both
        /// appear in the result.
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

        private void UpdateDataSetGridFromCheckedNodes()
        {
            var checkedNodes = GetCheckedTreeNodes();
            // With nothing checked, the summary is cleared and the grid shows whatever the
            // selected node covers.
            if (checkedNodes.Count == 0)
            {
                UpdateDataSetSummary(null);
                UpdateDataSetGridForSelection(dataSetTreeView?.SelectedNode);
                return;
            }

            ExecuteDataSetGridUpdate("Loading checked data sets...", () =>
            {
                var filePaths = checkedNodes
                    .SelectMany(GetFilePathsForNode)
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                // Every path is turned into a grid entry and null results are dropped. Entries are
                // then deduplicated by their own FilePath, ignoring case, keeping the first,
                // before sorting with the shared grid comparer.
                var entries = filePaths
                    .Select(CreateGridEntryFromFilePath)
                    .Where(entry => entry != null)
                    .GroupBy(entry => entry.FilePath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(entry => entry, GetDataSetGridEntryComparer())
                    .ToList();

                dataSetGrid.DataSource = new BindingList<DataSetGridEntry>(entries);
                UpdateDataSetSummary(entries);
                dataSetStatusLabel.Text = $"{entries.Count} item(s) checked.";
            });
        }

        /// <summary>
        /// Formats the summary line. Any metric that no entry supplied shows as "-/-". All numbers
        /// use the current culture's formatting through N1, N3 and N0.
        /// </summary>
        private void UpdateDataSetSummary(System.Collections.Generic.IEnumerable<DataSetGridEntry> entries)
        {
            if (dataSetSummaryLabel == null)
            {
                return;
            }

            var loadedEntries = entries?.Where(entry => entry != null).ToList() ?? new List<DataSetGridEntry>();
            if (loadedEntries.Count == 0)
            {
                dataSetSummaryLabel.Text = "Summary: no selected data sets.";
                return;
            }

            var summary = CalculateDataSetSummary(loadedEntries);
            string distanceText = summary.DistanceValueCount > 0 ? $"{summary.TotalDistanceKm:N1} km" : "-/-";
            // Mean speed is total distance over total time, not the average of the per-file
            // speeds. For example, 10 km at 10 km/h (1 h) plus 30 km at 60 km/h (0.5 h) gives 40 /
            // 1.5 = 26.7 km/h.
            string vMeanText = summary.VMeanDurationHours > 0d && summary.VMeanDistanceKm > 0d
                ? $"{summary.VMeanDistanceKm / summary.VMeanDurationHours:N1} km/h"
                : "-/-";
            string vMaxText = summary.HasVMax ? $"{summary.VMaxKmh:N1} km/h" : "-/-";
            string tempMaxText = summary.HasTempMax ? $"{summary.TempMaxC:N1} C" : "-/-";
            string tempMinText = summary.HasTempMin ? $"{summary.TempMinC:N1} C" : "-/-";
            // The GPS rate is weighted by each file's duration. For example, 10 Hz for 1 h and 1
            // Hz for 0.5 h gives (10 + 0.5) / 1.5 = 7.0 Hz.
            string gpsText = summary.GpsWeightHours > 0d ? $"{summary.GpsWeightedSum / summary.GpsWeightHours:N1} Hz" : "-/-";
            string sumGpsGText = summary.SumGpsGValueCount > 0 ? $"{summary.TotalSumGpsG:N3} g" : "-/-";
            dataSetSummaryLabel.Text = $"Selected: {summary.FileCount:N0} file(s) | Distance: {distanceText} | Sum g (GPS): {sumGpsGText} | V-Mean: {vMeanText} | V-Max: {vMaxText} | Temp (Max): {tempMaxText} | Temp (Min): {tempMinText} | GPS: {gpsText}";
        }

        /// <summary>
        /// Sums and extremes are taken in one pass over the entries. FileCount is the collection
        /// count, so entries whose metrics cannot be parsed still count as files.
        /// </summary>
        private DataSetSummaryValues CalculateDataSetSummary(IReadOnlyCollection<DataSetGridEntry> entries)
        {
            var summary = new DataSetSummaryValues { FileCount = entries?.Count ?? 0 };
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

                // Negative distances are left out of both the distance total and the speed
                // calculation.
                bool hasDistance = TryParseDataSetMetric(entry.DistanceKm, out double distanceKm) && distanceKm >= 0d;
                if (hasDistance)
                {
                    summary.DistanceValueCount++;
                    summary.TotalDistanceKm += distanceKm;
                }

                if (TryParseDataSetMetric(entry.SumGpsG, out double sumGpsG) && sumGpsG >= 0d)
                {
                    summary.SumGpsGValueCount++;
                    summary.TotalSumGpsG += sumGpsG;
                }

                // A duration exists only when both distance and mean speed are positive. It is
                // derived as distance / speed, for example 30 km / 60 km/h = 0.5 h.
                double durationHours = 0d;
                if (hasDistance && distanceKm > 0d && TryParseDataSetMetric(entry.VMeanKmh, out double vMeanKmh) && vMeanKmh > 0d)
                {
                    durationHours = distanceKm / vMeanKmh;
                    summary.VMeanDistanceKm += distanceKm;
                    summary.VMeanDurationHours += durationHours;
                }

                // The first parsed value seeds each maximum or minimum, so negative values can set
                // them too.
                if (TryParseDataSetMetric(entry.VMaxKmh, out double vMaxKmh) && (!summary.HasVMax || vMaxKmh > summary.VMaxKmh))
                {
                    summary.HasVMax = true;
                    summary.VMaxKmh = vMaxKmh;
                }

                if (TryParseDataSetMetric(entry.TempMaxC, out double tempMaxC) && (!summary.HasTempMax || tempMaxC > summary.TempMaxC))
                {
                    summary.HasTempMax = true;
                    summary.TempMaxC = tempMaxC;
                }

                if (TryParseDataSetMetric(entry.TempMinC, out double tempMinC) && (!summary.HasTempMin || tempMinC < summary.TempMinC))
                {
                    summary.HasTempMin = true;
                    summary.TempMinC = tempMinC;
                }

                // Files without a derived duration add nothing to the GPS average, even if they
                // have a GPS rate.
                if (durationHours > 0d && TryParseDataSetMetric(entry.GpsMs, out double gpsMs) && gpsMs > 0d)
                {
                    summary.GpsWeightedSum += gpsMs * durationHours;
                    summary.GpsWeightHours += durationHours;
                }
            }

            return summary;
        }

        /// <summary>
        /// Takes the first numeric run in the text and ignores units around it. "12,5 km" matches
        /// "12,5", and "1 234,5 km/h" matches "1 234,5", including the space-grouped thousands.
        /// </summary>
        private bool TryParseDataSetMetric(string valueText, out double value)
        {
            value = 0d;
            if (string.IsNullOrWhiteSpace(valueText))
            {
                return false;
            }

            // Groups may be joined only by dot, comma or whitespace, and each must be followed by
            // more digits, so a trailing separator is left out of the match.
            var match = Regex.Match(valueText, @"[-+]?\d+(?:[\.,\s]\d+)*");
            if (!match.Success)
            {
                return false;
            }

            string normalized = NormalizeDataSetMetricText(match.Value);
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Removes whitespace, keeps the digits and a leading sign, turns the chosen decimal
        /// separator into '.', and drops every other separator. "1.234,5" becomes "1234.5".
        /// </summary>
        private string NormalizeDataSetMetricText(string valueText)
        {
            string compact = Regex.Replace(valueText ?? string.Empty, @"\s+", string.Empty);
            if (compact.Length == 0)
            {
                return string.Empty;
            }

            int lastCommaIndex = compact.LastIndexOf(',');
            int lastDotIndex = compact.LastIndexOf('.');
            int decimalSeparatorIndex = GetDataSetMetricDecimalSeparatorIndex(compact, lastCommaIndex, lastDotIndex);

            var normalized = new System.Text.StringBuilder(compact.Length);
            for (int index = 0; index < compact.Length; index++)
            {
                char character = compact[index];
                if (char.IsDigit(character))
                {
                    normalized.Append(character);
                    continue;
                }

                // A sign is kept only before any digit has been written, so a sign inside the text
                // is dropped.
                if ((character == '-' || character == '+') && normalized.Length == 0)
                {
                    normalized.Append(character);
                    continue;
                }

                if (index == decimalSeparatorIndex)
                {
                    normalized.Append('.');
                }
            }

            return normalized.ToString();
        }

        /// <summary>
        /// Picks the index of the decimal separator, or -1 if there is none. When both kinds are
        /// present, the later one is the decimal. With only one kind, it counts as decimal only if
        /// it appears once and is not followed by exactly three digits. "12,5" gives index 2,
        /// "1,234" gives -1 (read as 1234), and "1.234.567" gives -1 because of the repeated
        /// separator.
        /// </summary>
        private int GetDataSetMetricDecimalSeparatorIndex(string valueText, int lastCommaIndex, int lastDotIndex)
        {
            if (lastCommaIndex >= 0 && lastDotIndex >= 0)
            {
                return Math.Max(lastCommaIndex, lastDotIndex);
            }

            int decimalSeparatorIndex = Math.Max(lastCommaIndex, lastDotIndex);
            if (decimalSeparatorIndex < 0)
            {
                return -1;
            }

            char separator = valueText[decimalSeparatorIndex];
            int separatorCount = valueText.Count(character => character == separator);
            int decimalsLength = valueText.Length - decimalSeparatorIndex - 1;
            return separatorCount == 1 && decimalsLength != 3 ? decimalSeparatorIndex : -1;
        }
    }
}
