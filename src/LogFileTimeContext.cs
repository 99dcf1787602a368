/*
 * Decides whether a logger file's stored timestamps are UTC or logger-local. It does this by
 * comparing their time of day with GPS time in up to 64 NMEA sentences, then applies the resulting
 * shift in ToUtcTimestamp. FromBytes walks records with the same sync pair and PayloadLength
 * sizing as LogFileMetadata, picking up the first firmware record and the first plausible
 * time-zone record. LogFileMetadata.Read builds this object before its own pass and corrects every
 * timestamp through it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PelvaNix {
    /// <summary>
    /// Describes how a datalogger's stored timestamps should be interpreted/corrected.
    /// </summary>
    public sealed class LogFileTimeContext {
        private const long DayMilliseconds = 24L * 60 * 60 * 1000;
        public int? LoggerOffsetMinutes { get; private set; }
        public int CorrectionMinutes { get; private set; }
        public string TimestampBasis { get; private set; }

        /// <summary>Converts a stored logger timestamp into UTC; keeps the stored value if the correction would move it before the epoch.</summary>
        public ulong ToUtcTimestamp(ulong storedTimestamp) {
            // A correction of +120 minutes subtracts 7,200,000 ms. A stored value above
            // long.MaxValue makes the checked cast throw.
            long adjusted = checked((long)storedTimestamp - CorrectionMinutes * 60000L);
            return adjusted < 0 ? storedTimestamp : (ulong)adjusted;
        }

        public static LogFileTimeContext Read(string path) => FromBytes(File.ReadAllBytes(path));

        public static LogFileTimeContext FromBytes(byte[] data) {
            LogFileTimeContext result = new LogFileTimeContext();
            List<long> gpsDifferences = new List<long>();
            int? firmwareMajor = null;
            for (int i = 0; i <= data.Length - 3; ) {
                if (data[i] != 0xAA || data[i + 1] != 0x55) { i++; continue; }
                byte type = data[i + 2];
                int length = LogFileMetadata.PayloadLength(type, firmwareMajor);
                if (length == -2) { i++; continue; }
                bool hasTimestamp = type >= 0x42;
                // Timestamped records put 8 bytes after the 3 header bytes, with the millisecond
                // part 2 bytes in; hence the payload starts at i+11 and the timestamp is read at
                // i+5.
                int payload = i + (hasTimestamp ? 11 : 3);
                if (payload > data.Length) break;
                ulong storedTimestamp = 0;
                // An implausible timestamp does not skip the record; it only excludes it from the
                // time-zone and GPS checks.
                bool hasPlausibleTimestamp = !hasTimestamp || ImportHelper.TryReadPlausibleDataTimestamp(data, i + 5, out storedTimestamp);
                if (length >= 0 && payload > data.Length - length) break;

                if (type == 0x10 && !firmwareMajor.HasValue) firmwareMajor = data[payload];
                if (type == 0x51 && hasPlausibleTimestamp && !result.LoggerOffsetMinutes.HasValue) {
                    int sign = unchecked((sbyte)data[payload]);
                    int minutes = data[payload + 1];
                    // Minutes take the hour's sign: hour byte -3 with 30 minutes gives -210.
                    // Minutes of 60 or more, or a total beyond ±840, are rejected.
                    int offset = sign * 60 + (sign < 0 ? -minutes : minutes);
                    if (minutes < 60 && Math.Abs(offset) <= 840) result.LoggerOffsetMinutes = offset;
                }

                if (length == -1) {
                    int end = payload;
                    while (end < data.Length && end - payload < 4096 && data[end] != 0x00 && data[end] != 0x0D && data[end] != 0x0A && data[end] != 0xAA) end++;
                    // The difference is stored time of day minus GPS time, wrapped so that
                    // 00:00:01 against 23:59:59 counts as 2000 ms rather than almost a day.
                    if (type == 0x44 && hasPlausibleTimestamp && gpsDifferences.Count < 64 && TryReadGpsTimeOfDay(Encoding.ASCII.GetString(data, payload, end - payload), out long gpsMs))
                        gpsDifferences.Add(WrapDay((long)(storedTimestamp % (ulong)DayMilliseconds) - gpsMs));
                    // Terminators are not skipped here; the next iterations step over them byte by
                    // byte, and a stop at 0xAA is tested as a sync.
                    i = Math.Max(i + 3, end);
                } else {
                    i = payload + length;
                }
                // Once 64 samples are collected, scanning continues only until an offset is found.
                if (gpsDifferences.Count >= 64 && result.LoggerOffsetMinutes.HasValue) break;

            }

            int offsetMinutes = result.LoggerOffsetMinutes ?? 0;
            long offsetMs = offsetMinutes * 60000L;
            int compatible = 0, shifted = 0;
            foreach (long original in gpsDifferences) {
                long absoluteOriginal = Math.Abs(original), absoluteShifted = Math.Abs(WrapDay(original - offsetMs));
                // A sample is compatible when it is already within 5 minutes and applying the
                // offset would worsen it by at least half the offset; shifted is the mirror case.
                // With +120 min, a difference of 7,200,200 ms shifts to 200 ms and counts as
                // shifted.
                if (absoluteOriginal <= 5 * 60000 && (offsetMs == 0 || absoluteShifted - absoluteOriginal >= Math.Abs(offsetMs) / 2)) compatible++;
                if (offsetMs != 0 && absoluteShifted <= 5 * 60000 && absoluteOriginal - absoluteShifted >= Math.Abs(offsetMs) / 2) shifted++;
            }

            // Rules are tried in order, and a verdict needs at least 3 samples and 80 % agreement.
            // Only the shifted verdict and the firmware-below-5 fallback set CorrectionMinutes;
            // all other outcomes leave it 0.
            if (offsetMinutes == 0) result.TimestampBasis = result.LoggerOffsetMinutes.HasValue ? "UTC (Logger-Offset 00:00)" : "UTC (kein gültiger Zeitzoneneintrag)";
            else if (shifted >= 3 && shifted * 5 >= gpsDifferences.Count * 4) { result.CorrectionMinutes = offsetMinutes; result.TimestampBasis = "Loggerlokal; GPS-Abgleich bestätigt eingerechneten Offset"; }
            else if (compatible >= 3 && compatible * 5 >= gpsDifferences.Count * 4) result.TimestampBasis = "UTC (durch GPS-Abgleich bestätigt)";
            else if (firmwareMajor.HasValue && firmwareMajor.Value < 5 && gpsDifferences.Count < 3) { result.CorrectionMinutes = offsetMinutes; result.TimestampBasis = "Loggerlokal angenommen (Firmware < 5; kein ausreichender GPS-Abgleich)"; }
            else result.TimestampBasis = "UTC angenommen (kein eindeutiger GPS-Abgleich)";
            return result;
        }

        /// <summary>
        /// Maps any value into [-12 h, +12 h): 86,000,000 ms becomes -400,000 ms.
        /// </summary>
        private static long WrapDay(long value) => ((value % DayMilliseconds) + DayMilliseconds + DayMilliseconds / 2) % DayMilliseconds - DayMilliseconds / 2;
        private static bool TryReadGpsTimeOfDay(string sentence, out long milliseconds) {
            milliseconds = 0;
            if (!ImportHelper.HasValidNmeaChecksum(sentence)) return false;
            string[] fields = sentence.Split(',');
            string time;
            // $PUBX,00 is used only when field 8 is G2, G3, D2 or D3. ZDA sentences must carry a
            // parseable ddMMyyyy date, though only their time field is returned.
            if (fields.Length == 21 && fields[0] == "$PUBX" && fields[1] == "00" && (fields[8] == "G2" || fields[8] == "G3" || fields[8] == "D2" || fields[8] == "D3")) {
                time = fields[2];
            } else if (fields.Length >= 7 && (fields[0] == "$GNZDA" || fields[0] == "$GPZDA")) {
                DateTime d;
                if (!DateTime.TryParseExact(fields[2] + fields[3] + fields[4], "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return false;
                time = fields[1];
            } else return false;
            if (time.Length < 6) return false;
            int hour, minute;
            double second;
            if (!int.TryParse(time.Substring(0, 2), out hour) || !int.TryParse(time.Substring(2, 2), out minute)
                || !double.TryParse(time.Substring(4), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out second)
                || hour > 23 || minute > 59 || second < 0 || second >= 60) return false;
            // Converts hhmmss.ss to milliseconds: 123456.78 gives 45,296,780.
            milliseconds = (long)Math.Round((hour * 3600 + minute * 60 + second) * 1000);
            return true;
        }
    }
}
