/*
 * Pins down import, validation, time, axis, acceleration, evaluation and stored-file rules, either
 * by calling the helpers directly with hand-built input or by opening the form on a temporary
 * folder and scanning it. Raw logger files are assembled byte by byte: a file-format record, then
 * a firmware record carrying the major version, then timestamped records built by Record, whose
 * six-byte time field comes from Ms. Write joins these parts into a fresh .hex file. The byte
 * offsets in the expected validation messages follow from these fixed lengths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PelvaNix.Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on (import gates, HEX validation, time basis,
    /// axis mapping, GNSS acceleration, pass limits, stored-file versions and overrides), each where a
    /// slip would give a job a wrong result that the job tests don't pin down.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Five bytes long, so the firmware record after it starts at byte 5 and the first
        /// timestamped record at byte 10, the offset seen in the validation messages.
        /// </summary>
        private static readonly byte[] FileStart = { 0xAA, 0x55, 0x0A, 0x44, 0x04 };   // file format record

        /// <summary>
        /// Also five bytes; major is the only byte that varies.
        /// </summary>
        private static byte[] Firmware(byte major) => new byte[] { 0xAA, 0x55, 0x10, major, 0 };

        /// <summary>A timestamped record: AA 55 type, logger number, 6-byte little-endian ms, payload.</summary>
        private static byte[] Record(byte type, params byte[] payload) =>
            new byte[] { 0xAA, 0x55, type, 0x07, 0x2A }.Concat(Ms(1750140707000)).Concat(payload).ToArray();

        /// <summary>
        /// Lowest byte first: j = 0 takes ms &amp; 0xFF and j = 5 takes bits 40 to 47, so only
        /// values below 2^48 fit.
        /// </summary>
        private static byte[] Ms(long ms) => Enumerable.Range(0, 6).Select(j => (byte)(ms >> (8 * j))).ToArray();

        /// <summary>
        /// Each call writes into its own new folder, so the fixed name t.hex never collides between
        /// calls.
        /// </summary>
        private static string Write(params byte[][] parts)
        {
            string path = Path.Combine(Ui.NewFolder(), "t.hex");
            File.WriteAllBytes(path, parts.SelectMany(p => p).ToArray());
            return path;
        }

        [Fact]
        public void NmeaChecksumMustMatchTheTwoHexDigitsAfterTheStarWithOnlyWhitespaceBehind()
        {
            // The checksum is the XOR of the characters between '$' and '*': "A" gives 0x41 and
            // "J" gives 0x4A, matched in either case. Trailing CR LF or spaces and a leading NUL
            // are accepted.
            foreach (string good in new[] { "$A*41", "$A*41\r\n", "$A*41  ", "$J*4a", "\0$GNTXT,01,01,02,ANTSTATUS=OK*25" })
            {
                Assert.True(ImportHelper.HasValidNmeaChecksum(good), good);
            }
            // Rejected in turn: a wrong value, a single digit, a trailing non-space character, a
            // non-hex digit, an empty body, a missing '$', a missing '*', an empty string and
            // null.
            foreach (string bad in new[] { "$A*42", "$A*4", "$A*41x", "$A*G1", "$*00", "A*41", "$A41", "", null })
            {
                Assert.False(ImportHelper.HasValidNmeaChecksum(bad), bad);
            }
        }

        [Fact]
        public void PubxPositionTakesTwoAndThreeDegreeDigitsMinutesBelow60AndSignFromSOrW()
        {
            // Builds a PUBX,00 sentence of 21 comma-separated fields in which only the four
            // position fields vary.
            string[] Pubx(string lat, string ns, string lon, string ew) =>
                ("$PUBX,00,061153.00," + lat + "," + ns + "," + lon + "," + ew + ",96.0,G3,1.0,1.6,45.123,70.00,0.000,,0.80,1.04,0.72,12,0,0").Split(',');

            // Worked value: latitude 5223.52597 is 52 degrees plus 23.52597 / 60, which is
            // 52.3920995. Longitude 00942.63000 takes three degree digits, giving 9 + 42.63 / 60 =
            // 9.7105. The speed of 45.123 is read unchanged.
            var fix = ImportHelper.ParsePubxNavigation(Pubx("5223.52597", "N", "00942.63000", "E"));
            Assert.Equal(45.123, fix.speed);
            Assert.Equal(52 + 23.52597 / 60, fix.latitude, 9);
            Assert.Equal(9 + 42.63 / 60, fix.longitude, 9);
            // S and W make latitude and longitude negative.
            fix = ImportHelper.ParsePubxNavigation(Pubx("5223.52597", "S", "00942.63000", "W"));
            Assert.True(fix.latitude < -52 && fix.longitude < -9);

            // Each case throws FormatException: 60 minutes in the latitude, 60 minutes in the
            // longitude, a negative degree field, a truncated longitude, a non-numeric latitude,
            // and a sentence cut to 20 of its 21 fields.
            foreach (string[] bad in new[]
            {
                Pubx("5260.00000", "N", "00942.63000", "E"), Pubx("5223.52597", "N", "00960.00000", "E"),
                Pubx("-523.52597", "N", "00942.63000", "E"), Pubx("5223.52597", "N", "0094", "E"),
                Pubx("52NaN", "N", "00942.63000", "E"), Pubx("5223.52597", "N", "00942.63000", "E").Take(20).ToArray()
            })
            {
                Assert.Throws<FormatException>(() => ImportHelper.ParsePubxNavigation(bad));
            }
        }

        [Fact]
        public void LogFilesMustExceed100000BytesAndRecordTimesLieBetween2000AndOneYearAhead()
        {
            string dir = Ui.NewFolder(), exact = Path.Combine(dir, "exact.hex"), larger = Path.Combine(dir, "larger.hex");
            // The size rule is strictly greater than: exactly 100000 bytes fails and 100001
            // passes. A missing file and a blank path return false instead of throwing.
            File.WriteAllBytes(exact, new byte[100000]);
            File.WriteAllBytes(larger, new byte[100001]);
            Assert.False(ImportHelper.IsLargeEnoughLogFile(exact));
            Assert.True(ImportHelper.IsLargeEnoughLogFile(larger));
            Assert.False(ImportHelper.IsLargeEnoughLogFile(Path.Combine(dir, "missing.hex")));
            Assert.False(ImportHelper.IsLargeEnoughLogFile(" "));

            // The lower bound is inclusive. The upper bound moves with the clock, so the checks
            // keep a minute of margin on either side of it.
            long earliest = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
            long nextYear = DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeMilliseconds();
            // The buffer is two filler bytes plus six timestamp bytes, 8 bytes in all, read from
            // offset 2 unless another offset is given.
            bool Plausible(long ms, int offset = 2) =>
                ImportHelper.TryReadPlausibleDataTimestamp(new byte[] { 9, 9 }.Concat(Ms(ms)).ToArray(), offset, out _);
            Assert.True(Plausible(earliest));
            Assert.False(Plausible(earliest - 1));
            Assert.True(Plausible(nextYear - 60000));
            Assert.False(Plausible(nextYear + 60000));
            Assert.False(Plausible(earliest + 1000, 3));   // six bytes from the offset must lie inside
            // A negative offset is refused.
            Assert.False(Plausible(earliest + 1000, -1));
            Assert.True(ImportHelper.TryReadPlausibleDataTimestamp(new byte[] { 9, 9 }.Concat(Ms(1750140707123)).ToArray(), 2, out ulong read));
            Assert.Equal(1750140707123UL, read);   // little-endian
        }

        [Fact]
        public void HexValidationRejectsUnknownTruncatedUnterminatedAndMeasurementlessFilesAndSizesByFirmware()
        {
            // Returns null when the file validates and the exception message otherwise, so the
            // assertions can compare the exact texts.
            string Validate(string path)
            {
                try { AutomaticExportQueue.ValidateHexFile(path); return null; }
                catch (InvalidDataException e) { return e.Message; }
            }

            // A generated 20-second recording is the valid baseline.
            Assert.Null(Validate(TestData.WriteLoggerHex(Path.Combine(Ui.NewFolder(), "a.hex"), seconds: 20)));
            byte[] temperature = Record(0x56, 1, 2, 3, 4);
            // A zero byte followed by CR LF after the last record still validates.
            Assert.Null(Validate(Write(FileStart, Firmware(5), temperature, new byte[] { 0, 0x0D, 0x0A })));
            // Offsets: FileStart takes bytes 0 to 4 and the firmware record bytes 5 to 9. The
            // temperature record (an 11-byte header plus 4 payload bytes) takes bytes 10 to 24, so
            // the unknown type 0x99 sits at byte 25.
            Assert.Equal("Unsupported HEX packet 0x99 at byte 25.", Validate(Write(FileStart, Firmware(5), temperature, new byte[] { 0xAA, 0x55, 0x99 })));
            // Cutting the record to 13 bytes leaves its 11 header bytes and 2 of its 4 payload
            // bytes.
            Assert.StartsWith("Incomplete HEX packet 0x56 at byte 10: expected 4 payload bytes, found 2.", Validate(Write(FileStart, Firmware(5), temperature.Take(13).ToArray())));
            // Cutting it to 8 bytes leaves, after AA 55 and the type, only 5 of the 8
            // logger-number and time bytes.
            Assert.StartsWith("Incomplete HEX packet header for type 0x56 at byte 10: expected 8 bytes, found 5.", Validate(Write(FileStart, Firmware(5), temperature.Take(8).ToArray())));
            // The text record at byte 10 holds only "$GN", an unfinished sentence.
            Assert.Equal("Incomplete text packet at byte 10.", Validate(Write(FileStart, Firmware(5), Record(0x44, (byte)'$', (byte)'G', (byte)'N'))));
            // The structure is valid, but the only timestamped record is of type 0x49, which
            // counts as no measurement.
            Assert.Equal("No supported measurements in HEX file.", Validate(Write(FileStart, Firmware(5), Record(0x49, (byte)'L', 0))));

            // Firmware 3 logs 0x56 with 20 payload bytes; later firmware with 4.
            byte[] longTemperature = Record(0x56, Enumerable.Repeat((byte)1, 20).ToArray());
            // The payload length of 0x56 depends on the firmware major version read earlier in the
            // same file.
            Assert.Null(Validate(Write(FileStart, Firmware(3), longTemperature)));
            // Under firmware 5 rules only 4 of the 20 payload bytes are taken, so byte 25 holds
            // 0x01 where the next header should start.
            Assert.StartsWith("HEX validation failed at byte 25: expected packet header AA 55, found 0x01.", Validate(Write(FileStart, Firmware(5), longTemperature)));
        }

        [Fact]
        public void AxisTextTakesSignAndLetterInEitherOrderElseTheDefaultMinusXAndMinusY()
        {
            // The numbers 1, 2 and 3 are the X, Y and Z readings; the axis text picks one of them
            // and its sign.
            double Lateral(string axis) => DeviceOrientationAxisTransform.GetLateralValue(new DeviceOrientationRow { Lateral = axis }, 1, 2, 3);
            // A null row falls back to -X for the longitudinal value (-1) and to -Y for the
            // lateral value (-2).
            Assert.Equal(-1, DeviceOrientationAxisTransform.GetLongitudinalValue(null, 1, 2, 3));
            Assert.Equal(-2, DeviceOrientationAxisTransform.GetLateralValue(null, 1, 2, 3));
            // The sign may come before or after the letter, case and surrounding spaces are
            // ignored, and a missing sign means positive.
            Assert.Equal(new double[] { -3, 2, 2, 1, -1 }, new[] { "z -", "+y", "Y+", " x ", "-X" }.Select(Lateral));
            // Two letters, a doubled sign, a sign with two letters, empty text and signs without a
            // letter all fall back to -Y.
            Assert.Equal(new double[] { -2, -2, -2, -2, -2 }, new[] { "XY", "--X", "-XY", "", "+-" }.Select(Lateral));
            // An unknown letter falls back to the longitudinal default of -X.
            Assert.Equal(-1, DeviceOrientationAxisTransform.GetLongitudinalValue(new DeviceOrientationRow { Longitudinal = "w" }, 1, 2, 3));
        }

        [Fact]
        public void LoggerLocalTimesAreCorrectedByTheOffsetOnlyWhenGpsConfirmsIt()
        {
            string dir = Ui.NewFolder();
            byte[] utc = File.ReadAllBytes(TestData.WriteLoggerHex(Path.Combine(dir, "utc.hex"), seconds: 30));
            // The same recording stored in logger time (+02:00): every record time 2 h later.
            byte[] local = (byte[])utc.Clone();
            // The bound i + 11 <= length keeps the full 11-byte header (AA 55, the type, two
            // logger-number bytes and six time bytes) inside the buffer.
            for (int i = 0; i + 11 <= utc.Length; i++)
            {
                // Only record types from 0x42 upward are shifted, which leaves record types 0x0A
                // and 0x10 unchanged.
                if (utc[i] == 0xAA && utc[i + 1] == 0x55 && utc[i + 2] >= 0x42)
                {
                    // Reads the six little-endian time bytes at i + 5 and adds 7 200 000 ms, which
                    // is 2 hours.
                    long ms = Enumerable.Range(0, 6).Sum(j => (long)utc[i + 5 + j] << (8 * j)) + 7200000;
                    Ms(ms).CopyTo(local, i + 5);
                }
            }
            File.WriteAllBytes(Path.Combine(dir, "local.hex"), local);

            LogFileMetadata asUtc = LogFileMetadata.Read(Path.Combine(dir, "utc.hex")), asLocal = LogFileMetadata.Read(Path.Combine(dir, "local.hex"));
            // The version list states the detected time basis and the correction: 0 min for the
            // UTC file and -120 min for the shifted copy, once GPS agrees with that offset.
            Assert.Contains("Zeitstempelbasis: UTC (durch GPS-Abgleich bestätigt)", asUtc.Versions);
            Assert.Contains("UTC-Korrektur: 0 min", asUtc.Versions);
            Assert.Contains("Zeitstempelbasis: Loggerlokal; GPS-Abgleich bestätigt eingerechneten Offset", asLocal.Versions);
            Assert.Contains("UTC-Korrektur: -120 min", asLocal.Versions);
            // Both files give the same single debug message, so the shift adds no message of its
            // own.
            Assert.Single(asUtc.DebugMessages);
            Assert.Equal(asUtc.DebugMessages, asLocal.DebugMessages);

            // Firmware below 5 is taken as logger-local only without GPS evidence against it.
            utc[8] = 4;
            // Byte 8 is the major-version byte when a file opens with FileStart and a Firmware
            // record. Setting it to 4 on the GPS-matched UTC file still gives a correction of 0.
            Assert.Equal(0, LogFileTimeContext.FromBytes(utc).CorrectionMinutes);
            // A 0x51 record with payload 2, 0 and no GPS data: firmware 4 applies it as a
            // 120-minute offset, while firmware 5 gives a correction of 0.
            byte[] zone = Record(0x51, 2, 0);
            LogFileTimeContext old = LogFileTimeContext.FromBytes(FileStart.Concat(Firmware(4)).Concat(zone).ToArray());
            Assert.Equal(120, old.CorrectionMinutes);
            // ToUtcTimestamp subtracts the 120 minutes, 7 200 000 ms, from the logger time.
            Assert.Equal(1750140707000UL - 7200000, old.ToUtcTimestamp(1750140707000));
            Assert.Equal(0, LogFileTimeContext.FromBytes(FileStart.Concat(Firmware(5)).Concat(zone).ToArray()).CorrectionMinutes);
        }

        [Fact]
        public void GnssAccelerationNeedsMoreThan2HzRestartsAfterAGapAndDropsSlowDriving()
        {
            // Builds 60 fixes at 12 satellites and course 70, stepMs apart, with the speed
            // starting at kmh and rising by kmhPerSecond per elapsed second.
            List<GnssAccelerationEntry> Run(double kmh, int stepMs, int gapMs = 0, CalculationVersion version = CalculationVersion.GarleraOctober2026, double kmhPerSecond = 0)
            {
                var fixes = new List<GPSpos>();
                ulong t = 1750140707000;
                // The step runs after i++, so a set gapMs falls between fix 29 and fix 30; at a
                // 100 ms step, a 200 ms gap is one missing fix and a 300 ms gap is two.
                for (int i = 0; i < 60; i++, t += (ulong)(i == 30 && gapMs > 0 ? gapMs : stepMs))
                {
                    fixes.Add(new GPSpos { timestamp = t, numSats = 12, ReferenceSpeedKilometersPerHour = kmh + kmhPerSecond * (t - 1750140707000) / 1000, ReferenceCourseDegrees = 70 });
                }
                return GnssAccelerationCalculator.Calculate(fixes, out _, CancellationToken.None, null, version);
            }

            // A 500 ms spacing is exactly 2 Hz, which both versions reject.
            Assert.Empty(Run(50, 500));
            Assert.Empty(Run(50, 500, version: CalculationVersion.EceNovember2026));
            // 60 fixes minus 20 to fill the windows, plus one, gives 41 entries.
            Assert.Equal(41, Run(50, 100).Count);           // windows of 1 s and 2 s fill after 20 fixes
            Assert.Equal(41, Run(50, 100, 200).Count);      // one missing fix keeps the chain
            // The span is 29 × 100 + 300 + 29 × 100 = 6100 ms over 59 intervals. Each 30-fix half
            // then gives 30 - 19 + 1 = 12 entries.
            Assert.Equal(2 * 12, Run(50, 100, 300).Count);  // two missing fixes restart both halves (9.7 Hz: 19-fix windows)
            // Under the default version, 6 km/h yields nothing while 8 km/h yields the full 41
            // entries.
            Assert.Empty(Run(6, 100));
            Assert.Equal(41, Run(8, 100).Count);
            // The other version also drops 6 km/h, but at 8 km/h it returns one entry for each of
            // the 60 fixes.
            Assert.Empty(Run(6, 100, version: CalculationVersion.EceNovember2026));
            Assert.Equal(60, Run(8, 100, version: CalculationVersion.EceNovember2026).Count);

            // Speed rising by 1 m/s each second: a step across one missing fix gives the same 1 m/s² as the regular steps.
            foreach (CalculationVersion version in new[] { CalculationVersion.GarleraOctober2026, CalculationVersion.EceNovember2026 })
            {
                // A rise of 3.6 km/h per second is 1 m/s per second. After the first 15 entries,
                // every entry, including those across the gap, must read 1 m/s² to two decimals.
                Assert.All(Run(50, 100, 200, version, 3.6).Skip(15), entry => Assert.Equal(1, entry.LongitudinalMetersPerSecondSquared, 2));
            }
        }

        [Fact]
        public void EvaluationRowsPassWithinTenPercentOrStrictlyOrInclusivelyPastTheirLimits()
        {
            // Each value lies just inside its row's limit, and the regional share is zero.
            var passing = new EvaluationMetrics
            {
                LongitudinalStandardDeviation = 0.48, LateralStandardDeviation = 0.84, LongitudinalOver5SharePercent = 0.019,
                LateralOver5SharePercent = 0.099, UrbanSharePercent = 25.1, HighwaySharePercent = 35.1, RegionalSharePercent = 0,
                SpeedOver140SharePercent = 0.499, Below60SharePercent = 10, From60ToBelow90SharePercent = 25, AtLeast90SharePercent = 35
            };
            // All compliance flags are true, and the first two display strings are the signed
            // percentages 6.7 % and -9.7 %.
            EvaluationFileResult result = EvaluationCalculator.ToTableResult(passing);
            Assert.All(result.Compliance, status => Assert.True(status));
            Assert.Equal(new[] { "6.7 %", "-9.7 %" }, result.Percentages.Take(2));

            // Each value sits on, or just past, the edge next to its passing counterpart, and the
            // regional share is null; all 11 rows must fail.
            var failing = new EvaluationMetrics
            {
                LongitudinalStandardDeviation = 0.50, LateralStandardDeviation = 0.83, LongitudinalOver5SharePercent = 0.02,
                LateralOver5SharePercent = 0.1, UrbanSharePercent = 25, HighwaySharePercent = 35, RegionalSharePercent = null,
                SpeedOver140SharePercent = 0.5, Below60SharePercent = 9.99, From60ToBelow90SharePercent = 24.99, AtLeast90SharePercent = 34.99
            };
            result = EvaluationCalculator.ToTableResult(failing);
            Assert.Equal(11, result.Compliance.Count);
            Assert.All(result.Compliance, status => Assert.False(status));
        }

        [Fact]
        public void OutdatedOverviewOrInfoFileIsReadAgainOnScanKeepingItsNotes()
        {
            // The recording sits in a subfolder. The hand-written overview is marked version 2.5
            // and carries a wrong VMax, a job and a note.
            string dir = Ui.NewFolder(), hex = TestData.WriteLoggerHex(Path.Combine(dir, "trip", "run1.hex"), seconds: 60);
            string overview = Path.Combine(dir, "dataoverview.xml"), info = Path.Combine(dir, "trip", "run1-info.xml");
            File.WriteAllText(overview, "<DataOverviewFile Version=\"2.5\"><DataOverview><Version>2.5</Version><Job>TP-1</Job><VMax>99.9</VMax>" +
                "<Dateipfad>" + hex + "</Dateipfad><Notes>wet</Notes></DataOverview></DataOverviewFile>");
            // Runs on the UI thread and finds the single overview row for the recording by its
            // path.
            DataOverview Row(Form1 f) => Ui.Run(() => Ui.Field<System.ComponentModel.BindingList<DataOverview>>(f, "dataoverviewlist").Single(d => d.Dateipfad == hex));

            Form1 form = Ui.Open(dir);
            // Opening the form reports the outdated overview exactly once.
            Assert.StartsWith("The file 'dataoverview.xml' was created with an outdated data version.", Assert.Single(Ui.Messages));
            Ui.Click(form, "scanAllDataSetButton");
            // The rescan replaces VMax and the job with values taken from the recording but keeps
            // the hand-written note.
            Assert.Equal(new[] { "81.2", "TP-2025-041", "wet" }, new[] { Row(form).VMax, Row(form).Job, Row(form).Notes });
            // The overview is saved again under version 2.6.
            Assert.Matches("<DataOverviewFile [^>]*Version=\"2.6\"", File.ReadAllText(overview));
            Ui.Close(form);

            // An info file of an older version is not reused either; its notes are.
            File.WriteAllText(info, File.ReadAllText(info).Replace("<Version>2.6</Version>", "<Version>2.5</Version>")
                .Replace("<VMax>81.2</VMax>", "<VMax>99.9</VMax>").Replace("<Notes>wet</Notes>", "<Notes>dry</Notes>"));
            // With the overview deleted, the scan can only find the info file, now marked 2.5 with
            // a wrong VMax and the note "dry".
            File.Delete(overview);
            form = Ui.Open(dir);
            Ui.Click(form, "scanAllDataSetButton");
            // VMax is recomputed, and the info file's note survives.
            Assert.Equal(new[] { "81.2", "dry" }, new[] { Row(form).VMax, Row(form).Notes });
            Ui.Close(form);
        }

        [Fact]
        public void FixesWithMoreThan24SatellitesStillGiveSpeedsOnScan()
        {
            string dir = Ui.NewFolder();
            // Both a logger recording and a GPS text recording report 30 satellites, more than 24.
            TestData.WriteLoggerHex(Path.Combine(dir, "trip", "run1.hex"), satellites: 30);
            TestData.WriteGpsTxt(Path.Combine(dir, "gps", "rec1.txt"), satellites: 30);
            Form1 form = Ui.Open(dir);
            Ui.Click(form, "scanAllDataSetButton");
            // Rows are limited to this test's folder and sorted by path so their order is fixed;
            // both must show 81.2.
            Assert.Equal(new[] { "81.2", "81.2" }, Ui.Run(() => Ui.Field<System.ComponentModel.BindingList<DataOverview>>(form, "dataoverviewlist")
                .Where(d => d.Dateipfad != null && d.Dateipfad.StartsWith(dir)).OrderBy(d => d.Dateipfad).Select(d => d.VMax).ToArray()));
            Ui.Close(form);
        }

        [Fact]
        public void OverridesFileDropsBlankValuesOnLoadAndABrokenOneIsNeverOverwritten()
        {
            string dir = Ui.NewFolder(), overrides = Path.Combine(dir, "dataset-overrides.xml");
            // The override gives its path relative to the data folder, with a blank job and a
            // driver.
            File.WriteAllText(overrides, "<DataSetOverrides Version=\"1.0\"><Override FilePath=\"" + Path.Combine("trip", "run1.hex") + "\" Job=\" \" Driver=\"DRV-99\" /></DataSetOverrides>");

            Form1 form = Ui.Open(dir);
            // Loading rewrites the file: the driver stays and the blank job attribute is gone.
            Assert.Contains("Driver=\"DRV-99\"", File.ReadAllText(overrides));
            Assert.DoesNotContain("Job=", File.ReadAllText(overrides));
            Ui.Close(form);

            // Truncated XML that cannot be parsed.
            File.WriteAllText(overrides, "<DataSetOverrides><Override FilePath=");
            form = Ui.Open(dir);
            Ui.Close(form);   // closing saves every store
            // After opening and closing the form, the unreadable content is unchanged byte for
            // byte, and a load warning was shown.
            Assert.Equal("<DataSetOverrides><Override FilePath=", File.ReadAllText(overrides));
            Assert.Contains(Ui.Messages, m => m.StartsWith("Die Datei 'dataset-overrides.xml' konnte nicht fehlerfrei geladen werden."));
        }
    }
}
