/*
 * Turns the selected rows of the data overview grid into existing file paths, imports each path
 * with the importer chosen by its extension, and checks NMEA checksums for the binary importer.
 * HandleCreateMapClick gathers the paths and passes them to HandleCreateMapForFilePaths, which
 * removes duplicates and numbers the files so the last one is imported as file 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows;
using System.IO;
using System.Globalization;
using System.Collections.Concurrent;

namespace PelvaNix
{
    public static class ImportHelper
    {
        /// <summary>
        /// Any selected cell selects its whole row; each row is used once, in ascending order.
        /// </summary>
        public static List<string> GetSelectedDataOverviewFilePaths(Form1 form)
        {
            var grid = form.dataOverviewGrid;
            // 1) Gather unique, valid row indexes
            var selectedRowIndices = grid.SelectedCells
                .Cast<DataGridViewCell>()
                .Select(cell => cell.RowIndex)
                .Where(index => index >= 0 && index < grid.Rows.Count)
                .Distinct()
                .OrderBy(index => index)  // optional
                .ToList();

            // 2) Show a message if none selected
            if (selectedRowIndices.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Please select at least one row first.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return new List<string>();
            }

            // 3) Build a list of file paths from "Dateipfad" column
            var filePaths = new List<string>();

            foreach (int rowIndex in selectedRowIndices)
            {
                string dateipfad = grid.Rows[rowIndex].Cells["Dateipfad"]?.Value?.ToString();

                // Rows with an empty path or a missing file get a message box each and are
                // skipped; the rest are still returned.
                if (string.IsNullOrWhiteSpace(dateipfad))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Dateiname is missing in the selected row.",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    continue;
                }

                if (!File.Exists(dateipfad))
                {
                    System.Windows.Forms.MessageBox.Show(
                        $"File not found:\n{dateipfad}",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    continue;
                }

                filePaths.Add(dateipfad);
            }

            return filePaths;
        }

        public static void HandleCreateMapClick(Form1 form)
        {
            List<string> fileList = GetSelectedDataOverviewFilePaths(form);
            if (fileList.Count == 0) return;
            HandleCreateMapForFilePaths(form, fileList);
        }

        public static void HandleCreateMapForFilePaths(Form1 form, IEnumerable<string> filePaths)
        {
            // Duplicates are removed ignoring case, so paths differing only in letter case are
            // imported once.
            List<string> fileList = filePaths == null
                 ? new List<string>()
                 : filePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (fileList.Count == 0) return;

            int i = 0;
            foreach (string filepath in fileList)
            {
                if (!form.IsFastGraphImportActive)
                {
                    form.UpdateSelectedFileLabel(filepath);
                }
                i++;
                // The file number counts down, e.g. three files are imported as 3, 2 and 1, so the
                // last file is the one that gets the final summary.
                var (inhalt, distanz, inhalt2, SpeedV, SpeedVMax, start_datum, GPSsampleRateAVG, MiscSatCo) = ImportByExtension(form, filepath, fileList.Count + 1 - i);

                // In fast import only the last file's device ID is shown; otherwise every file
                // overwrites both labels.
                if (!form.IsFastGraphImportActive || i == fileList.Count)
                {
                    form.GPSUniID.Text = MiscSatCo.Item2;
                    form.GPSUniqueID.Text = MiscSatCo.Item2;
                }
            }

            form.UpdateSelectedFileLabel(string.Join("; ", fileList));
        }

        static (string, string, string, string, string, string, string, (string, string)) ImportByExtension(Form1 form, string dateipfad, int numOfFile)
        {
            // Only a ".txt" extension, in any case, selects the text importer; every other file is
            // read as binary.
            if (string.Equals(Path.GetExtension(dateipfad), ".txt", StringComparison.OrdinalIgnoreCase))
            {
                return ImportGPStxt.ImportRawTXT(form, dateipfad, numOfFile);
            }

            return form.ImportConti40(dateipfad, numOfFile);
        }

        /// <summary>
        /// Valid only when there is a '$', at least one character between it and a '*', exactly two
        /// hex digits after the '*' and nothing but whitespace after them; e.g. "$AB*03" passes
        /// because 0x41 XOR 0x42 = 0x03.
        /// </summary>
        public static bool HasValidNmeaChecksum(string sentence)
        {
            if (string.IsNullOrWhiteSpace(sentence))
                return false;

            // Entferne evtl. vorhandenen Zeilenumbruch am Ende
            sentence = sentence.TrimEnd('\r', '\n');

            // Suche nach '$' und '*' (es ist Group 1 bis '*')
            int startIndex = sentence.IndexOf('$');
            if (startIndex < 0)
                return false;

            int starIndex = sentence.IndexOf('*', startIndex + 1);
            // Rejects "$*12" with nothing between the signs and strings ending before two
            // characters after the '*'.
            if (starIndex <= startIndex + 1 || starIndex + 2 >= sentence.Length)
                return false;

            // Prüfe, dass nach den zwei Hex-Zeichen nichts oder nur weiterer Zeilenumbruch steht
            for (int i = starIndex + 3; i < sentence.Length; i++)
            {
                // Anything other than whitespace after the two hex digits makes the sentence
                // invalid.
                if (!char.IsWhiteSpace(sentence[i]))
                    return false;
            }

            // Extrahiere den Checksum-Teil (2 Zeichen nach '*')
            string checksumStr = sentence.Substring(starIndex + 1, 2);
            if (!byte.TryParse(checksumStr, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out byte expectedChecksum))
                return false;

            // Berechne den XOR über alle Zeichen zwischen '$' und '*'
            byte computedChecksum = 0;
            // XOR of every character between '$' and '*', truncated to a byte.
            for (int i = startIndex + 1; i < starIndex; i++)
            {
                computedChecksum ^= (byte)sentence[i];
            }

            return computedChecksum == expectedChecksum;
        }

    }
}
