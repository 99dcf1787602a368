/*
 * Writes acceleration samples as CSV: one header line, then one line per sample with local date,
 * time, milliseconds and the three axis values converted to the chosen unit. Fields are joined by
 * the delimiter plus a space, and lines end in CRLF whatever the writer's default is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PelvaNix
{
    public static class ImuCsvExport
    {
        public static void Write(TextWriter writer, IEnumerable<DSNEntry> samples, string delimiter, ImuExportUnit unit)
        {
            string unitText = unit == ImuExportUnit.MetersPerSecondSquared ? "m/s²" : (unit == ImuExportUnit.G ? "g" : "raw");
            // Raw values print with no decimals; converted values keep six.
            string format = unit == ImuExportUnit.Raw ? "F0" : "F6";
            writer.NewLine = "\r\n";
            writer.WriteLine(string.Join(delimiter + " ", new[] { "Date", "Time", "Milliseconds", "Acceleration X [" + unitText + "]", "Acceleration Y [" + unitText + "]", "Acceleration Z [" + unitText + "]" }));
            foreach (DSNEntry sample in samples)
            {
                DateTime local = DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime;
                writer.WriteLine(string.Join(delimiter + " ", new[] { local.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture), local.ToString("HH:mm:ss", CultureInfo.InvariantCulture), local.Millisecond.ToString("000", CultureInfo.InvariantCulture), Convert(sample.ValueX, unit).ToString(format, CultureInfo.InvariantCulture), Convert(sample.ValueY, unit).ToString(format, CultureInfo.InvariantCulture), Convert(sample.ValueZ, unit).ToString(format, CultureInfo.InvariantCulture) }));
            }
        }

        private static double Convert(double raw, ImuExportUnit unit)
        {
            double g = Form1.ConvertImuDigitalToG(raw, false);
            if (unit == ImuExportUnit.G) return g;
            // Metres per second squared use standard gravity, so 0.5 g becomes 4.903325; Original
            // returns the raw input unchanged.
            return unit == ImuExportUnit.MetersPerSecondSquared ? g * 9.80665 : raw;
        }
    }
}
