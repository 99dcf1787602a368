/*
 * Builds and edits the measurement overview table that the form shows in its grid. UpdateData
 * walks the data folder or an explicit file list, takes each file's row from its "-info.xml" cache
 * when allowed, and otherwise re-imports the file. A re-import fills the form's shared position
 * and sensor lists, derives the GNSS acceleration figures from them, and replaces or appends the
 * row in form.dataoverviewlist. The filter methods swap the binding source between that master
 * list and a filtered copy. The delete and fill methods edit grid rows and cells in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using PelvaNix.Properties;

namespace PelvaNix
{
    public static class UpdateDataHandler
    {

        // Filter-Methoden als Extensions für dataOverviewBindingSource
        public static void ApplyFilter(this Form1 form, string job, string set, string driver, string mdate)
        {
            // Filtering narrows whatever list is bound at the moment, so a second call filters the
            // already filtered rows. A data source of any other type leaves the grid unchanged.
            if (!(form.dataOverviewBindingSource.DataSource is BindingList<DataOverview> currentBinding))
                return;

            // A blank term matches every row; otherwise the term must occur anywhere in the field,
            // ignoring case, so job "ab" matches "XAB1". A null field never matches a non-blank
            // term, because the null-conditional yields null and null >= 0 is false.
            var filtered = currentBinding
                .Where(d =>
                    (string.IsNullOrWhiteSpace(job) || d.Job?.IndexOf(job, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrWhiteSpace(set) || d.Set?.IndexOf(set, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrWhiteSpace(driver) || d.Driver?.IndexOf(driver, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrWhiteSpace(mdate) || d.MeasDate?.IndexOf(mdate, StringComparison.OrdinalIgnoreCase) >= 0)
                )
                .ToList();

            // The new list holds the same entry objects, so edits to values in filtered rows also
            // show in the master list.
            form.dataOverviewBindingSource.DataSource = new BindingList<DataOverview>(filtered);
        }

        public static void ClearFilter(this Form1 form)
        {
            // Rebinding the master list drops any filter.
            form.dataOverviewBindingSource.DataSource = form.dataoverviewlist;

        }


        public static void DeleteSelectedRows(this Form1 form)
        {
            if (form.dataOverviewGrid.SelectedRows.Count == 0)
            {
                MessageBox.Show("Keine Zeilen markiert.");
                return;
            }

            foreach (DataGridViewRow row in form.dataOverviewGrid.SelectedRows.Cast<DataGridViewRow>().Reverse())
            {
                // The bound entry is removed from the master list and, if a filtered copy is shown,
                // from that copy too. Rows without a bound entry are skipped.
                if (row.DataBoundItem is DataOverview entry)
                {
                    form.dataoverviewlist.Remove(entry);
                    if (form.dataOverviewBindingSource.DataSource is BindingList<DataOverview> shown && !ReferenceEquals(shown, form.dataoverviewlist))
                    {
                        shown.Remove(entry);
                    }
                }
            }
        }

        public static void FillSelectedCells(this Form1 form)
        {
            string value = form.Fillwith.Text;

            if (form.dataOverviewGrid.SelectedCells.Count == 0)
            {
                MessageBox.Show("Keine Zellen ausgewählt.");
                return;
            }

            foreach (DataGridViewCell cell in form.dataOverviewGrid.SelectedCells)
            {
                // Read-only cells and rows without a bound item are left untouched.
                if (!cell.ReadOnly && cell.OwningRow.DataBoundItem != null)
                {
                    cell.Value = value;
                }
            }

            form.dataOverviewGrid.Refresh();
        }

        /// <summary>
        /// Rescans only when asked, when the form reports an outdated overview, or for files not
        /// yet listed. Files are processed one at a time on the calling thread. Every exit after
        /// BeginDataScan, including stop requests and early returns inside the try block, passes
        /// through the finally block.
        /// </summary>
        public static async void UpdateData(this Form1 form, bool forceRescan = false, IEnumerable<string> filePathsToScan = null)
        {

            string rootPath = form.datastoragepath.Text;
            var supportedExtensions = new[] { ".hex", ".txt" };
            // The list stays null when no paths are passed. Otherwise each path is resolved
            // against the data folder and duplicates are dropped ignoring case, so "a.hex" and
            // "A.HEX" in the same folder count once.
            List<string> selectedFilePaths = filePathsToScan?
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => ResolveUpdateDataPath(form, path))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A null argument means a full folder scan. An empty or all-blank list is an explicit
            // selection with nothing in it, which the check below rejects.
            bool hasExplicitScanSelection = filePathsToScan != null;


            if (!Directory.Exists(rootPath))
            {
                MessageBox.Show("Pfad nicht gefunden: " + rootPath);
                return;
            }

            if (hasExplicitScanSelection && selectedFilePaths.Count == 0)
            {
                MessageBox.Show("Keine Dateien für den Re-Scan markiert.", "Keine Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            form.Cursor = Cursors.WaitCursor;
            // Pairs with EndDataScan in the finally block.
            form.BeginDataScan();
            bool scanCompletedSuccessfully = false;

            try
            {

                bool requireRescan = forceRescan || form.RequiresDataOverviewRescan();
                // Used only when no rescan is required: files whose resolved path already has a
                // row are skipped without reading.
                var existingNormalizedPaths = form.dataoverviewlist
                        .Select(entry => ResolveUpdateDataPath(form, entry?.Dateipfad))
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // An explicit selection keeps only existing .hex or .txt files. Otherwise every
                // file under the root folder, searched recursively, is taken if its extension
                // matches, ignoring case.
                var allFiles = hasExplicitScanSelection
                    ? selectedFilePaths
                        .Where(File.Exists)
                        .Where(p => supportedExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                        .ToList()
                    : Directory
                        .GetFiles(rootPath, "*.*", SearchOption.AllDirectories)
                        .Where(p => Path.GetDirectoryName(p).StartsWith(rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
                        .Where(p => supportedExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                        .ToList();

                if (hasExplicitScanSelection && allFiles.Count == 0)
                {
                    MessageBox.Show("Keine gültigen markierten Dateien für den Re-Scan gefunden.", "Keine Auswahl", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                foreach (var dateipfad in allFiles)
                {
                    // Checked before each file. Returning here skips saving and reaches the
                    // finally block with the success flag still false.
                    if (form.ShouldStopDataScan())
                    {
                        MessageBox.Show("Das Einlesen der Daten wurde gestoppt.");
                        return;
                    }

                    form.UpdateCurrentScanFile(dateipfad);

                    if (!requireRescan && existingNormalizedPaths.Contains(ResolveUpdateDataPath(form, dateipfad)))
                        continue;

                    // Lade Cache-Datei, falls vorhanden
                    string dirPath = Path.GetDirectoryName(dateipfad) ?? string.Empty;
                    string fileName = Path.GetFileNameWithoutExtension(dateipfad);
                    // For example, "C:\data\run1.hex" gives the cache path
                    // "C:\data\run1-info.xml".
                    string overviewFilePath = Path.Combine(dirPath, fileName + "-info.xml");
                    DataOverview existingEntry = FindExistingDataOverviewEntry(form, dateipfad);
                    // Notes already typed for this file are carried into the new or reloaded row.
                    string preservedNotes = existingEntry?.Notes ?? string.Empty;

                    // Cache löschen für neuen Einlesevorgang
                    form.GPSposList.Clear();
                    form.PowerOnMarkers.Clear();
                    form.SetMarkers.Clear();
                    form.PT1xposList.Clear();
                    form.VxPosList.Clear();
                    form.DSNlist.Clear();

                    try
                    {

                        // Files that fail this check get no row and no cache lookup.
                        if (!ImportHelper.IsLargeEnoughLogFile(dateipfad))
                        {
                            continue;
                        }

                        // The cache is read only when no rescan is required, the remove-cache box
                        // is unchecked and the XML file exists.
                        if (!requireRescan && !form.removecache.Checked && File.Exists(overviewFilePath))
                        {
                            try
                            {
                                var info = new XmlSerializer(typeof(DataOverview));
                                using (System.IO.FileStream reader = new FileStream(overviewFilePath, FileMode.Open))
                                {
                                    object obj = info.Deserialize(reader);
                                    DataOverview cachedEntry = obj as DataOverview;
                                    if (cachedEntry != null)
                                    {
                                        // A cache written for a file of another type with the same
                                        // base name is not used; the file is read again instead.
                                        if (!string.IsNullOrWhiteSpace(cachedEntry.Dateipfad) &&
                                            !string.Equals(Path.GetExtension(cachedEntry.Dateipfad), Path.GetExtension(dateipfad), StringComparison.OrdinalIgnoreCase))
                                        {
                                            throw new InvalidOperationException("Info XML belongs to another file type.");
                                        }
                                        // The stored path is replaced with the path just found, so
                                        // the row matches the file where it lies now.
                                        cachedEntry.Dateipfad = dateipfad;
                                        cachedEntry.SanitizeForXml();
                                        // An outdated version throws into the empty catch below,
                                        // which falls through to a full re-read. Notes from the
                                        // old cache are kept first if the current row had none.
                                        if (!DataOverviewXmlSchema.IsCurrentVersion(cachedEntry.Version))
                                        {
                                            if (string.IsNullOrWhiteSpace(preservedNotes))
                                            {
                                                preservedNotes = cachedEntry.Notes ?? string.Empty;
                                            }
                                            throw new InvalidOperationException("Outdated info XML version.");
                                        }
                                        if (string.IsNullOrWhiteSpace(cachedEntry.Notes))
                                        {
                                            cachedEntry.Notes = preservedNotes;
                                        }
                                        // An existing row is replaced at its index, so its
                                        // position in the grid stays the same; otherwise the entry
                                        // is appended.
                                        form.Invoke((Action)(() =>
                                        {
                                            if (existingEntry != null)
                                            {
                                                int existingIndex = form.dataoverviewlist.IndexOf(existingEntry);
                                                if (existingIndex >= 0)
                                                {
                                                    form.dataoverviewlist[existingIndex] = cachedEntry;
                                                }
                                            }
                                            else
                                            {
                                                form.dataoverviewlist.Add(cachedEntry);
                                            }
                                        }));
                                        continue; // Zum nächsten File übergehen
                                    }
                                }
                            }
                            catch { }
                        }

                        // Neu einlesen je Typ
                        // Datei testweise öffnen und sofort wieder schließen, um Datei-Sperre zu prüfen
                        using (FileStream fs = File.Open(dateipfad, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            // Nur öffnen, um Sperre zu prüfen
                        }

                        var fi = new FileInfo(dateipfad);
                        // Files of 100,000 bytes or less produce no row, even when they passed the
                        // size check above.
                        if (fi.Length > ImportHelper.MinimumLogFileSizeBytes)
                        {
                            // The import fills form.GPSposList and the other shared lists that the
                            // following calculations read.
                            var (fahrer, distanceKm, job, vehicleId, vmean, vmax, datum, rest) = ImportByExtension(form, dateipfad);

                            var accelerationEntries = GnssAccelerationCalculator.Calculate(
                                form.GPSposList,
                                out _);
                            // The sum and the directional extrema are both taken from the same
                            // entries computed from the GNSS positions.
                            var accelerationVectorSumG = GnssAccelerationCalculator.CalculateAccelerationVectorSumG(accelerationEntries);
                            GnssAccelerationCalculator.CalculateDirectionalExtrema(
                                accelerationEntries,
                                out double maximumLeftAcceleration,
                                out double maximumRightAcceleration,
                                out double maximumBrakeAcceleration,
                                out double maximumForwardAcceleration);
                            // When no range is available, both temperature fields are written as
                            // empty strings.
                            bool hasTemperatureRange = form.TryGetPreferredTemperatureRange(out double temperatureMax, out double temperatureMin);

                            form.Invoke((Action)(() =>
                            {
                                // Acceleration values use six decimals in the invariant culture,
                                // so 0.1234567 becomes "0.123457" on any system. Temperatures use
                                // "N1" in the current culture.
                                var overview = new DataOverview
                                {
                                    Version = "2.6",
                                    Job = job,
                                    Set = rest.Item3,
                                    VehicleId = vehicleId,
                                    Driver = fahrer,
                                    Distance = distanceKm,
                                    VMean = vmean,
                                    VMax = vmax,
                                    TempMax = hasTemperatureRange ? temperatureMax.ToString("N1") : string.Empty,
                                    TempMin = hasTemperatureRange ? temperatureMin.ToString("N1") : string.Empty,
                                    SumGpsG = accelerationVectorSumG.ToString("F6", CultureInfo.InvariantCulture),
                                    MaxLeft = maximumLeftAcceleration.ToString("F6", CultureInfo.InvariantCulture),
                                    MaxRight = maximumRightAcceleration.ToString("F6", CultureInfo.InvariantCulture),
                                    MaxBrake = maximumBrakeAcceleration.ToString("F6", CultureInfo.InvariantCulture),
                                    MaxAcc = maximumForwardAcceleration.ToString("F6", CultureInfo.InvariantCulture),
                                    Dateipfad = dateipfad,
                                    MeasDate = datum,
                                    GPShz = rest.Item1,
                                    Notes = preservedNotes
                                }.SanitizeForXml();

                                if (existingEntry != null)
                                {
                                    int existingIndex = form.dataoverviewlist.IndexOf(existingEntry);
                                    if (existingIndex >= 0)
                                    {
                                        form.dataoverviewlist[existingIndex] = overview;
                                    }
                                }
                                else
                                {
                                    form.dataoverviewlist.Add(overview);
                                }
                            }));
                        }
                    }
                    catch
                    {

                    }

                }

                // The overview is marked current when this pass was a full rescan, or when none
                // was needed.
                if (requireRescan || !form.RequiresDataOverviewRescan())
                {
                    form.MarkDataOverviewAsCurrentVersion();
                }
                form.ApplyDataSetOverridesAfterImport();
                // Saving happens only on the normal path; stop requests and the early returns
                // above skip it.
                form.SaveDataOverview();
                MessageBox.Show(forceRescan ? "Re-Scan abgeschlossen." : "Update abgeschlossen.");
                scanCompletedSuccessfully = true;


            }
            catch (Exception ex)
            {

                MessageBox.Show("Fehler beim Update: " + ex.Message);
            }
            finally
            {
                if (!scanCompletedSuccessfully)
                {
                    // After an aborted or failed scan, the data set overrides are applied to every
                    // entry instead of only after import.
                    form.ApplyDataSetOverridesToAllEntries();
                }
                // Success is reported only if the pass finished and no stop was requested
                // meanwhile.
                form.EndDataScan(scanCompletedSuccessfully && !form.ShouldStopDataScan());
                form.Cursor = Cursors.Default;


            }
        }

        /// <summary>
        /// A ".txt" extension, in any case, selects the raw text import. Every other file goes to
        /// ImportConti40. Both return the same tuple shape, which UpdateData unpacks in order.
        /// </summary>
        private static (string, string, string, string, string, string, string, (string, string, string)) ImportByExtension(Form1 form, string dateipfad)
        {
            if (string.Equals(Path.GetExtension(dateipfad), ".txt", StringComparison.OrdinalIgnoreCase))
            {
                return ImportGPStxt.ImportRawTXT(form, dateipfad, 1);
            }

            return form.ImportConti40(dateipfad, 1);
        }

        /// <summary>
        /// Returns the first row whose resolved path equals the resolved file path, ignoring case.
        /// It returns null for a null form or list, or for a blank path.
        /// </summary>
        private static DataOverview FindExistingDataOverviewEntry(Form1 form, string filePath)
        {
            if (form?.dataoverviewlist == null || string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            string normalizedFilePath = ResolveUpdateDataPath(form, filePath);
            return form.dataoverviewlist.FirstOrDefault(
                entry => string.Equals(
                    ResolveUpdateDataPath(form, entry?.Dateipfad),
                    normalizedFilePath,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A rooted path is only normalised. A relative path is joined to the trimmed data folder
        /// text first, so "sub\a.hex" with folder "D:\Logs" gives "D:\Logs\sub\a.hex". A blank path
        /// gives null. When normalising throws, the input is returned as it is.
        /// </summary>
        private static string ResolveUpdateDataPath(Form1 form, string path)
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

                string basePath = form != null ? form.datastoragepath?.Text?.Trim() : null;
                return string.IsNullOrWhiteSpace(basePath)
                    ? Path.GetFullPath(path)
                    : Path.GetFullPath(Path.Combine(basePath, path));
            }
            catch
            {
                return path;
            }
        }
    }
}
