/*
 * Scans a whole logger file held in memory, one byte position at a time, for records that start
 * with the bytes 170 and 85 followed by a type byte. It decodes firmware version, timestamps,
 * markers, metadata text, device serial, acceleration, temperature and GNSS position records into
 * lists on the form. Timestamp and speed state carry from one record to the next, so acceleration
 * samples take the speed of the latest accepted position fix, and text records zero the running
 * timestamp. After the scan, the first file's acceleration samples are offset-corrected and
 * averaged, and distance, gap, speed and temperature figures are shown unless fast import skips
 * them. The results are returned as a tuple.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using static PelvaNix.Form1;

namespace PelvaNix {
    public static class Form1Extensions {
        /// <summary>
        /// Imports a binary logger file of format 4.0 and returns a summary tuple.
        /// </summary>
        /// <param name="form">The owning Form1 instance.</param>
        /// <param name="filepath">Path to the log file.</param>
        /// <param name="NumOfFile">Current file index (1-based), used for UI updates and the DSN evaluation.</param>
        /// <returns>
        /// A tuple containing:
        /// <list type="number">
        ///   <item>Driver text ("Error" on failure)</item>
        ///   <item>Total distance in kilometers (string)</item>
        ///   <item>Test plan text</item>
        ///   <item>Vehicle ID text</item>
        ///   <item>Mean speed (string, one decimal place)</item>
        ///   <item>Maximum speed (string, one decimal place)</item>
        ///   <item>Date of the first timestamp record (yyyy.MM.dd) or "01.01.2000" on failure</item>
        ///   <item>Tuple: GNSS rate, mean DSN value (two decimal places) and device serial</item>
        /// </list>
        /// </returns>
        public static (string, string, string, string, string, string, string, (string, string, string)) ImportConti40(this Form1 form, string filepath, int NumOfFile) {
            // chunkarray holds the whole file; filepos is the scan position, which text records
            // also push forward past their payload.
            byte[] chunkarray;
            int filepos;
            // timestampTmp holds the latest decoded record timestamp; each timed record first
            // copies it into timestampNative, so timestampNative is zero only at the start or
            // right after a text record has zeroed timestampTmp.
            ulong timestampTmp = 0;  // Expected to be converted in a real unix date time format
            ulong timestampFirst = 0;
            ulong timestampNative = 0;
            ulong TimestampLast = 0;
            ulong DiffTimestamp = 0;
            // Statistics on gaps between successive fixed PUBX records: only gaps under 1000 go
            // into diffsum and goodSequence, and their mean later gives the GNSS rate.
            ulong goodSequence = 0;
            ulong missSequence = 0;
            ulong diffsum = 0;
            double MeanDeviceDiff = 0;
            string lastfilename = "";
            string DriverInfo = "";
            string TestPlanInfo = "";
            string VehicleIdInfo = "";
            string DeviceSerial = "";
            int challen = 0;
            int error_record = 0;
            int output = 0;
            // Both stay null until the first accepted speed or temperature sample, then hold that
            // timestamp plus 30000; samples before that point are kept out of VxPosList and
            // PT1xposList.
            ulong? lastinterval = null;
            ulong? temperatureInterval = null;
            short ACCsampleX = 0;
            short ACCsampleY = 0;
            short ACCsampleZ = 0;
            UInt16 tempCheck;
            float temptempA;
            float temptempB;
            double temptemp;
            double avgtemp = 0.0;
            double avgDSN = 0.0;
            double fwVersion = 0.0;
            string stringbuilder = "";
            int fgp = 0; int agp = 0;
            ulong countimus = 0;
            double travel = 0;
            double overstepdistance = 0;
            double dtmp = 0;
            double misx = 0;
            double misy = 0;
            ulong countgoodtime = 0;
            ulong countgoodspeed = 0;
            // 999 marks that no earlier fix exists for distance; vel starting at 999 means
            // acceleration samples logged before the first accepted speed carry 999 as their
            // speed.
            double lastlat = 999;
            double lastlon = 999;
            // Indexed by the integer in PUBX field 18, so valid indexes are 0 to 24.
            int[] sats = new int[25];
            double rvel = 0.0, vel = 999.0, rlat = 0.0, rlon = 0.0;
            double maxspeed = 0;
            double dMeanspeed = 0;
            int kmMeanSpeed = 0;
            // In fast graph import only the first file updates the labels; later files still fill
            // the form's lists.
            bool skipUIUpdates = form.IsFastGraphImportActive && NumOfFile > 1;
            StreamWriter debugwriter = null;
            if (!form.IsFastGraphImportActive) {
                Application.DoEvents();
                Thread.Sleep(1);
            }

            try {
                if (form.DebugONOFF.Checked) {
                    // The debug file sits next to the input, is overwritten on each import, and
                    // receives only PUBX timestamp errors.
                    debugwriter = new StreamWriter(filepath + "-dbg.txt", false);
                }
                var fileInfo = new System.IO.FileInfo(filepath);
                long totalBytesToRead = fileInfo.Length;
                if (form.IsMapGraphGenerationRunning) {
                    form.UpdateAnalysisImportProgress(0, totalBytesToRead);
                } else {
                    // The bar counts whole MiB with a minimum of 1, so a 10.5 MiB file gives a
                    // maximum of 10.
                    form.progressBar1.Maximum = Math.Max(1, (int)(totalBytesToRead / (1024L * 1024L)));
                    form.SetExportProgressMaximum(form.progressBar1.Maximum);
                }
                // Reading the whole file at once lets every record be read at any offset without
                // buffering.
                chunkarray = File.ReadAllBytes(filepath);

                // timeContext is built from the same bytes, and every raw timestamp below is
                // converted through its ToUtcTimestamp.
                LogFileTimeContext timeContext = LogFileTimeContext.FromBytes(chunkarray);
                // Stopping five bytes before the end keeps the header and firmware bytes up to
                // filepos+4 in range; records that read further and run past the end throw, and
                // the inner catch skips that position.
                for (filepos = 0; filepos < chunkarray.Length - 5; filepos++) {
                    try {
                        // Progress and fix counters refresh every 4 MiB, for example at 0, 4 and 8
                        // MiB for a 10 MiB file.
                        if (filepos % (4 * 1024 * 1024) == 0) {
                            if (form.IsMapGraphGenerationRunning) {
                                form.UpdateAnalysisImportProgress(filepos, totalBytesToRead);
                            } else {
                                form.progressBar1.Value = filepos / (1024 * 1024);
                                form.SetExportProgressValue(form.progressBar1.Value);
                            }
                            if (!form.IsFastGraphImportActive) {
                                Thread.Sleep(1); // UI-Überlastung vermeiden
                            }
                            if (!form.IsFastGraphImportActive) {
                                // Aktualisiere den Text im Label
                                form.GPScounts.Text = agp.ToString("N0");
                                form.GPScountNoFix.Text = fgp.ToString("N0");
                            }
                        }
                        if (form.IsFastGraphImportActive && filepos % (16 * 1024 * 1024) == 0) {
                            Application.DoEvents();
                        }
                        // Checked at every position; the cancellation passes through both catch
                        // blocks to the outer one, which closes the debug file and rethrows.
                        if (form.ShouldStopDataScan()) {
                            throw new OperationCanceledException("Export cancelled.");
                        }
                        // Each test below checks the sync bytes 170, 85 and a type byte at
                        // filepos+2; all tests run on the same position in one pass, and a text
                        // record that moves filepos makes the later tests look at the new
                        // position.
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 16))  // AA 55 10  firmware Version of Logger
                        {
                            // Major part from byte +3 and hundredths from byte +4, so bytes 4 and
                            // 7 give 4.07.
                            fwVersion = (double)chunkarray[filepos + 4];
                            fwVersion /= 100;
                            fwVersion += (double)chunkarray[(int)filepos + 3];
                        }
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 81))  // AA 55 R
                        {
                            timestampNative = timestampTmp;
                            timestampTmp = 0;

                            // Reads the six bytes +5 to +10 as a little-endian number: the loop
                            // starts at +10 and multiplies by 256 each step, so byte +6 = 1 with
                            // all others 0 gives 256.
                            for (int timepos = filepos + 10; timepos >= filepos + 5; timepos--) {
                                timestampTmp *= 256;
                                timestampTmp += chunkarray[timepos];
                            }
                            timestampTmp = timeContext.ToUtcTimestamp(timestampTmp);
                            // timestampFirst keeps being replaced until it holds a value of at
                            // least 10000000, so a zero or small first value does not stick.
                            if (timestampFirst < 10000000) {
                                timestampFirst = timestampTmp;
                            }
                            // The returned date is set here from the first record of this type;
                            // dividing by 1000 gives Unix seconds, formatted in local time.
                            if (timestampNative == 0) {
                                timestampNative = timestampTmp;
                            }
                            if (lastfilename == "") {
                                lastfilename = DateTimeOffset
                                    .FromUnixTimeSeconds((long)(timestampTmp / 1000))
                                    .LocalDateTime
                                    .ToString("yyyy.MM.dd");
                            }
                        }
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 71)) {
                            // Set markers are added only when TryReadPlausibleDataTimestamp
                            // accepts the timestamp at +5, and they are stored converted through
                            // timeContext with the file path as source.
                            if (ImportHelper.TryReadPlausibleDataTimestamp(chunkarray, filepos + 5, out ulong markerTimestamp)) {
                                form.SetMarkers.Add(new SetMarkerEntry {
                                    Timestamp = timeContext.ToUtcTimestamp(markerTimestamp),
                                    SourceName = filepath
                                });
                            }
                        }
                        // Power-on markers follow the same rule as set markers, under type byte
                        // 72.
                        if ((filepos + 2 < chunkarray.Length) && (chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 72) &&
                            ImportHelper.TryReadPlausibleDataTimestamp(chunkarray, filepos + 5, out ulong powerOnMarkerTimestamp)) {
                            form.PowerOnMarkers.Add(new PowerOnMarkerEntry {
                                Timestamp = timeContext.ToUtcTimestamp(powerOnMarkerTimestamp),
                                SourceName = filepath
                            });
                        }
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 76)) // AA 55 L
                        {
                            // continue skips every remaining record test for this position, and
                            // the scan moves on by one byte.
                            if (!ImportHelper.TryReadPlausibleDataTimestamp(chunkarray, filepos + 5, out _)) {
                                continue;
                            }
                            String SDLogString = "";
                            int chlen = 0;
                            timestampNative = timestampTmp;
                            timestampTmp = 0;
                            // Collects up to 139 single bytes from +11, stopping at 170, 0 or 13;
                            // filepos then moves forward by chlen minus one, plus the loop's own
                            // step, and an empty text leaves it where it was.
                            for (int cpos = filepos + 11; cpos < filepos + 150; cpos++) {
                                if (cpos >= chunkarray.Length) break;
                                if (chunkarray[cpos] != 170 && chunkarray[cpos] != 0 && chunkarray[cpos] != 13) {
                                    SDLogString += System.Text.Encoding.UTF8.GetString(chunkarray, cpos, 1);
                                    chlen++;
                                } else {
                                    if (chlen == 0) break;
                                    filepos = filepos + (chlen - 1);
                                    break;
                                }
                            }
                            // Only printable text replaces DriverInfo, so the last valid record of
                            // this type in the file wins.
                            if (ImportHelper.IsPrintableMetadataText(SDLogString)) {
                                DriverInfo = SDLogString;
                            }
                        }
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 75)) // AA 55 K
                        {
                            if (!ImportHelper.TryReadPlausibleDataTimestamp(chunkarray, filepos + 5, out _)) {
                                continue;
                            }
                            String SDLogString = "";
                            int chlen = 0;
                            timestampNative = timestampTmp;
                            timestampTmp = 0;
                            for (int cpos = filepos + 11; cpos < filepos + 150; cpos++) {
                                if (cpos >= chunkarray.Length) break;
                                if (chunkarray[cpos] != 170 && chunkarray[cpos] != 0 && chunkarray[cpos] != 13) {
                                    SDLogString += System.Text.Encoding.UTF8.GetString(chunkarray, cpos, 1);
                                    chlen++;
                                } else {
                                    // This record type moves filepos by the full chlen and has no
                                    // empty-text check, so an empty text leaves it unmoved.
                                    filepos += chlen;
                                    break;
                                }
                            }
                            if (ImportHelper.IsPrintableMetadataText(SDLogString)) {
                                TestPlanInfo = SDLogString;
                            }
                        }
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 89)) // AA 55 Y
                        {
                            if (!ImportHelper.TryReadPlausibleDataTimestamp(chunkarray, filepos + 5, out _)) {
                                continue;
                            }
                            String SDLogString = "";
                            int chlen = 0;
                            timestampNative = timestampTmp;
                            timestampTmp = 0;
                            for (int cpos = filepos + 11; cpos < filepos + 150; cpos++) {
                                if (cpos >= chunkarray.Length) break;
                                if (chunkarray[cpos] != 170 && chunkarray[cpos] != 0 && chunkarray[cpos] != 13) {
                                    SDLogString += System.Text.Encoding.UTF8.GetString(chunkarray, cpos, 1);
                                    chlen++;
                                } else {
                                    // Same collection as the vehicle text, but it stops without
                                    // moving when no text was read.
                                    if (chlen == 0) break;
                                    filepos += chlen;
                                    break;
                                }
                            }
                            if (ImportHelper.IsPrintableMetadataText(SDLogString)) {
                                VehicleIdInfo = SDLogString;
                            }
                        }
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 87)) // AA 55 W
                        {
                            if (!ImportHelper.TryReadPlausibleDataTimestamp(chunkarray, filepos + 5, out _)) {
                                continue;
                            }
                            // Ensures bytes up to +25 exist before the serial is read.
                            if (filepos > chunkarray.Length - 26) continue;
                            // The serial is "B-" plus bytes +21 to +25 as two-digit upper-case
                            // hex, so 01 A2 00 FF 10 gives "B-01A200FF10".
                            DeviceSerial = "B-";
                            DeviceSerial += chunkarray[filepos + 21].ToString("X2");
                            DeviceSerial += chunkarray[filepos + 22].ToString("X2");
                            DeviceSerial += chunkarray[filepos + 23].ToString("X2");
                            DeviceSerial += chunkarray[filepos + 24].ToString("X2");
                            DeviceSerial += chunkarray[filepos + 25].ToString("X2");
                        }
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 66))  // ACC Sample
                        {
                            timestampNative = timestampTmp;
                            timestampTmp = 0;
                            for (int timepos = filepos + 10; timepos >= filepos + 5; timepos--) {
                                timestampTmp *= 256;
                                timestampTmp += chunkarray[timepos];
                            }
                            timestampTmp = timeContext.ToUtcTimestamp(timestampTmp);

                            if (timestampFirst < 10000000) {
                                timestampFirst = timestampTmp;
                            }
                            if (timestampNative == 0) {
                                timestampNative = timestampTmp;
                            }
                            // Three signed 16-bit values at +11, +13 and +15 give X, Y and Z.
                            ACCsampleX = BitConverter.ToInt16(chunkarray, filepos + 11);
                            ACCsampleY = BitConverter.ToInt16(chunkarray, filepos + 13);
                            ACCsampleZ = BitConverter.ToInt16(chunkarray, filepos + 15);
                            _ = BitConverter.ToInt16(chunkarray, filepos + 23);
                            // The form's tempDSN is filled and added for every sample; Speed is
                            // vel from the latest accepted PUBX fix, or 999 before any.
                            form.tempDSN.timestamp = timestampTmp;
                            form.tempDSN.ValueX = ACCsampleX;
                            form.tempDSN.ValueY = ACCsampleY;
                            form.tempDSN.ValueZ = ACCsampleZ;
                            form.tempDSN.Speed = vel;
                            form.DSNlist.Add(form.tempDSN);
                            // build Mini ACC-Histo fot TTI-Report
                            try {
                                if (form.IMUlongHisto != null && form.IMUlatHisto != null) {
                                    // Bin index is floor(g × 10 + 11), clamped to the array: 0.25
                                    // g gives 13, and -1.5 g gives -4, clamped to 0.
                                    int indexLong = (int)Math.Floor(ConvertImuDigitalToG(ACCsampleX) * 10 + 11);
                                    if (indexLong < 0) indexLong = 0;
                                    if (indexLong >= form.IMUlongHisto.Length) indexLong = form.IMUlongHisto.Length - 1;
                                    // Interlocked makes each histogram increment atomic.
                                    Interlocked.Increment(ref form.IMUlongHisto[indexLong]);

                                    int indexLat = (int)Math.Floor(ConvertImuDigitalToG(ACCsampleY) * 10 + 11);
                                    if (indexLat < 0) indexLat = 0;
                                    if (indexLat >= form.IMUlatHisto.Length) indexLat = form.IMUlatHisto.Length - 1;
                                    Interlocked.Increment(ref form.IMUlatHisto[indexLat]);
                                    double ImuZ = ConvertImuDigitalToG(ACCsampleZ);
                                    countimus++;
                                }
                            } catch {
                            }
                        }
                        //                        AA55 4F  PT1x with ADC1 low, ADC2 low, ADC3 high
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 79))  // PT1x ADC
                        {
                            // Each record gets a fresh PT1xpos with both temperatures NaN; this
                            // record type fills only TempADC and type 86 only TempMax, which is
                            // why the average later prefers TempMax and falls back on TempADC.
                            form.tempPT1x = new PT1xpos() { TempADC = double.NaN, TempMax = double.NaN };
                            timestampNative = timestampTmp;
                            timestampTmp = 0;

                            for (int timepos = filepos + 10; timepos >= filepos + 5; timepos--) {
                                timestampTmp *= 256;
                                timestampTmp += chunkarray[timepos];
                            }
                            timestampTmp = timeContext.ToUtcTimestamp(timestampTmp);

                            if (timestampFirst < 10000000) {
                                timestampFirst = timestampTmp;
                            }
                            if (timestampNative == 0) {
                                timestampNative = timestampTmp;
                            }

                            // Int32 values at +11, +15 and +23 are scaled by the same factor for
                            // ADC1, ADC2 and ADC4, so a raw 2147483392 gives 11.173194.
                            output = BitConverter.ToInt32(chunkarray, filepos + 11);
                            form.tempPT1x.ADC1 = (double)output / 2147483392.0 * 11173194.0 / 1E6;
                            output = BitConverter.ToInt32(chunkarray, filepos + 15);
                            form.tempPT1x.ADC2 = (double)output / 2147483392.0 * 11173194.0 / 1E6;
                            // AnalogSamples receives every record of this type, with no 30000
                            // delay and no validity check.
                            form.AnalogSamples.Add(new AnalogSample {
                                timestamp = timestampTmp,
                                ADC1 = form.tempPT1x.ADC1,
                                ADC2 = form.tempPT1x.ADC2,
                                ADC4 = (double)BitConverter.ToInt32(chunkarray, filepos + 23) / 2147483392.0 * 11173194.0 / 1E6
                            });
                            output = BitConverter.ToInt32(chunkarray, filepos + 19);
                            // The raw value at +19 becomes x = raw / 0.0001 / 2147483647 × 2 / 8,
                            // which feeds the polynomial below.
                            temptempA = (float)(((double)output) / 0.0001 / 2147483647.0 * 2.0 / 8.0);
                            // Chip type MAX31865 (PT1001 extended)
                            temptempB = temptempA;
                            // Fifth-degree polynomial in x: temptempB holds x, x², x³, x⁴ and x⁵
                            // in turn, and x = 100 gives about -0.001.
                            temptemp = -242.02;
                            temptemp += 2.2228 * temptempB;
                            temptempB *= temptempA;
                            temptemp += 0.0025859 * temptempB;
                            temptempB *= temptempA;
                            temptemp -= 0.000004826 * temptempB;
                            temptempB *= temptempA;
                            temptemp -= 0.000000028183 * temptempB;
                            temptempB *= temptempA;
                            temptemp += 0.00000000015243 * temptempB;
                            form.tempPT1x.timestamp = timestampTmp;
                            form.tempPT1x.TempADC = temptemp;
                            // temperatureInterval is shared by both temperature record types and
                            // is started by whichever comes first.
                            if (temperatureInterval == null) {
                                temperatureInterval = timestampTmp + 30000;
                            }
                            if (timestampTmp >= temperatureInterval && Form1.IsValidTemperatureValue(temptemp)) {
                                form.PT1xposList.Add(form.tempPT1x);
                            }
                        }
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 86))  // PT1x 
                        {
                            form.tempPT1x = new PT1xpos() { TempADC = double.NaN, TempMax = double.NaN };
                            timestampNative = timestampTmp;
                            timestampTmp = 0;

                            for (int timepos = filepos + 10; timepos >= filepos + 5; timepos--) {
                                timestampTmp *= 256;
                                timestampTmp += chunkarray[timepos];
                            }
                            timestampTmp = timeContext.ToUtcTimestamp(timestampTmp);
                            if (timestampFirst < 10000000) {
                                timestampFirst = timestampTmp;
                            }
                            if (timestampNative == 0) {
                                timestampNative = timestampTmp;
                            }
                            form.tempPT1x.timestamp = timestampTmp;
                            // Big-endian 16-bit value from +11 and +12; a set lowest bit only
                            // counts an error record and yields no temperature.
                            tempCheck = (ushort)(chunkarray[filepos + 11] << 8);
                            tempCheck += chunkarray[filepos + 12];
                            if ((tempCheck & 0b00000001) == 1) {
                                error_record++;
                            } else {
                                // Halving drops the flag bit, then the value is scaled by
                                // 402/32768, so bytes 0x40 0x00 give 16384, then 8192, then x =
                                // 100.5.
                                tempCheck /= 2;
                                temptempA = (float)tempCheck;
                                temptempA *= 402;
                                temptempA /= 32768;
                                temptempB = temptempA;
                                // Chip type MAX31865 (PT1001 extended)
                                temptemp = -242.02;
                                temptemp += 2.2228 * temptempB;
                                temptempB *= temptempA;
                                temptemp += 0.0025859 * temptempB;
                                temptempB *= temptempA;
                                temptemp -= 0.000004826 * temptempB;
                                temptempB *= temptempA;
                                temptemp -= 0.000000028183 * temptempB;
                                temptempB *= temptempA;
                                temptemp += 0.00000000015243 * temptempB;

                                form.tempPT1x.TempMax = temptemp;
                                if (temperatureInterval == null) {
                                    temperatureInterval = timestampTmp + 30000;
                                }
                                if (timestampTmp >= temperatureInterval && Form1.IsValidTemperatureValue(temptemp)) {
                                    form.PT1xposList.Add(form.tempPT1x);
                                }
                            }
                        }

                        //######################################################################################
                        //
                        //  NMEA-GTP-Datensatz auswerten, wenn der Prüfsummenwert richtig ist
                        //
                        //######################################################################################
                        if ((chunkarray[filepos] == 170) && (chunkarray[filepos + 1] == 85) && (chunkarray[filepos + 2] == 68)) // AA 55 D
                        {
                            stringbuilder = "";
                            challen = 0;

                            // NMEA text is collected exactly as for the logger text, after the
                            // timestamp at +5 is decoded.
                            timestampNative = timestampTmp;
                            timestampTmp = 0;

                            for (int timepos = filepos + 10; timepos >= filepos + 5; timepos--) {
                                timestampTmp *= 256;
                                timestampTmp += chunkarray[timepos];
                            }
                            timestampTmp = timeContext.ToUtcTimestamp(timestampTmp);
                            for (int cpos = filepos + 11; cpos < filepos + 150; cpos++) {
                                if (cpos >= chunkarray.Length) break;
                                if (chunkarray[cpos] != 170 && chunkarray[cpos] != 0 && chunkarray[cpos] != 13) {
                                    stringbuilder += System.Text.Encoding.UTF8.GetString(chunkarray, cpos, 1);
                                    challen++;
                                } else {
                                    if (challen == 0) break;
                                    filepos = filepos + (challen - 1);
                                    break;
                                }
                            }

                            // Records with a bad checksum are skipped with no counter change.
                            if (!ImportHelper.HasValidNmeaChecksum(stringbuilder))
                                continue;
                            string[] NMEAstring = stringbuilder.Split(',');
                            // Timing statistics use only 21-field PUBX records whose field 8 is
                            // not "NF".
                            if ((NMEAstring[0] == "$PUBX") && (NMEAstring.Length == 21) && (NMEAstring[8] != "NF")) {
                                if (timestampFirst == 0) {
                                    timestampFirst = timestampTmp;
                                }
                                if (TimestampLast == 0) {
                                    TimestampLast = timestampTmp;
                                } else {
                                    // A gap under 1000 is good; a larger gap or a backward step
                                    // counts as a miss, and TimestampLast moves to the new value
                                    // in every case.
                                    if (timestampTmp >= TimestampLast) {
                                        DiffTimestamp = timestampTmp - TimestampLast;
                                        if (DiffTimestamp < 1000) {
                                            goodSequence++;
                                            diffsum += DiffTimestamp;
                                        } else {
                                            missSequence++;
                                            if (debugwriter != null) debugwriter.WriteLine("ERR: \"Timestamp to large\" $PUBX " + DiffTimestamp.ToString() + "  " + timestampTmp.ToString("X") + "  " + stringbuilder);
                                        }
                                    } else {
                                        DiffTimestamp = TimestampLast - timestampTmp;
                                        if (debugwriter != null) debugwriter.WriteLine("ERR: \"Timestamp reverse\" $PUBX " + DiffTimestamp.ToString() + "  " + timestampTmp.ToString("X") + "  " + stringbuilder);
                                        missSequence++;
                                    }
                                    TimestampLast = timestampTmp;
                                }
                            }
                            // Every 21-field PUBX record counts in agp; those with "NF" also count
                            // in fgp and give no position.
                            if ((NMEAstring.Count() == 21) && (NMEAstring[0] == "$PUBX")) //PUBX
                            {
                                try {
                                    agp++;
                                    if (NMEAstring[8] == "NF") {
                                        fgp++;
                                    } else {
                                        // A field 18 that is not an integer throws; the catch
                                        // below logs the record and it yields no fix. Counts
                                        // outside 0 to 24 are not tallied.
                                        int satIndex = int.Parse(NMEAstring[18]);
                                        if (satIndex >= 0 && satIndex < sats.Length) {
                                            sats[satIndex]++;
                                        }

                                        // ParsePubxNavigation gives speed, latitude and longitude
                                        // as Item1 to Item3.
                                        var pubxFix = ImportHelper.ParsePubxNavigation(NMEAstring);
                                        rvel = pubxFix.Item1;
                                        rlat = pubxFix.Item2;
                                        rlon = pubxFix.Item3;
                                        // Only speeds from 0 to 300 update vel, the mean, maximum,
                                        // histogram and VxPosList; the position below is kept
                                        // either way.
                                        if (rvel >= 0 && rvel <= 300) {
                                            vel = rvel;
                                            dMeanspeed += rvel;
                                            kmMeanSpeed++;
                                            if (lastinterval == null) {
                                                // Set the initial interval time
                                                lastinterval = timestampTmp + 30000;
                                            }
                                            if (timestampTmp >= lastinterval) {
                                                VxPos tmpVxPos = new VxPos {
                                                    timestamp = timestampTmp,
                                                    Velocity = rvel
                                                };
                                                form.VxPosList.Add(tmpVxPos);
                                            }
                                            if (rvel > maxspeed) {
                                                maxspeed = rvel;
                                            }
                                            // Add the current rvel to the Speedhistogram-Bins 
                                            int binIndex = (rvel >= 205.0) ? 20 : (int)Math.Floor((rvel - 5.0) / 10.0);
                                            if (binIndex < 0) binIndex = 0;
                                            if (binIndex >= 0 && binIndex < form.SpeedHistogram.Length) {
                                                form.SpeedHistogram[binIndex]++;
                                            }
                                        }

                                        // The form's tempGPS is refilled for every fix and then
                                        // added to GPSposList.
                                        form.tempGPS.latpos = rlat;
                                        form.tempGPS.lonpos = rlon;
                                        form.tempGPS.timestamp = timestampTmp;
                                        form.tempGPS.pubxRaw = stringbuilder;
                                        form.tempGPS.name = filepath;
                                        form.tempGPS.disttohome = form.CalculateDistanceToHome(rlat, rlon);

                                        // The first fix gets distance 0; each later one adds the
                                        // distance from the previous fix to travel.
                                        if (lastlat == 999) {
                                            form.tempGPS.distanceTo = 0;
                                        } else {
                                            dtmp = form.CalculateDistance(lastlat, lastlon, rlat, rlon);
                                            travel += dtmp;
                                            form.tempGPS.distanceTo = dtmp;
                                        }

                                        // Steps longer than 28 are summed as gap distance; dtmp
                                        // keeps its previous value, which is still 0 on the first
                                        // fix.
                                        if (dtmp > 28.0) {
                                            overstepdistance += dtmp;
                                        }
                                        lastlat = rlat;
                                        lastlon = rlon;
                                        form.GPSposList.Add(form.tempGPS);
                                    }
                                } catch (OperationCanceledException) {
                                    throw;
                                } catch (Exception ex) {
                                    // An error in one PUBX record is logged with the file and
                                    // record text, and the scan continues.
                                    StartupDiagnostics.Write("ImportConti40.PUBX", $"File={filepath} | Record={stringbuilder} | {ex}");
                                }
                            }
                        }
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception) {
                        // Any other error at this position, such as reading past the array end,
                        // skips it.
                        continue;
                    }
                }
                // Offset correction and the DSN average run only when NumOfFile is 1.
                if (NumOfFile == 1) {
                    if (form.DSNlist.Count > 0) {
                        foreach (DSNEntry rec in form.DSNlist) {
                            // Samples whose speed is not strictly between 5 and 300, meaning
                            // standstill and the 999 speed before the first fix, give the mean X
                            // and Y offsets.
                            if (!(rec.Speed > 5.0) || !(rec.Speed < 300.0)) {
                                misx += rec.ValueX;
                                misy += rec.ValueY;
                                countgoodtime++;
                            }
                        }
                    }
                    if (countgoodtime > 0) {
                        // The mean offsets are subtracted from every sample; DSNvalue is the X-Y
                        // magnitude passed through ConvertImuDigitalToG, so X 3 and Y 4 give 5
                        // before conversion.
                        misx /= (ulong)countgoodtime;
                        misy /= (ulong)countgoodtime;
                        for (int index = 0; index < form.DSNlist.Count; index++) {
                            DSNEntry rec = form.DSNlist[index];
                            rec.ValueX -= misx;
                            rec.ValueY -= misy;
                            rec.DSNvalue = ConvertImuDigitalToG(Math.Sqrt(rec.ValueX * rec.ValueX + rec.ValueY * rec.ValueY));

                            // Only samples with speed between 5 and 300 enter the DSN average, so
                            // those still at 999 are left out.
                            if (rec.Speed > 5.0 && rec.Speed < 300.0) {
                                avgDSN += rec.DSNvalue;
                                countgoodspeed++;
                            }
                            form.DSNlist[index] = rec;
                        }
                    } else {
                        // With no standstill samples, magnitudes come from the uncorrected X and
                        // Y.
                        for (int index = 0; index < form.DSNlist.Count; index++) {
                            DSNEntry rec = form.DSNlist[index];
                            rec.DSNvalue = ConvertImuDigitalToG(Math.Sqrt(rec.ValueX * rec.ValueX + rec.ValueY * rec.ValueY));
                            if (rec.Speed > 5.0) {
                                avgDSN += rec.DSNvalue;
                                countgoodspeed++;
                            }
                            form.DSNlist[index] = rec;
                        }
                    }
                    // The mean is scaled by 1000 and returned with two decimals, so a mean of
                    // 0.0123 gives "12.30"; it is 0 when no sample is above 5.
                    avgDSN = countgoodspeed > 0 ? avgDSN / (long)countgoodspeed * 1000 : 0.0;
                }
                if (!skipUIUpdates) {
                    form.GPScounts.Text = agp.ToString("N0");
                    form.GPScountNoFix.Text = fgp.ToString("N0");
                    form.GNSSdistance.Text = (travel / 1000.0).ToString("N1");
                    form.GNSSgap.Text = overstepdistance.ToString("N0");
                    // Share of travel outside long steps: travel 10000 with gap 500 gives 95 and
                    // Pass; zero travel gives NaN, which fails the test and shows Fail.
                    double QSscore = travel > 0 ? ((travel - overstepdistance) * 100.0) / travel : 0;
                    form.QSscore.Text = QSscore.ToString("N0");
                    if (QSscore > 90) {
                        form.QSPass.Text = "Pass";
                        form.QSPass.BackColor = Color.Green;
                    } else {
                        form.QSPass.Text = "Fail";
                        form.QSPass.BackColor = Color.MistyRose;
                    }

                    // Calculate average temperature over all valid samples
                    List<double> temperatureSource = form.PT1xposList
                        .Select(sample => sample.TempMax)
                        .Where(Form1.IsValidTemperatureValue)
                        .ToList();
                    // With no valid TempMax values, the TempADC values are averaged instead.
                    if (temperatureSource.Count == 0) {
                        temperatureSource = form.PT1xposList
                            .Select(sample => sample.TempADC)
                            .Where(Form1.IsValidTemperatureValue)
                            .ToList();
                    }
                    int samples = temperatureSource.Count;
                    avgtemp = samples > 0 ? temperatureSource.Average() : 0.0;
                    // The average is shown only with more than five samples, while the count is
                    // shown in every case.
                    if (samples > 5) {
                        form.PT1average.Text = avgtemp.ToString("F1");
                    } else {
                        form.PT1average.Text = "-/-";
                    }

                    form.PT1xCounts.Text = samples.ToString("N0");
                    form.PT1xError.Text = error_record.ToString("N0");
                    form.IMUcounts.Text = countimus.ToString("N0");
                    // A value of 0 means no firmware record was found.
                    if (fwVersion == 0.0) {
                        form.LoggerFWVersion.Text = "no version info found";
                    } else {
                        form.LoggerFWVersion.Text = fwVersion.ToString("F2");
                    }
                }

                // Mean over the speeds accepted in the 0 to 300 range.
                if (kmMeanSpeed > 0) {
                    dMeanspeed /= (double)kmMeanSpeed;
                } else {
                    dMeanspeed = 0;
                }
                // When UI updates are skipped, these labels keep their earlier texts.
                if (!skipUIUpdates) {
                    form.SpeedVMax.Text = maxspeed.ToString("N1");
                    form.SpeedVMean.Text = dMeanspeed.ToString("N1");
                }

                if (goodSequence > 0) {
                    // The GNSS rate is 1000 divided by the mean good gap, so a mean of 100 gives
                    // "10.0"; with no good gaps it is "0.0".
                    MeanDeviceDiff = (double)diffsum / (double)goodSequence;
                } else {
                    MeanDeviceDiff = 0;
                }
                var gnssRate = MeanDeviceDiff > 0 ? (1000.0 / MeanDeviceDiff).ToString("F1") : "0.0";
                if (debugwriter != null) {
                    debugwriter.Close();
                    debugwriter.Dispose();
                }
                if (form.IsMapGraphGenerationRunning) {
                    form.UpdateAnalysisImportProgress(totalBytesToRead, totalBytesToRead);
                } else {
                    // At the end the bar is set to the file size in whole MiB.
                    form.progressBar1.Value = (int)( totalBytesToRead / (1024 * 1024));
                    form.SetExportProgressValue(form.progressBar1.Value);
                }
                // Distance is returned with no decimals, while the label shows one; mean and
                // maximum speed come from this file's values.
                return (DriverInfo, (travel / 1000.0).ToString("N0"), TestPlanInfo, VehicleIdInfo, dMeanspeed.ToString("N1"), maxspeed.ToString("N1"), lastfilename, (gnssRate, avgDSN.ToString("N2"), DeviceSerial));
            } catch (OperationCanceledException) {
                if (debugwriter != null) {
                    debugwriter.Close();
                    debugwriter.Dispose();
                }
                throw;
            } catch (Exception ex) {
                // Any other failure shows the message and stack trace, then returns defaults:
                // "Error", distance "0", "none", date "01.01.2000", DSN "0" and serial "N/V".
                MessageBox.Show("Fehler beim Laden der letzten Datei: " + ex.Message + " in line " + ex.StackTrace, "Fehler");
                DriverInfo = "Error";
                travel = 0;
                TestPlanInfo = "none";
                if (debugwriter != null) {
                    debugwriter.Close();
                    debugwriter.Dispose();
                }
                return (DriverInfo, (travel / 1000.0).ToString("N0"), TestPlanInfo, "", "0", "0", "01.01.2000", ("", "0", "N/V"));
            }
        }
    }
}
