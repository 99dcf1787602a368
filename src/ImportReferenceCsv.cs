/*
 * Reads a semicolon-separated reference table of speed, course and satellite count into GPSpos
 * records that carry synthetic timestamps and no position. The file overload only opens the file
 * and passes its path as the source name to the TextReader overload. That overload does all the
 * parsing and throws FormatException at the first header or row that breaks the rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PelvaNix
{
    public static class ImportReferenceCsv
    {
        public static List<GPSpos> Read(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                return Read(reader, path);
            }
        }

        public static List<GPSpos> Read(TextReader reader, string sourceName)
        {
            string headerLine = reader.ReadLine();
            if (headerLine == null) throw new FormatException("Die CSV-Datei ist leer.");
            string[] headers = headerLine.TrimStart('\uFEFF').Split(';');
            // The three columns may come in any order, but the header must hold exactly these
            // three names.
            int speedColumn = Array.FindIndex(headers, value => value.Trim() == "gpsSog");
            int courseColumn = Array.FindIndex(headers, value => value.Trim() == "gpsCog");
            int satColumn = Array.FindIndex(headers, value => value.Trim() == "gpsNumsat");
            if (headers.Length != 3 || speedColumn < 0 || courseColumn < 0 || satColumn < 0)
                throw new FormatException("CSV-Kopf erwartet: gpsSog;gpsCog;gpsNumsat (FormatDataCSV_R1).");

            var entries = new List<GPSpos>();
            // The base is local midnight on the first day of 2000, and each next row adds 100 ms,
            // so the third row gets base + 200.
            ulong timestamp = (ulong)new DateTimeOffset(new DateTime(2000, 1, 1)).ToUnixTimeMilliseconds();
            string line;
            int lineNumber = 1;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                string[] values = line.Split(';');
                // A satellite count of -1 passes and lower counts fail; a fix counts as ok at 5 or
                // more satellites.
                if (values.Length != headers.Length ||
                    !TryNumber(values[speedColumn], out double speed) || speed < 0 ||
                    !TryNumber(values[courseColumn], out double course) || course < 0 || course > 360 ||
                    !int.TryParse(values[satColumn].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int satellites) || satellites < -1)
                {
                    throw new FormatException($"Ungültige Referenzdaten in CSV-Zeile {lineNumber}. Erwartet: gpsSog ≥ 0, gpsCog 0 bis 360, gpsNumsat als nichtnegative Ganzzahl oder -1 (ungültige Satellitenqualität).");
                }
                // Speed is multiplied by 3.6 into the km/h property, so 10 becomes 36; latitude
                // and longitude are set to NaN.
                entries.Add(new GPSpos { timestamp = timestamp + ((ulong)entries.Count * 100UL), deltatime = 100, latpos = double.NaN, lonpos = double.NaN, numSats = satellites, fixok = satellites >= 5, name = sourceName, ReferenceSpeedKilometersPerHour = speed * 3.6, ReferenceCourseDegrees = course });
            }
            // A file with fewer than two data rows, including one that holds only a header, is
            // rejected.
            if (entries.Count < 2) throw new FormatException("Die Referenzdatei muss mindestens zwei Messwerte enthalten.");
            return entries;
        }

        private static bool TryNumber(string value, out double number)
        {
            // A comma becomes a point, so "1,5" reads as 1.5; the magnitude limit keeps speed *
            // 3.6 finite.
            return double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && !double.IsNaN(number) && !double.IsInfinity(number) && Math.Abs(number) <= double.MaxValue / 3.6;
        }
    }
}
