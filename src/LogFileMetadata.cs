/*
 * Reads a logger recording in two passes. LogFileTimeContext first scans the whole file to decide
 * how stored timestamps map to UTC. Read then streams the file again, resynchronising on each 0xAA
 * 0x55 pair, sizing records with PayloadLength and sorting decoded settings into the six public
 * string lists. Counters and first/last values gathered in the loop become summary lines only
 * after the file is closed. PayloadLength is shared with the time pass, so both passes agree on
 * record boundaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PelvaNix {
    /// <summary>
    /// Summarizes control records contained in a datalogger file.
    /// Unknown record types are ignored.
    /// </summary>
    public sealed class LogFileMetadata {
        /// <summary>
        /// Each list holds finished "name: value" display lines in insertion order, filled only by
        /// Read and never cleared by this class.
        /// </summary>
        public readonly List<string> Versions = new List<string>();
        public readonly List<string> Imu = new List<string>();
        public readonly List<string> Pt100 = new List<string>();
        public readonly List<string> Analog = new List<string>();
        public readonly List<string> Dwo = new List<string>();
        /// <summary>
        /// One line per $GNTXT sentence, in file order and not deduplicated, each headed by the
        /// record's corrected timestamp.
        /// </summary>
        public readonly List<string> DebugMessages = new List<string>();

        /// <summary>
        /// Keeps only the free text of an NMEA text sentence: everything from the last '*' is cut,
        /// and the body is split into at most five fields, so commas inside the message stay in
        /// fields[4]. "$GNTXT,01,01,02,hello*xx" shows "hello". A failed checksum or fewer than
        /// five fields shows the whole body behind the invalid-record marker instead.
        /// </summary>
        private void AddDebugMessage(ulong timestamp, string sentence) {
            bool checksumValid = ImportHelper.HasValidNmeaChecksum(sentence);
            int len = sentence.LastIndexOf('*');
            string body = len >= 0 ? sentence.Substring(0, len) : sentence;
            string[] fields = body.Split(new[] { ',' }, 5);
            string text = fields.Length == 5 ? fields[4] : body;
            string prefix = checksumValid && fields.Length == 5 ? string.Empty : "[Ungültiger NMEA-Datensatz] ";
            // The timestamp is already UTC-corrected; ToLocalTime uses the computer's time zone,
            // not the logger's.
            DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds((long)timestamp).ToLocalTime();
            DebugMessages.Add(time.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " | " + prefix + text);
        }

        /// <summary>
        /// Duplicates are judged on the whole formatted line, so repeated identical settings
        /// collapse to one line, while the same name with a new value adds a second line.
        /// </summary>
        private void Add(List<string> group, string name, object value) {
            string line = name + ": " + Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!group.Contains(line)) group.Add(line);
        }

        /// <summary>
        /// A fixed-length record cut short by end of file stops the scan with an incomplete-record
        /// line instead of throwing; opening the file can still throw.
        /// </summary>
        public static LogFileMetadata Read(string path) {
            LogFileMetadata result = new LogFileMetadata();
            // The full pre-scan means every timestamp below is corrected with a basis decided from
            // all GPS sentences, not only those before it.
            LogFileTimeContext timeContext = LogFileTimeContext.Read(path);
            result.Add(result.Versions, "Zeitstempelbasis", timeContext.TimestampBasis);
            // Shown with the sign flipped: a correction of +120 minutes, which is subtracted from
            // stored times, displays as -120 min.
            result.Add(result.Versions, "UTC-Korrektur", (-timeContext.CorrectionMinutes).ToString(CultureInfo.InvariantCulture) + " min");
            result.Add(result.Versions, "Anzeigezeitzone", TimeZoneInfo.Local.DisplayName);
            long oldMeasurements = 0, newMeasurements = 0, markers = 0, powerOn = 0, hits = 0, analogIntervalCount = 0, odometerCount = 0;
            ulong firstAnalogTime = 0, previousAnalogTime = 0;
            double analogIntervalTotal = 0;
            long gpsIntervalCount = 0;
            ulong firstGpsTime = 0, previousGpsTime = 0;
            double gpsIntervalTotal = 0;
            uint firstOdometer = 0, lastOdometer = 0, maxOdometer = 0;
            // Null until the first 0x10 record, so earlier records are sized with the default
            // lengths.
            byte? firmwareMajor = null;
            ushort? loggerId = null;
            string loggerIdText = null;
            string driverId = null;
            string testPlan = null;
            string vehicleId = null;
            bool hasFileFormatRecord = false;
            bool hasPt100Id = false;
            bool hasWiperId = false;
            // These start values let Math.Min and Math.Max take the first valid timestamp;
            // lastTimestamp still 0 afterwards means none passed the range check.
            ulong firstTimestamp = ulong.MaxValue, lastTimestamp = 0;

            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream)) {
                // The sync pair plus the type byte need three bytes; a shorter tail is ignored.
                while (stream.Position + 3 <= stream.Length) {
                    long start = stream.Position;
                    // A byte that does not start the 0xAA 0x55 pair is skipped one at a time, so
                    // stray bytes between records only cost a resync.
                    if (reader.ReadByte() != 0xAA || reader.ReadByte() != 0x55) { stream.Position = start + 1; continue; }
                    byte type = reader.ReadByte();
                    int length = PayloadLength(type, firmwareMajor);
                    // An unknown type is treated as a false sync, and scanning resumes one byte
                    // after the pair.
                    if (length == -2) { stream.Position = start + 1; continue; }
                    // Types from 0x42 upward carry 8 bytes before the payload: a 16-bit logger id,
                    // then a 48-bit millisecond count.
                    bool hasTimestamp = type >= 0x42;
                    byte[] rawTimestamp = hasTimestamp ? reader.ReadBytes(8) : new byte[0];
                    if (hasTimestamp && rawTimestamp.Length != 8) break;
                    byte[] data;
                    if (length == -1) {
                        List<byte> text = new List<byte>();
                        // Text has no length field. NUL, CR and LF end it and are consumed, while
                        // 0xAA is pushed back so the next iteration can test it as a sync byte.
                        // The 4096-byte cap bounds a missing terminator.
                        while (stream.Position < stream.Length && text.Count < 4096) {
                            byte value = reader.ReadByte();
                            if (value == 0x00 || value == 0x0D || value == 0x0A) break;
                            if (value == 0xAA) { stream.Position--; break; }
                            text.Add(value);
                        }
                        data = text.ToArray();
                    } else {
                        data = reader.ReadBytes(length);
                        if (data.Length != length) { result.Add(result.Versions, "Unvollständiger Datensatz", "0x" + type.ToString("X2") + " bei Byte " + start.ToString()); break; }
                    }
                    if (hasTimestamp) {
                        ulong timestamp = 0;
                        // Bytes 7 down to 2 are shifted in, so byte 7 is the most significant and
                        // the six bytes form a little-endian value.
                        for (int i = 7; i >= 2; i--) timestamp = (timestamp << 8) | rawTimestamp[i];
                        // An out-of-range timestamp drops the whole record, so the switch below
                        // never sees it.
                        if (timestamp < 946684800000UL || timestamp > 7258118400000UL) continue;
                        timestamp = timeContext.ToUtcTimestamp(timestamp);
                        firstTimestamp = Math.Min(firstTimestamp, timestamp);
                        lastTimestamp = Math.Max(lastTimestamp, timestamp);
                        // Every distinct id gets its own Versions line, but only the first one is
                        // the fallback for the Logger ID header.
                        ushort recordLoggerId = BitConverter.ToUInt16(rawTimestamp, 0);
                        if (!loggerId.HasValue) loggerId = recordLoggerId;
                        result.Add(result.Versions, "Logger-ID", recordLoggerId);
                        if (type == 0x4F) {
                            // The rate is later 1000 × count / total ms: 0x4F records 10 ms apart
                            // give 100.00 Hz. A non-increasing step is not counted but still
                            // becomes the new reference.
                            if (previousAnalogTime > 0 && timestamp > previousAnalogTime) { analogIntervalTotal += timestamp - previousAnalogTime; analogIntervalCount++; }
                            previousAnalogTime = timestamp;
                        }
                        if (type == 0x44) {
                            string line = Encoding.ASCII.GetString(data);
                            if (line.StartsWith("$GNTXT,", StringComparison.Ordinal)) result.AddDebugMessage(timestamp, line);
                            // Only complete $PUBX,00 sentences with 21 fields and a valid checksum
                            // time the GPS rate, so other sentences in 0x44 records don't shorten
                            // the intervals.
                            if (line.StartsWith("$PUBX,00,", StringComparison.Ordinal) && line.Split(',').Length == 21 && ImportHelper.HasValidNmeaChecksum(line)) {
                                if (previousGpsTime > 0 && timestamp > previousGpsTime) { gpsIntervalTotal += timestamp - previousGpsTime; gpsIntervalCount++; }
                                previousGpsTime = timestamp;
                            }
                        }
                    }
                    // 0x03 has 6 payload bytes against 4 for 0x43, so its settings start at offset
                    // 2.
                    int info = type == 0x03 ? 2 : 0;
                    switch (type) {
                        case 0x0A:
                            result.Add(result.Versions, "Dateiformat", "0x" + data[0].ToString("X2") + data[1].ToString("X2"));
                            hasFileFormatRecord = data[0] == 0x44;
                            break;
                        case 0x10: firmwareMajor = data[0]; result.Add(result.Versions, "Firmware", data[0].ToString() + "." + data[1].ToString("D2"));
                            break;
                        case 0x03: case 0x43:
                            // Codes 0xCD and 0xD2 give 500 and 1000 Hz; any other code is the rate
                            // plus one, so 101 reads as 100 Hz.
                            int reportedRate = data[info] == 0xCD ? 500 : data[info] == 0xD2 ? 1000 : data[info] - 1;
                            result.Add(result.Imu, "Abtastrate", reportedRate.ToString() + " Hz");
                            // Range accepts codes 0, 8, 16 and 24, doubling the basis per step of
                            // 8: gyro code 16 gives ±1000 °/s, and accelerometer code 24 gives ±16
                            // g.
                            result.Add(result.Imu, "Gyrobereich", Range(data[info + 1], 250, "°/s"));
                            result.Add(result.Imu, "Beschleunigungsbereich", Range(data[info + 2], 2, "g"));
                            result.Add(result.Imu, "Tiefpass", (data[info + 3] - 1).ToString() + " Hz (Code 0x" + data[info + 3].ToString("X2") + ")");
                            break;
                        case 0x0D: case 0x4D:
                            for (int i = 0; i < 3; i++) result.Add(result.Dwo, "Montagewinkel " + "XYZ"[i], Float(data, i * 4) + " °");
                            break;
                        case 0x12: case 0x52:
                            // 0x12 stores its six 16-bit values big-endian, and 0x52 uses
                            // BitConverter order. Gains are divided by 10000, so raw 10000 reads
                            // as 1.
                            for (int i = 0; i < 3; i++) { result.Add(result.Imu, "Offset " + "XYZ"[i], Signed16(data, i * 2, type == 0x12).ToString() + " digits"); result.Add(result.Imu, "Gain " + "XYZ"[i], (Signed16(data, 6 + i * 2, type == 0x12) / 10000.0).ToString("G9", CultureInfo.InvariantCulture)); }
                            break;
                        case 0x0E: case 0x4E:
                            // In 0x0E a leading mode byte shifts the big-endian rate and the four
                            // gain codes by one. Gain code n means a factor of 2^n (code 3 gives
                            // 8), and codes above 6 show as unknown.
                            bool oldAnalogConfiguration = type == 0x0E;
                            int analogBase = oldAnalogConfiguration ? 1 : 0;
                            int analogRate = data[analogBase] * 256 + data[analogBase + 1];
                            result.Add(result.Analog, "Konfigurationsformat", oldAnalogConfiguration ? "alt (0x0E)" : "erweitert (0x4E)");
                            result.Add(result.Analog, "Abtastrate (konfiguriert)", analogRate.ToString() + " Hz");
                            if (oldAnalogConfiguration) result.Add(result.Analog, "Differenzmodus (Code)", data[0]);
                            for (int i = 0; i < 4; i++) { byte gainCode = data[analogBase + 2 + i]; result.Add(result.Analog, "Gain Port " + (i + 1).ToString(), gainCode <= 6 ? (1 << gainCode).ToString() : "unbekannt (0x" + gainCode.ToString("X2") + ")"); }
                            break;
                        case 0x54:
                            // The 4-byte layout only arises from the firmware-3 size in
                            // PayloadLength; otherwise there are 20 bytes holding three floats and
                            // two int32 fields.
                            if (data.Length == 4) {
                                result.Add(result.Pt100, "Konfigurationsformat", "Legacy (0x54, 4 Byte)");
                                result.Add(result.Pt100, "Kalibrierwert (Legacy)", Float(data, 0));
                            } else {
                                result.Add(result.Pt100, "Konfigurationsformat", "0x54 (PT100 / PT1000)");
                                result.Add(result.Pt100, "Offset", Float(data, 0) + " Ω");
                                result.Add(result.Pt100, "Slope", Float(data, 4));
                                result.Add(result.Pt100, "Referenzwiderstand", Float(data, 8) + " Ω (0 = in älteren Headern reserviert)");
                                result.Add(result.Pt100, "Reserve 1", BitConverter.ToInt32(data, 12));
                                result.Add(result.Pt100, "Reserve 2", BitConverter.ToInt32(data, 16));
                            }
                            break;
                        case 0x09: case 0x0B: case 0x0C: case 0x49: case 0x4B: case 0x4C: case 0x59:
                            // Non-printable text is discarded, while empty text is kept as a
                            // placeholder. A later record of the same kind overwrites the earlier
                            // value.
                            string text = Encoding.UTF8.GetString(data);
                            if (text.Length != 0 && !ImportHelper.IsPrintableMetadataText(text)) break;
                            text = text.Length == 0 ? "(leer)" : text;
                            // 0x0C always sets the driver. 0x4C counts only after a file-format
                            // record starting with 0x44 or a non-blank logger id text has been
                            // seen; otherwise it is ignored.
                            if (type == 0x09 || type == 0x49) loggerIdText = text;
                            else if (type == 0x0B || type == 0x4B) testPlan = text;
                            else if (type == 0x59) vehicleId = text;
                            else if (type == 0x0C || hasFileFormatRecord || !string.IsNullOrWhiteSpace(loggerIdText)) driverId = text;
                            break;
                        case 0x5B: case 0x5C:
                            string identifier = Encoding.UTF8.GetString(data);
                            if (identifier.Length != 0 && !ImportHelper.IsPrintableMetadataText(identifier)) break;
                            result.Add(result.Dwo, type == 0x5B ? "PT100 ID" : "Wischer ID", identifier.Length == 0 ? "(leer)" : identifier);
                            if (type == 0x5B) hasPt100Id = true; else hasWiperId = true;
                            break;
                        case 0x51:
                            // The first byte is signed hours and the second is minutes: 0xFE with
                            // 30 shows UTC-02:30. A zero hour byte always shows a plus sign.
                            int sign = unchecked((sbyte)data[0]);
                            result.Add(result.Versions, "Zeitzone", "UTC" + (sign < 0 ? "-" : "+") + Math.Abs(sign).ToString("D2") + ":" + data[1].ToString("D2"));
                            break;
                        case 0x57:
                            // Byte 6 is shown as the version and bytes 7–14 as a dash-separated
                            // hex id. The serial reuses bytes 10–14 without dashes.
                            result.Add(result.Versions, "GNSS-Nachrichtenversion", data[6]);
                            result.Add(result.Versions, "GNSS Unique ID", BitConverter.ToString(data, 7, 8));
                            result.Add(result.Dwo, "GPS-Seriennummer", "B-" + BitConverter.ToString(data, 10, 5).Replace("-", ""));
                            break;
                        case 0x4F: oldMeasurements++; break;
                        case 0x56: newMeasurements++; break;
                        case 0x47: markers++; break;
                        case 0x48: powerOn++; break;
                        case 0x53: hits++; break;
                        case 0x58:
                            // Odometer readings are tracked as first, last and maximum metres
                            // rather than summed, so a reading lower than an earlier one leaves
                            // the maximum above the last value.
                            uint meters = BitConverter.ToUInt32(data, 0);
                            if (odometerCount == 0) firstOdometer = meters;
                            odometerCount++; lastOdometer = meters; maxOdometer = Math.Max(maxOdometer, meters);
                            break;
                        case 0x5A:
                            result.Add(result.Dwo, "Wischerstatus", data[0] == 1 ? "Sensor erkannt, inaktiv (1)" : data[0] == 2 ? "aktiv (2)" : "undefiniert / Fehler (" + data[0].ToString() + ")");
                            break;
                    }
                }
            }
            // Same averaging as the analog rate: 20 intervals over 4000 ms give 5.00 Hz. Fewer
            // than two qualifying sentences leave the count at 0 and the rate undetermined.
            result.Add(result.Versions, "GPS Sampling Rate (ermittelt)", gpsIntervalCount > 0 ? (1000.0 * gpsIntervalCount / gpsIntervalTotal).ToString("F2", CultureInfo.InvariantCulture) + " Hz" : "Nicht ermittelbar (zu wenige GPS-Zeitstempel).");
            if (oldMeasurements > 0) { result.Add(result.Analog, "Messformat", "alt, 4 × int32 (0x4F)"); result.Add(result.Analog, "Datensätze", oldMeasurements); }
            result.Add(result.Analog, "Abtastrate (tatsächlich, Durchschnitt)", analogIntervalCount > 0 ? (1000.0 * analogIntervalCount / analogIntervalTotal).ToString("F2", CultureInfo.InvariantCulture) + " Hz" : "Nicht ermittelbar (zu wenige Analog-Zeitstempel).");
            if (newMeasurements > 0) { result.Add(result.Pt100, "Messformat", "neu, MAX31865 (0x56)"); result.Add(result.Pt100, "Datensätze", newMeasurements); }
            // Keep header identification first and independent of whether a driver or testplan entry exists.
            result.Dwo.InsertRange(0, new[] { "Logger ID: " + MetadataValueOrMissing(loggerIdText ?? (loggerId.HasValue ? loggerId.Value.ToString(CultureInfo.InvariantCulture) : null)), "Driver's ID: " + MetadataValueOrMissing(driverId), "Testplan: " + MetadataValueOrMissing(testPlan), "Vehicle ID: " + MetadataValueOrMissing(vehicleId) });
            if (odometerCount > 0) { result.Add(result.Dwo, "Odometer", lastOdometer.ToString() + " m"); result.Add(result.Dwo, "Odometer (Start)", firstOdometer.ToString() + " m"); result.Add(result.Dwo, "Odometer (Maximum)", maxOdometer.ToString() + " m"); result.Add(result.Dwo, "Odometer (Einträge)", odometerCount); }
            else result.Add(result.Dwo, "Odometer", "Nicht in der Datei vorhanden.");
            result.Add(result.Dwo, "Marker", markers);
            if (!hasPt100Id) result.Add(result.Dwo, "PT100 ID", "Nicht in der Datei vorhanden.");
            if (!hasWiperId) result.Add(result.Dwo, "Wischer ID", "Nicht in der Datei vorhanden.");
            if (powerOn > 0) result.Add(result.Dwo, "Power-on-Marker", powerOn);
            if (hits > 0) result.Add(result.Dwo, "Photosensor-Hit-Marker", hits);
            // lastTimestamp > 0 proves that at least one timestamp passed, so firstTimestamp no
            // longer holds its MaxValue start.
            if (lastTimestamp > 0) { result.Add(result.Versions, "Erster Zeitstempel (UTC)", DateTimeOffset.FromUnixTimeMilliseconds((long)firstTimestamp).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); result.Add(result.Versions, "Letzter Zeitstempel (UTC)", DateTimeOffset.FromUnixTimeMilliseconds((long)lastTimestamp).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); }
            return result;
        }

        private static string Float(byte[] data, int offset) => BitConverter.ToSingle(data, offset).ToString("G9", CultureInfo.InvariantCulture);
        private static string MetadataValueOrMissing(string value) => string.IsNullOrWhiteSpace(value) ? "Nicht in der Datei vorhanden." : value;
        /// <summary>
        /// The big-endian path assembles the value by hand, and the unchecked cast turns 0xFFFF
        /// into -1.
        /// </summary>
        private static short Signed16(byte[] data, int offset, bool bigEndian) => bigEndian ? unchecked((short)(data[offset] * 256 + data[offset + 1])) : BitConverter.ToInt16(data, offset);
        /// <summary>
        /// Codes that are not multiples of 8, or are above 24, are reported as unknown rather than
        /// shifted.
        /// </summary>
        private static string Range(byte code, int basis, string unit) => code % 8 != 0 || code > 24 ? "unbekannt (0x" + code.ToString("X2") + ")" : "±" + (basis << (code / 8)).ToString() + " " + unit;
        /// <summary>
        /// Returns the payload size after the header and any timestamp: 0 or more for fixed
        /// layouts, -1 for terminated text, and -2 for unknown types, which both callers treat as a
        /// false sync. Firmware major 3 overrides 0x54 to 4 bytes and 0x56 to 20 bytes.
        /// </summary>
        internal static int PayloadLength(byte type, int? firmwareMajor = null) {
            if (firmwareMajor == 3) {
                if (type == 0x54) return 4;
                if (type == 0x56) return 20;
            }
            switch (type) {
                case 0x0A: case 0x10: case 0x51: return 2;
                case 0x03: return 6;
                case 0x43: case 0x56: case 0x58: return 4;
                case 0x0D: case 0x12: case 0x4D: case 0x52: return 12;
                case 0x0E: return 7;
                case 0x4E: return 6;
                case 0x4F: case 0x54: return 20;
                case 0x42: case 0x53: return 14;
                case 0x45: case 0x46: case 0x57: return 17;
                case 0x47: case 0x48: return 0;
                case 0x5A: return 1;
                case 0x09: case 0x0B: case 0x0C: case 0x44: case 0x49: case 0x4B: case 0x4C: case 0x59: case 0x5B: case 0x5C: return -1;
                default: return -2;
            }
        }
    }
}
