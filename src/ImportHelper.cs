/*
 * Imports log files chosen either from the rows selected in the data overview grid or from any
 * list of paths, and passes each file to the importer that matches its extension. The form's
 * labels and GPS identifier boxes are updated along the way. Selection checks, deduplication and
 * size filtering all run before any import starts, and every file is handled in the given order.
 * The rest of the class is a set of stateless checks that parsers can call: PUBX navigation fields
 * to signed decimal degrees, NMEA checksum validation, a six-byte timestamp plausibility test and
 * a printable-text test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelvaNix
{
    public static class ImportHelper
    {
        /// <summary>
        /// A file must be strictly larger than this many bytes to count as a log, so a file of
        /// exactly this size is rejected.
        /// </summary>
        public const long MinimumLogFileSizeBytes = 100000;

        public static bool IsLargeEnoughLogFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // FileInfo throws ArgumentException for a malformed path, and reading Length can fail
            // with I/O or access errors; each of these gives false instead of stopping the import.
            try
            {
                FileInfo fileInfo = new FileInfo(path);
                return fileInfo.Exists && fileInfo.Length > MinimumLogFileSizeBytes;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static List<string> GetSelectedDataOverviewFilePaths(Form1 form)
        {
            DataGridView grid = form.dataOverviewGrid;

            // A selection can hold several cells of the same row, so Distinct collapses them to
            // one entry per row. The sort makes files follow grid order rather than click order,
            // and the range check keeps only indices of existing rows.
            List<int> selectedRows = grid.SelectedCells
                .Cast<DataGridViewCell>()
                .Select(cell => cell.RowIndex)
                .Where(index => index >= 0 && index < grid.Rows.Count)
                .Distinct()
                .OrderBy(index => index)
                .ToList();

            // Only an empty selection shows this notice; callers then stop because the returned
            // list is empty.
            if (selectedRows.Count == 0)
            {
                MessageBox.Show(
                    "Please select at least one row first.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return new List<string>();
            }

            List<string> filePaths = new List<string>();
            // A row with an empty path or a path to a missing file shows an error and is skipped,
            // so the result can hold fewer paths than selected rows, or none.
            foreach (int rowIndex in selectedRows)
            {
                string dateipfad = grid.Rows[rowIndex].Cells["Dateipfad"]?.Value?.ToString();

                if (string.IsNullOrWhiteSpace(dateipfad))
                {
                    MessageBox.Show(
                        "Dateiname is missing in the selected row.",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    continue;
                }

                if (!File.Exists(dateipfad))
                {
                    MessageBox.Show(
                        "File not found:\n" + dateipfad,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    continue;
                }

                filePaths.Add(dateipfad);
            }

            return filePaths;
        }

        /// <summary>
        /// Returns quietly when nothing usable was selected, because the selection helper has
        /// already shown its messages.
        /// </summary>
        public static void HandleCreateMapClick(Form1 form)
        {
            List<string> selectedFiles = GetSelectedDataOverviewFilePaths(form);
            if (selectedFiles.Count == 0)
            {
                return;
            }

            HandleCreateMapForFilePaths(form, selectedFiles);
        }

        public static void HandleCreateMapForFilePaths(Form1 form, IEnumerable<string> filePaths, bool includeSmallFiles = false)
        {
            // Duplicates are removed case-insensitively before filtering, keeping the first
            // spelling. With includeSmallFiles only existence is required; otherwise files at or
            // below MinimumLogFileSizeBytes are dropped without a message. A null sequence yields
            // null here and is replaced by an empty list.
            List<string> validatedFiles = filePaths?
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(path => includeSmallFiles ? File.Exists(path) : IsLargeEnoughLogFile(path))
                .ToList();

            if (validatedFiles == null)
            {
                validatedFiles = new List<string>();
            }

            List<string> selectedFiles = validatedFiles;
            if (selectedFiles.Count == 0)
            {
                return;
            }

            int processedFileCount = 0;
            foreach (string dateipfad in selectedFiles)
            {
                // While map graph generation runs, the form is told about each file before that
                // file is imported.
                if (form.IsMapGraphGenerationRunning)
                {
                    form.BeginAnalysisImportFile(dateipfad);
                }

                // Fast graph import skips the label update for each file; the joined label after
                // the loop is set in both modes.
                if (!form.IsFastGraphImportActive)
                {
                    form.UpdateSelectedFileLabel(dateipfad);
                }

                // The counter is raised before the call, so the importer's last argument counts
                // the files still to import, including the current one: three files get 3, 2 and
                // 1.
                processedFileCount++;
                (string driver, string distanceKm, string job, string vehicleId, string meanSpeed, string maxSpeed, string measDate, (string, string, string) gpsIdentifiers) loadedData = ImportByExtension(form, dateipfad, (selectedFiles.Count + 1) - processedFileCount);
                // Of the returned tuple, only the vehicle id and the third GPS identifier are used
                // here.
                form.RegisterAnalysisVehicleId(dateipfad, loadedData.vehicleId);

                // Outside fast import every file overwrites both boxes; in fast import only the
                // last file writes them, so in both modes the boxes end up showing the last file's
                // identifier.
                if (!form.IsFastGraphImportActive || processedFileCount == selectedFiles.Count)
                {
                    form.GPSUniID.Text = loadedData.gpsIdentifiers.Item3;
                    form.GPSUniqueID.Text = loadedData.gpsIdentifiers.Item3;
                }
            }

            form.UpdateSelectedFileLabel(string.Join("; ", selectedFiles));
        }

        private static (string driver, string distanceKm, string job, string vehicleId, string meanSpeed, string maxSpeed, string measDate, (string, string, string) gpsIdentifiers) ImportByExtension(
            Form1 form,
            string dateipfad,
            int numOfFile)
        {
            // The comparison ignores case, so ".TXT" also goes to the raw text importer; every
            // other extension goes to the form's ImportConti40.
            if (string.Equals(Path.GetExtension(dateipfad), ".txt", StringComparison.OrdinalIgnoreCase))
            {
                return ImportGPStxt.ImportRawTXT(form, dateipfad, numOfFile);
            }

            return form.ImportConti40(dateipfad, numOfFile);
        }

        /// <summary>
        /// Parses the PUBX,00 speed over ground, latitude and longitude fields into km/h and signed decimal degrees.
        /// </summary>
        public static (double speed, double latitude, double longitude) ParsePubxNavigation(string[] fields)
        {
            // Exactly 21 fields are required. Latitude is fields[3] with hemisphere fields[4],
            // longitude is fields[5] with fields[6], and the speed is fields[11].
            if (fields == null || fields.Length != 21)
            {
                throw new FormatException("A PUBX navigation record must contain 21 fields.");
            }

            double speed = ParsePubxNumber(fields[11]);
            // Latitude has two degree digits and longitude three: "4807.038" gives 48 + 7.038/60 =
            // 48.1173, and "01131.000" gives 11 + 31/60 ≈ 11.516667.
            double latitude = ParsePubxCoordinate(fields[3], 2);
            double longitude = ParsePubxCoordinate(fields[5], 3);
            // Only exactly "S" or "W" flips the sign; any other hemisphere text, including
            // lowercase, leaves the value positive.
            if (fields[4] == "S") latitude = -latitude;
            if (fields[6] == "W") longitude = -longitude;
            return (speed, latitude, longitude);
        }

        /// <summary>
        /// Converts a count of latitude or longitude degrees followed by decimal minutes
        /// into decimal degrees. Minutes must be at least 0 and less than 60.
        /// </summary>
        private static double ParsePubxCoordinate(string value, int degreeDigits)
        {
            // At least two characters must follow the degree digits to form the minutes.
            if (string.IsNullOrEmpty(value) || value.Length < degreeDigits + 2)
            {
                throw new FormatException("Missing or incomplete PUBX coordinate.");
            }

            // NumberStyles.None accepts digits only, so a sign, space or decimal point among the
            // degree digits throws FormatException.
            double degrees = double.Parse(
                value.Substring(0, degreeDigits),
                NumberStyles.None,
                CultureInfo.InvariantCulture);
            double minutes = ParsePubxNumber(value.Substring(degreeDigits));
            // Minutes of 60.5, for example, are rejected rather than carried into the next degree.
            if (minutes < 0 || minutes >= 60)
            {
                throw new FormatException("PUBX coordinate minutes must be at least 0 and less than 60.");
            }

            return degrees + (minutes / 60.0);
        }

        /// <summary>
        /// Culture-independent, strict finite-number parser. Values use InvariantCulture.
        /// </summary>
        private static double ParsePubxNumber(string value)
        {
            // NumberStyles.Float allows surrounding whitespace, a leading sign, a decimal point
            // and an exponent, but no thousands separator.
            double result = double.Parse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture);

            // The invariant culture parses its NaN and infinity symbols as numbers, so those
            // values are rejected here.
            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                throw new FormatException("PUBX navigation values must be finite numbers.");
            }
            return result;
        }

        /// <summary>
        /// Validates the mandatory $...*HH checksum. Trailing line breaks and whitespace
        /// after the checksum are tolerated.
        /// </summary>
        public static bool HasValidNmeaChecksum(string sentence)
        {
            if (string.IsNullOrWhiteSpace(sentence))
            {
                return false;
            }

            // Only CR and LF are trimmed here; any other trailing whitespace is checked after the
            // two checksum digits.
            sentence = sentence.TrimEnd('\r', '\n');
            int start = sentence.IndexOf('$');
            if (start < 0)
            {
                return false;
            }

            int asterisk = sentence.IndexOf('*', start + 1);
            // Rejects a missing '*' (index -1), an empty body between '$' and '*', and fewer than
            // two characters after '*'.
            if (asterisk <= start + 1 || asterisk + 2 >= sentence.Length)
            {
                return false;
            }

            for (int i = asterisk + 3; i < sentence.Length; i++)
            {
                if (!char.IsWhiteSpace(sentence[i])) return false;
            }

            if (!byte.TryParse(
                sentence.Substring(asterisk + 1, 2),
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out byte expected))
            {
                return false;
            }

            // The checksum is the XOR of every character strictly between '$' and '*': for "$A*41"
            // it is 0x41, which matches the hex digits, so that sentence is valid.
            byte calculated = 0;
            for (int i = start + 1; i < asterisk; i++)
            {
                calculated ^= (byte)sentence[i];
            }
            return calculated == expected;
        }


        /// <summary>
        /// Unix milliseconds of midnight UTC on the first day of 2000, the lower bound of the
        /// plausibility window.
        /// </summary>
        private static readonly ulong EarliestPlausibleDataTimestamp =
            (ulong)new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

        public static bool TryReadPlausibleDataTimestamp(byte[] data, int offset, out ulong timestamp)
        {
            timestamp = 0;
            // All six bytes from offset must lie inside the array; if they don't, timestamp stays
            // 0.
            if (data == null || offset < 0 || offset > data.Length - 6)
            {
                return false;
            }
            // Bytes are little-endian, with the byte at offset+5 most significant: 00 01 00 00 00
            // 00 gives 256.
            for (int index = 5; index >= 0; index--)
            {
                timestamp = timestamp * 256UL + data[offset + index];
            }
            // The upper bound is one year past the current UTC time. When the range test fails,
            // timestamp still holds the assembled value.
            ulong latestPlausible = (ulong)DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeMilliseconds();
            return timestamp >= EarliestPlausibleDataTimestamp && timestamp <= latestPlausible;
        }

        public static bool IsPrintableMetadataText(string value)
        {
            // Rejects null, control characters and U+FFFD, the character decoders insert for bytes
            // they cannot map.
            return value != null && value.All(character => !char.IsControl(character) && character != '\uFFFD');
        }
    }
}
