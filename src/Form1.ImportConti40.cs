/*
 * Scans a binary logger recording byte by byte for records that begin with the marker bytes 170,
 * 85 and a type byte, and decodes each record type where it is found: firmware version, six-byte
 * timestamps, text blocks, a device ID, IMU axis samples, two temperature formats and checksummed
 * $PUBX position sentences. Decoded samples are appended to lists and histograms held by the form,
 * while local counters build up driven distance, gap distance, speeds and the $PUBX sample rate.
 * After the scan, the IMU samples are offset-corrected and averaged when NumOfFile is 1, the
 * form's labels are filled in, and summary strings are returned as a tuple. Every timestamped
 * record overwrites the shared timestamp state, so later records read whatever the last one left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PelvaNix
{
    /// <summary>
    /// Holds ImportConti40 as an extension method, so it reaches the form's controls, sample lists,
    /// histograms and helper methods through the form argument.
    /// </summary>
    public static class Form1Extensions
    {
        /// <summary>
        /// Returns, in order: the last type-76 text block, distance in whole kilometres, the last
        /// type-75 text block, mean and max speed as read back from the speed labels, recording
        /// date as yyyy.MM.dd, the $PUBX sample rate in Hz with one decimal, and a pair holding the
        /// DSN mean times 1000 (in the slot named importedDurationMinutes) and the device ID
        /// string. Callers count NumOfFile down so the last file of a batch gets 1.
        /// </summary>
        public static (string inhaltBlock1, string distanz, string inhaltIP, string vMean, string vMax, string aufnahmedatum, string rateSamp, ( string importedDurationMinutes,string uniqueID )) ImportConti40(this Form1 form, string filepath, int NumOfFile)
        {
            byte[] daten;
            // Scratch signed 32-bit value for the three raw readings of a type-79 record; it holds
            // no timestamp.
            int zeitstempelNMEA = 0;
            // zeitstempel is the timestamp of the most recent timestamped record;
            // zeitstempelNMEA_vorher is the previous checksum-valid $PUBX fix timestamp, used to
            // measure sample intervals.
            UInt64 zeitstempel = 0, zeitstempelNMEA_vorher = 0;
            UInt64 zeitstempelNMEA_erster = 0, zeitstempelNMEA_letzter = 0;
            // NMEAcount counts $PUBX intervals rejected as too long or backwards;
            // zeitdifferenzNMEAsum and zeitdifferenzNMEAcount collect the accepted ones for the
            // sample rate.
            UInt64 NMEAcount = 0, differenz = 0, zeitdifferenzNMEAsum = 0, zeitdifferenzNMEAcount = 0;
            double ydouble = 0;
            string inhalt = "";
            string inhaltIP = "";
            double distanz = 0;
            string aufnahmedatum = "";
            int imuValid = 0, PT1xError = 0;
            int PT1xCount = 0;
            double PT1xAverage = 0;
            int GNSScount = 0, GNSSnoFix = 0;
            // Set to the first sample's timestamp plus 30000 on the first accepted sample; samples
            // with earlier timestamps are decoded but not stored in the lists.
            UInt64? PT1xStartRef = null;
            UInt64? VxStartRef = null;
            short XimuValue = 0, YimuValue = 0, ZimuValue = 0;
            UInt16 PT1xMax = 0;
            float PT1xMaxFloat = 0;
            float PT1xTMP36_Float = 0, PT1xTMP36_PT1000Float = 0;
            double PT1xADCtemp = 0;
            double GPSVersion = 0;
            // 999 marks that no fix has been seen yet, so the first fix adds no distance.
            double latpos_vorher = 999;
            double longpos_vorher = 999;
            double distanztemp = 0;
            double temp = 0;
            double distancegap = 0;
            double distancegapsum = 0;
            UInt64 dsncount = 0;
            double dsnsum_x = 0;
            double dsnsum_y = 0;
            double meandsn = 0;
            double meandsn1 = 0;
            double meanDSNperMeter = 0;
            double mydsnsum = 0;
            double mydsnsum1 = 0;
            double speedtemp = 0;
            double velocityMax = 0;

            // Indexed by the integer in $PUBX field 18; an index outside the array is not counted
            // and the fix is still used.
            int[] PT1Errormodes = new int[25];
            string Satconstellation = "";
            int velocitycount = 0;

            // Starts at 999, so IMU samples read before the first accepted $PUBX speed carry 999
            // as their speed.
            double velocity = 999;
            double velocity_sum = 0;

            // True when the summary labels should be written: always in normal mode, but in fast
            // graph import only for the file numbered 1 or lower.
            bool hintergrund = (!form.IsFastGraphImportActive || NumOfFile <= 1);


            StreamWriter debugfile = null;
            if (!form.IsFastGraphImportActive)
            {
                // Lets the UI process pending messages before the blocking file read; fast import
                // skips this.
                Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }
            try
            {
                if (form.DebugONOFF.Checked)
                {
                    // Debug output goes next to the recording and is overwritten on each import;
                    // only $PUBX timestamp errors are written to it.
                    debugfile = new StreamWriter(filepath + "-dbg.txt", false);
                }



                System.IO.FileInfo file = new System.IO.FileInfo(filepath);
                long size = file.Length;
                // Setze `maximum` entsprechend der Dateigröße. 
                // Hier also: 1 Bar = 1 MiB => max = size / (1024*1024)
                form.progressBar1.Maximum = (int)(size / (1024 * 1024));
                // Mirrors the MiB-based maximum into the export progress display.
                form.SetExportProgressMaximum(form.progressBar1.Maximum);
                // The whole recording is held in memory; every offset below indexes this array.
                daten = File.ReadAllBytes(filepath);

                // The bound keeps the marker bytes at e, e+1 and e+2 inside the array; a record
                // whose fixed-offset reads run past the end throws, and the catch below skips it.
                for (int e = 0; e < daten.Length - 5; e++)  // geht Byte für Byte
                {
                    try
                    {
                        // Every 4 MiB the progress bar shows whole MiB scanned, e.g. e = 8,388,608
                        // gives Value 8; in normal mode the fix counters are also refreshed.
                        if (e % (4 * 1024 * 1024) == 0)
                        {
                            form.progressBar1.Value = e / (1024 * 1024);
                            form.SetExportProgressValue(form.progressBar1.Value);
                            if (!form.IsFastGraphImportActive)
                            {
                                System.Threading.Thread.Sleep(1);
                            }
                            if (!form.IsFastGraphImportActive)
                            {
                                form.GPScounts.Text = GNSScount.ToString("N0");
                                form.GPScountNoFix.Text = GNSSnoFix.ToString("N0");
                            }
                        }

                        // Fast import skips the per-4-MiB updates but still pumps messages every
                        // 16 MiB so the window stays responsive and a cancel request can arrive.
                        if (form.IsFastGraphImportActive && e % (16 * 1024 * 1024) == 0)
                        {
                            Application.DoEvents();
                        }

                        // Checked at every byte; the exception passes through the per-byte catch
                        // and reaches the outer handler, which closes the debug file and rethrows
                        // to the caller.
                        if (form.ShouldStopDataScan())
                        {
                            throw new OperationCanceledException("Export cancelled.");
                        }

                        // Versionscheck UBLOX
                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 16))
                        {
                            // Version is byte e+3 plus byte e+4 divided by 100, e.g. bytes 2 and
                            // 15 give 2.15; a later type-16 record replaces an earlier one, and 0
                            // means none was found.
                            GPSVersion = daten[e + 4];
                            GPSVersion /= 100;
                            GPSVersion += daten[e + 3];
                        }





                        // Zeitstempel
                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 81))
                        {
                            // Type 81: the previous timestamp is kept in zeitstempelNMEA_letzter
                            // before the new one is assembled.
                            zeitstempelNMEA_letzter = zeitstempel;
                            zeitstempel = 0;

                            // Reads bytes e+10 down to e+5, most significant first, so the six
                            // bytes are little-endian; e.g. e+5 = 0x10, e+6 = 0x27, the rest 0,
                            // gives 0x2710 = 10000.
                            for (int Y = e + 10; Y >= e + 5; Y--)
                            {
                                zeitstempel *= 256;
                                zeitstempel += daten[Y];
                            }

                            // Gültig bestimmt gültigkeit der Koordinaten, der Timestamp muss auch gültig sein
                            if (zeitstempelNMEA_erster < 10000000)  // ist für Erklärung des Skript GPSData (sieht sonst komisch aus)
                            {
                                // This is replaced on every timestamped record until a value of
                                // 10,000,000 or more has been stored; after that it stays fixed.
                                zeitstempelNMEA_erster = zeitstempel; // summen Zeitstempel für Gültige Koordinaten

                            }

                            // Taken only when the previous timestamp was zero, as on the first
                            // record; the value is treated as milliseconds, divided down to Unix
                            // seconds and shown as a local date.
                            if (zeitstempelNMEA_letzter == 0)
                            {
                                zeitstempelNMEA_letzter = zeitstempel;
                                DateTimeOffset dto = DateTimeOffset.FromUnixTimeSeconds((long)(zeitstempelNMEA_letzter / 1000));
                                DateTime dt = dto.LocalDateTime;
                                aufnahmedatum = dt.ToString("yyyy.MM.dd");
                            }
                        }

                        // inhalt Block1
                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 76))
                        {
                            // Type 76: a text block starting at e+11; the previous timestamp is
                            // saved and zeitstempel is reset to 0 without reading a new one.
                            string c = "";
                            int d2 = 0;
                            zeitstempelNMEA_letzter = zeitstempel;
                            zeitstempel = 0;
                            inhalt = "";

                            // Reads at most 139 bytes and stops at the end of the data.
                            for (int Y = e + 11; Y < e + 150; Y++)
                            {
                                if (Y >= daten.Length) break;
                                // Bytes 170, 0 and 13 end the text, so a following record marker
                                // or a carriage return stops it.
                                if ((daten[Y] != 170) && (daten[Y] != 0) && (daten[Y] != 13))
                                {
                                    // Each byte is decoded on its own, so only single-byte
                                    // characters come through as written.
                                    c = c + System.Text.Encoding.UTF8.GetString(daten, Y, 1);
                                    d2++;
                                }
                                else
                                {
                                    if (d2 == 0) break;
                                    // Moves e forward by d2 - 1; with the loop's increment the
                                    // scan resumes d2 bytes after the marker. An empty text leaves
                                    // e unchanged.
                                    e = e + d2 - 1;
                                    break;
                                }
                            }
                            inhalt = c;
                        }

                        // inhalt IP
                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 75))
                        {
                            string c = "";
                            int d2 = 0;
                            // Type 75: same text reading as type 76, but the result goes to
                            // inhaltIP.
                            zeitstempelNMEA_letzter = zeitstempel;
                            zeitstempel = 0;

                            inhaltIP = "";
                            for (int Y = e + 11; Y < e + 150; Y++)
                            {
                                if (Y >= daten.Length) break;
                                if ((daten[Y] != 170) && (daten[Y] != 0) && (daten[Y] != 13))
                                {
                                    c = c + System.Text.Encoding.UTF8.GetString(daten, Y, 1);
                                    d2++;
                                }
                                else
                                {
                                    // Here e moves by d2 even when the text is empty, and the
                                    // loop's increment adds one more.
                                    e += d2;
                                    break;
                                }
                            }
                            inhaltIP = c;
                        }

                        // TAU Tracking DSN
                        // AA55 576A 2B90 adad CA08 0500 ded6 0a00 0000 0000  TAU Logger header
                        // B2a 2b41 b2ff b281 b2ff 0000 B-4F4F4F4F2E B2023F74183B 5d       TAU DSN ID
                        // B244FAB244B34f1044adB244faad1045FFFFB244ad27FF 17       TAU DSN Data


                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 87))

                        {
                            // Type 87: the device ID is "B-" followed by the five bytes at e+21 to
                            // e+25 as two-digit uppercase hex; the last such record in the file is
                            // the one returned as uniqueID.
                            Satconstellation = "B-";

                            Satconstellation += daten[e + 21].ToString("X2");            // DSN ID

                            Satconstellation += daten[e + 22].ToString("X2");
                            Satconstellation += daten[e + 23].ToString("X2");
                            Satconstellation += daten[e + 24].ToString("X2");
                            Satconstellation += daten[e + 25].ToString("X2");

                        }





                        // TAU Tracking DSN Data
                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 66))
                        {


                            // Type 66: IMU sample with the same six-byte timestamp layout as type
                            // 81, but no date is taken.
                            zeitstempelNMEA_letzter = zeitstempel;
                            zeitstempel = 0;
                            // Zeitstempel
                            for (int Y = e + 10; Y >= e + 5; Y--)
                            {
                                zeitstempel *= 256;
                                zeitstempel += daten[Y];
                            }

                            if (zeitstempelNMEA_erster < 10000000)  // ist für Erklärung des Skript GPSData (sieht sonst komisch aus)
                            {
                                zeitstempelNMEA_erster = zeitstempel; // summen Zeitstempel für Gültige Koordinaten
                            }

                            if (zeitstempelNMEA_letzter == 0)
                            {
                                zeitstempelNMEA_letzter = zeitstempel;
                            }

                            XimuValue = 0;
                            YimuValue = 0;
                            ZimuValue = 0;

                            // X, Y and Z are signed 16-bit values at e+11, e+13 and e+15.
                            var TAUvalues = BitConverter.ToInt16(daten, e + 11);
                            XimuValue = TAUvalues;
                            TAUvalues = BitConverter.ToInt16(daten, e + 13);
                            YimuValue = TAUvalues;
                            TAUvalues = BitConverter.ToInt16(daten, e + 15);
                            ZimuValue = TAUvalues;
                            TAUvalues = BitConverter.ToInt16(daten, e + 23);

                            // The shared tempDSN is filled and appended; Speed is the last
                            // accepted $PUBX speed, 999 before the first one.
                            form.tempDSN.timestamp = zeitstempel;
                            form.tempDSN.ValueX = XimuValue;
                            form.tempDSN.ValueY = YimuValue;
                            form.tempDSN.ValueZ = ZimuValue;


                            form.tempDSN.Speed = velocity;
                            form.DSNlist.Add(form.tempDSN);


                            try
                            {
                                if (form.IMUlongHisto != null && form.IMUlatHisto != null)
                                {
                                    // Bins X in tenths of g with an offset of 11, clamped to the
                                    // array, e.g. 0.25 g gives floor(13.5) = 13 and -1.2 g gives
                                    // -1, clamped to 0.
                                    int longhistindex = (int)Math.Floor(Form1.ConvertImuDigitalToG(XimuValue, false) * 10 + 11);
                                    if (longhistindex < 0)
                                        longhistindex = 0;
                                    if (longhistindex >= form.IMUlongHisto.Length)
                                        longhistindex = form.IMUlongHisto.Length - 1;
                                    // Interlocked increments keep the counts exact if the
                                    // histogram arrays are updated from more than one thread.
                                    System.Threading.Interlocked.Increment(ref form.IMUlongHisto[longhistindex]);

                                    int lathistindex = (int)Math.Floor(Form1.ConvertImuDigitalToG(YimuValue, false) * 10 + 11);
                                    if (lathistindex < 0)
                                        lathistindex = 0;
                                    if (lathistindex >= form.IMUlatHisto.Length)
                                        lathistindex = form.IMUlatHisto.Length - 1;
                                    System.Threading.Interlocked.Increment(ref form.IMUlatHisto[lathistindex]);

                                    double vertDsn = Form1.ConvertImuDigitalToG(ZimuValue, false);

                                    // Counts only samples that reached both histograms; with
                                    // either array null the sample is still in DSNlist but not
                                    // counted.
                                    imuValid++;
                                }
                            }
                            catch { }
                        } // DSN Data




                        // Scorpion TAU (79 pattern)
                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 79))
                        {
                            // Type 79: each record starts from a new PT1xpos with both
                            // temperatures NaN, so a type-79 sample carries only TempADC and a
                            // type-86 sample only TempMax.
                            form.tempPT1x = new PT1xpos();

                            form.tempPT1x.TempADC = double.NaN;
                            form.tempPT1x.TempMax = double.NaN;

                            zeitstempelNMEA_letzter = zeitstempel;
                            zeitstempel = 0;
                            for (int Y = e + 10; Y >= e + 5; Y--)
                            {
                                zeitstempel *= 256;
                                zeitstempel += daten[Y];
                            }

                            if (zeitstempelNMEA_erster < 10000000)
                            {
                                zeitstempelNMEA_erster = zeitstempel;
                            }

                            if (zeitstempelNMEA_letzter == 0)
                            {
                                zeitstempelNMEA_letzter = zeitstempel;
                            }

                            // Three signed 32-bit raw values follow the timestamp at e+11, e+15
                            // and e+19.
                            zeitstempelNMEA = BitConverter.ToInt32(daten, e + 11);
                            // ADC1 and ADC2 are the raw values scaled by 11.173194 / 2147483392.
                            form.tempPT1x.ADC1 = zeitstempelNMEA * 11.173194 / 2147483392L;

                            zeitstempelNMEA = 0;
                            zeitstempelNMEA = BitConverter.ToInt32(daten, e + 15);
                            form.tempPT1x.ADC2 = zeitstempelNMEA * 11.173194 / 2147483392L;

                            zeitstempelNMEA = 0;
                            zeitstempelNMEA = BitConverter.ToInt32(daten, e + 19);

                            // The third value is scaled to x = raw / 0.0001 / 2147483647 * 2 / 8;
                            // a raw value of 2147483647 gives x = 2500.
                            PT1xTMP36_Float = (float)((zeitstempelNMEA / 0.0001) / 2147483647L * 2 / 8);
                            PT1xTMP36_PT1000Float = PT1xTMP36_Float;
                            // Fifth-degree polynomial in x: -242.02 + 2.2228x + 0.0025859x² -
                            // 0.000004826x³ - 0.000000028183x⁴ + 0.00000000015243x⁵, with
                            // PT1xTMP36_PT1000Float holding the running power of x.
                            PT1xADCtemp = -242.02;
                            PT1xADCtemp += (2.2228 * PT1xTMP36_PT1000Float);
                            PT1xTMP36_PT1000Float *= PT1xTMP36_Float;
                            PT1xADCtemp += (0.0025859 * PT1xTMP36_PT1000Float);
                            PT1xTMP36_PT1000Float *= PT1xTMP36_Float;
                            PT1xADCtemp -= (0.000004826 * PT1xTMP36_PT1000Float);
                            PT1xTMP36_PT1000Float *= PT1xTMP36_Float;
                            PT1xADCtemp -= (0.000000028183 * PT1xTMP36_PT1000Float);
                            PT1xTMP36_PT1000Float *= PT1xTMP36_Float;
                            PT1xADCtemp += (0.00000000015243 * PT1xTMP36_PT1000Float);

                            form.tempPT1x.timestamp = zeitstempel;
                            form.tempPT1x.TempADC = PT1xADCtemp;

                            // PT1xStartRef is shared by types 79 and 86, so whichever record comes
                            // first starts the 30000 hold-off for both.
                            if (!PT1xStartRef.HasValue)
                            {
                                PT1xStartRef = zeitstempel + 30000;
                            }
                            // The sample is stored only after the hold-off and only if
                            // Form1.IsValidTemperatureValue accepts the result.
                            if (zeitstempel >= PT1xStartRef.Value && Form1.IsValidTemperatureValue(PT1xADCtemp))
                            {
                                form.PT1xposList.Add(form.tempPT1x);
                            }
                        } // Scorpion Temp 79

                        // Scorpion TAU (86 pattern)
                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 86))
                        {
                            // Type 86: a two-byte reading with a status bit instead of three
                            // 32-bit values.
                            form.tempPT1x = new PT1xpos();

                            form.tempPT1x.TempADC = double.NaN;
                            form.tempPT1x.TempMax = double.NaN;

                            zeitstempelNMEA_letzter = zeitstempel;
                            zeitstempel = 0;
                            for (int Y = e + 10; Y >= e + 5; Y--)
                            {
                                zeitstempel *= 256;
                                zeitstempel += daten[Y];
                            }

                            if (zeitstempelNMEA_erster < 10000000)
                            {
                                zeitstempelNMEA_erster = zeitstempel;
                            }

                            if (zeitstempelNMEA_letzter == 0)
                            {
                                zeitstempelNMEA_letzter = zeitstempel;
                            }

                            form.tempPT1x.timestamp = zeitstempel;

                            // Big-endian: e+11 is the high byte, e.g. 0x40 then 0x00 gives 16384.
                            PT1xMax = (UInt16)(daten[e + 11] << 8);
                            PT1xMax += daten[e + 12];  // byteswapped
                            // An odd value is counted as an error and yields no temperature or
                            // sample.
                            if ((PT1xMax & 1) == 1)
                            {
                                PT1xError++;
                            }
                            else
                            {
                                // Drops the status bit and scales by 403/32768, e.g. 16384 becomes
                                // 8192 and then 100.75, which the same polynomial turns into about
                                // 1.9.
                                PT1xMax >>= 1;
                                PT1xMaxFloat = PT1xMax;
                                PT1xMaxFloat *= (float)403.0; // Müssen das ,0 haben damit aus float
                                PT1xMaxFloat /= 32768;     // Müssen das ,0 haben damit aus float
                                PT1xTMP36_PT1000Float = PT1xMaxFloat;
                                PT1xADCtemp = -242.02;
                                PT1xADCtemp += (2.2228 * PT1xTMP36_PT1000Float);
                                PT1xTMP36_PT1000Float *= PT1xMaxFloat;
                                PT1xADCtemp += (0.0025859 * PT1xTMP36_PT1000Float);
                                PT1xTMP36_PT1000Float *= PT1xMaxFloat;
                                PT1xADCtemp -= (0.000004826 * PT1xTMP36_PT1000Float);
                                PT1xTMP36_PT1000Float *= PT1xMaxFloat;
                                PT1xADCtemp -= (0.000000028183 * PT1xTMP36_PT1000Float);
                                PT1xTMP36_PT1000Float *= PT1xMaxFloat;
                                PT1xADCtemp += (0.00000000015243 * PT1xTMP36_PT1000Float);


                                form.tempPT1x.TempMax = PT1xADCtemp;

                                if (!PT1xStartRef.HasValue)
                                {
                                    PT1xStartRef = zeitstempel + 30000;
                                }
                                if (zeitstempel >= PT1xStartRef.Value && Form1.IsValidTemperatureValue(PT1xADCtemp))
                                {
                                    form.PT1xposList.Add(form.tempPT1x);
                                }

                            }
                        }

                    
                        // PUBX Speed
                        if ((daten[e] == 170) && (daten[e + 1] == 85) && (daten[e + 2] == 68))
                        {
                            // Type 68: a $PUBX sentence as text at e+11, preceded by the usual
                            // six-byte timestamp.
                            string c = "";
                            int d2 = 0;
                            zeitstempelNMEA_letzter = zeitstempel;
                            zeitstempel = 0;

                            for (int Y = e + 10; Y >= e + 5; Y--)  // Zeitstempel einlesen
                            {
                                zeitstempel *= 256;
                                zeitstempel += daten[Y];
                            }

                            // Same text reading and scan advance as the type-76 block.
                            for (int Y = e + 11; Y < e + 150; Y++)  // Speedtext einlesen
                            {
                                if (Y >= daten.Length) break;
                                if ((daten[Y] != 170) && (daten[Y] != 0) && (daten[Y] != 13))
                                {
                                    c = c + System.Text.Encoding.UTF8.GetString(daten, Y, 1);
                                    d2++;
                                }
                                else
                                {
                                    if (d2 == 0) break;
                                    e = e + d2 - 1;
                                    break;
                                }
                            }

                            // Important!!!!!!!!!!!!!!!!!!!!!!
                            // Here intervenies the MDAT2000 chksum feature, please note that when the V3 device heavily struggels with insufficient storage, the chksum not showing.
                            // to not using chsum use the device with enough storage when it comes to file dumping.
                            if (!ImportHelper.HasValidNmeaChecksum(c))
                            {
                                // A sentence with a bad or missing checksum is dropped and the
                                // scan continues at the next byte.
                                continue;
                            }

                            // Fields are used by position: 3/4 latitude and hemisphere, 5/6
                            // longitude and hemisphere, 8 "NF" for no fix, 11 speed, 18 the count
                            // used for PT1Errormodes.
                            string[] daten1 = c.Split(',');


                            // Um IMR v2 und V3 Zeitstempel GPS-Daten zu Kalkulieren, die nichts mit der Uhr im Logger zu tun haben.
                            if ((daten1[0] == "$PUBX") && (daten1.Length == 21) && (daten1[8] != "NF"))  // Zeitstempel erfassung
                            {
                                // The first checksum-valid fix sets the start time only if no
                                // other record has already set it.
                                if (zeitstempelNMEA_erster == 0) zeitstempelNMEA_erster = zeitstempel;

                                if (zeitstempelNMEA_vorher == 0)
                                {
                                    zeitstempelNMEA_vorher = zeitstempel;
                                }
                                else
                                {
                                    if (zeitstempel >= zeitstempelNMEA_vorher)
                                    {
                                        // Intervals under 1000 feed the sample rate, e.g. ten
                                        // fixes 100 apart give nine intervals averaging 100 and a
                                        // rate of 1000 / 100 = 10.0.
                                        differenz = zeitstempel - zeitstempelNMEA_vorher;
                                        if (differenz < 1000)
                                        {
                                            zeitdifferenzNMEAcount++;
                                            zeitdifferenzNMEAsum += differenz;
                                        }
                                        else
                                        {
                                            // An interval of 1000 or more is counted and logged as
                                            // an error instead of being averaged.
                                            NMEAcount++;
                                            if (debugfile != null)
                                            {
                                                debugfile.WriteLine("ERR: \"Timestamp to large\" " + "$PUBX " + differenz.ToString() + "  " + zeitstempel.ToString("X") + "  " + c);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A backwards timestamp is logged and counted but never
                                        // averaged.
                                        differenz = zeitstempelNMEA_vorher - zeitstempel;
                                        if (debugfile != null)
                                        {
                                            debugfile.WriteLine("ERR: \"Timestamp reverse\" " + "$PUBX " + differenz.ToString() + "  " + zeitstempel.ToString("X") + "  " + c);
                                        }
                                        NMEAcount++;
                                    }

                                    // The reference moves on after every fix, including rejected
                                    // ones, so one gap or jump costs only one interval.
                                    zeitstempelNMEA_vorher = zeitstempel;
                                } // if

                            }

                            // Auswertung, mit IMR V2, und MDAT2000 und V3


                            if ((daten1.Count() == 21) && (daten1[0] == "$PUBX") && (daten1.Length == 21)) // 21 sind valide Koordinaten
                            {
                                try
                                {
                                    // Every 21-field $PUBX sentence is counted, with or without a
                                    // fix.
                                    GNSScount++;
                                    if (daten1[8] == "NF")
                                    {
                                        // No-fix sentences are counted and contribute no speed,
                                        // position or distance.
                                        GNSSnoFix++;
                                    }
                                    else
                                    {
                                        temp = 0;

                                        // Satellites Coords
                                        if (int.Parse(daten1[18]) >= 0 && int.Parse(daten1[18]) < PT1Errormodes.Length)
                                            PT1Errormodes[int.Parse(daten1[18])]++;
                                        else if (daten1.Length > 21 && int.Parse(daten1[21]) >= 0 && int.Parse(daten1[21]) < PT1Errormodes.Length)
                                            PT1Errormodes[int.Parse(daten1[21])]++; //Count Satellites or Mode

                                        string LatFormatFix = daten1[3];
                                        string LongFormatFix = daten1[5];

                                        if (form.CountryDecSign == ",")
                                        {
                                            speedtemp = Convert.ToDouble(daten1[11]) / 1000;  // km/h
                                        }
                                        else
                                        {
                                            speedtemp = Convert.ToDouble(daten1[11]);  // kn falscher IMR  hack
                                        }
                                        // ***********  For Velocity Graph, trusted speed up to 300 km/h

                                        if ((speedtemp >= 0) & (speedtemp <= 300))
                                        {
                                            // Only speeds from 0 to 300 feed the mean, maximum,
                                            // speed list and histogram; other values leave the
                                            // previous velocity in place.
                                            velocity = speedtemp;

                                            velocity_sum += velocity;
                                            velocitycount++; // for EMI
                                            // The speed list starts 30000 after the first accepted
                                            // speed; mean, maximum and histogram use every
                                            // accepted speed.
                                            if (!VxStartRef.HasValue)
                                            {
                                                VxStartRef = zeitstempel + 30000;
                                            }
                                            if (zeitstempel >= VxStartRef.Value)
                                            {
                                                VxPos speedpoint = new VxPos();
                                                speedpoint.timestamp = zeitstempel;
                                                speedpoint.Velocity = speedtemp;
                                                form.VxPosList.Add(speedpoint);
                                            }

                                            if (speedtemp > velocityMax)
                                                velocityMax = speedtemp;
                                            // Bins are 10 wide starting at 5, with 205 and above
                                            // in bin 20, e.g. 47 gives floor(4.2) = 4 and 3 gives
                                            // -1, raised to 0.
                                            int speedindex = (speedtemp >= 205)
                                                ? 20
                                                : (int)Math.Floor((speedtemp - 5) / 10);

                                            if (speedindex < 0) speedindex = 0;

                                            if (speedindex >= 0 && speedindex < form.SpeedHistogram.Length)
                                                form.SpeedHistogram[speedindex]++;
                                        }

                                        // ************************** Ende Velocity Graph     

                                        //**************************************** Coordinates Min
                                        string tempstring = daten1[3];

                                        // Latitude is ddmm.mmmm: "4807.0380" gives 48 + 7.038/60 =
                                        // 48.1173; "S" makes it negative.
                                        LatFormatFix = tempstring.Substring(0, 2);
                                        // The point is swapped for the culture's decimal sign so
                                        // Convert.ToSingle parses the minutes.
                                        temp = Convert.ToSingle((tempstring.Remove(0, 2)).Replace(".", form.CountryDecSign)) / 60;
                                        temp += Convert.ToSingle(LatFormatFix);
                                        if (daten1[4] == "S") temp *= -1;
                                        temp.ToString(); // GUI entfernt

                                        tempstring = daten1[5];
                                        // Longitude has three degree digits: "01131.000" gives 11
                                        // + 31/60 = 11.5167; "W" makes it negative.
                                        LongFormatFix = tempstring.Substring(0, 3);
                                        distanztemp = Convert.ToSingle((tempstring.Remove(0, 3)).Replace(".", form.CountryDecSign)) / 60;
                                        distanztemp += Convert.ToSingle(LongFormatFix);
                                        if (daten1[6] == "W") distanztemp *= -1;

                                        form.tempGPS.latpos = temp;
                                        form.tempGPS.lonpos = distanztemp;


                                        form.tempGPS.timestamp = zeitstempel;
                                        form.tempGPS.pubxRaw = c;
                                        form.tempGPS.name = filepath;
                                        form.tempGPS.disttohome = form.CalculateDistanceToHome(temp, distanztemp);

                                        if (latpos_vorher != 999)
                                        {
                                            // Adds the step from the previous fix; the total is
                                            // later divided by 1000 for display in kilometres.
                                            distancegap = form.CalculateDistance(latpos_vorher, longpos_vorher, temp, distanztemp);
                                            distanz += distancegap;
                                            form.tempGPS.distanceTo = distancegap;
                                        }
                                        else { form.tempGPS.distanceTo = 0; }

                                        // Steps longer than 28 are also summed as gap distance,
                                        // which lowers the quality score; they still count in the
                                        // total distance. On the first fix distancegap still holds
                                        // its previous value.
                                        if (distancegap > 28)
                                        {
                                            distancegapsum += distancegap;
                                        }
                                        latpos_vorher = temp;
                                        longpos_vorher = distanztemp;
                                        // tempGPS is shared form state that is refilled and
                                        // appended for every fix.
                                        form.GPSposList.Add(form.tempGPS);  // 1. File merken
                                    } // else no fix
                                }
                                catch (Exception)
                                {
                                    // A field that fails to parse drops this fix after it was
                                    // counted, and the scan moves to the next byte.
                                    continue;
                                }

                            } // 21 sind valide Koordiante

                        }//else

                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation must leave the loop, unlike other per-byte errors, which
                        // are ignored.
                        throw;
                    }
                    catch (Exception)
                    {
                    }
                } // for


                // Only the file numbered 1, the last one of a batch, gets the DSN post-processing;
                // it runs over the whole DSNlist, including entries from earlier files of the
                // batch.
                if (NumOfFile == 1)
                {
                    if (form.DSNlist.Count > 0)
                    {
                        for (int j = 0; j < form.DSNlist.Count; j++)
                        {
                            DSNEntry dsnEntry = form.DSNlist[j];
                            // The offset is averaged over samples whose speed is not between 5 and
                            // 300: standstill samples and those stamped 999 before the first
                            // speed.
                            if (!(dsnEntry.Speed > 5 && dsnEntry.Speed < 300))
                            {
                                dsnsum_x += dsnEntry.ValueX;
                                dsnsum_y += dsnEntry.ValueY;
                                dsncount++;
                            }
                        }
                    }

                    if (dsncount > 0)
                    {
                        // Mean X and Y at standstill are used as the zero point, e.g. a standstill
                        // mean X of 120 is subtracted from every X.
                        meandsn = dsnsum_x / dsncount;
                        meandsn1 = dsnsum_y / dsncount;

                        for (int j = 0; j < form.DSNlist.Count; j++)
                        {
                            DSNEntry dsnEntry = form.DSNlist[j];
                            dsnEntry.ValueX = dsnEntry.ValueX - meandsn;
                            dsnEntry.ValueY = dsnEntry.ValueY - meandsn1;
                            // The horizontal magnitude of the corrected X and Y is converted with
                            // ConvertImuDigitalToG.
                            dsnEntry.DSNvalue = Form1.ConvertImuDigitalToG(Math.Sqrt(dsnEntry.ValueX * dsnEntry.ValueX + dsnEntry.ValueY * dsnEntry.ValueY), false);

                            // Only speeds between 5 and 300 count, so samples stamped 999 before
                            // the first speed are left out.
                            if (dsnEntry.Speed > 5 && dsnEntry.Speed < 300)
                            {
                                mydsnsum += dsnEntry.DSNvalue;
                                mydsnsum1++;
                            }
                            // The changed entry is written back into the list at the same index.
                            form.DSNlist[j] = dsnEntry;
                        }
                    }
                    else
                    {
                        // Without standstill samples the raw X and Y are used without an offset.
                        for (int j = 0; j < form.DSNlist.Count; j++)
                        {
                            DSNEntry dsnEntry = form.DSNlist[j];
                            dsnEntry.DSNvalue = Form1.ConvertImuDigitalToG(Math.Sqrt(dsnEntry.ValueX * dsnEntry.ValueX + dsnEntry.ValueY * dsnEntry.ValueY), false);

                            if (dsnEntry.Speed > 5)
                            {
                                mydsnsum += dsnEntry.DSNvalue;
                                mydsnsum1++;
                            }
                            form.DSNlist[j] = dsnEntry;
                        }
                    }


                    // The mean is scaled by 1000, e.g. a mean of 0.035 becomes 35.00 in the
                    // returned N2 string.
                    if (mydsnsum1 > 0)
                        meanDSNperMeter = (mydsnsum / mydsnsum1) * 1000;
                    else
                        meanDSNperMeter = 0;
                }

                if (hintergrund)
                {
                    form.GPScounts.Text = GNSScount.ToString("N0");
                    form.GPScountNoFix.Text = GNSSnoFix.ToString("N0");
                    form.GNSSdistance.Text = (distanz / 1000).ToString("N1");
                    form.GNSSgap.Text = distancegapsum.ToString("N0");

                    // Score = (distance - gap distance) * 100 / distance, e.g. 10,000 with 500 in
                    // gaps gives 95 and Pass; with zero distance the division gives NaN, which is
                    // not above 90, so the result is Fail.
                    temp = distanz - distancegapsum;
                    temp *= 100;
                    temp /= distanz;

                    form.QSscore.Text = temp.ToString("N0");
                    if (temp > 90)
                    {
                        form.QSPass.Text = "Pass";
                        form.QSPass.BackColor = Color.Green;

                    }
                    else
                    {
                        form.QSPass.Text = "Fail";
                        form.QSPass.BackColor = Color.MistyRose;
                    }

                    // TempMax samples from type-86 records take precedence; TempADC is used only
                    // when no valid TempMax exists. The list may include samples from earlier
                    // files.
                    var PT1maxSamples = form.PT1xposList.Select(sample => sample.TempMax).Where(Form1.IsValidTemperatureValue).ToList();
                    var PT1tempSamples = PT1maxSamples.Count > 0
                        ? PT1maxSamples
                        : form.PT1xposList.Select(sample => sample.TempADC).Where(Form1.IsValidTemperatureValue).ToList();
                    PT1xCount = PT1tempSamples.Count;
                    PT1xAverage = (PT1xCount > 0) ? PT1tempSamples.Average() : 0;
                    // An average is shown only with more than 5 samples.
                    if (PT1xCount > 5)
                    {
                        form.PT1average.Text = PT1xAverage.ToString("F1");
                    }
                    else
                    {
                        form.PT1average.Text = "-/-";
                    }
                    form.PT1xCounts.Text = PT1xCount.ToString("N0");
                    form.PT1xError.Text = PT1xError.ToString("N0");

                    form.IMUcounts.Text = imuValid.ToString("N0");
                    if (GPSVersion == 0)
                    {
                        form.LoggerFWVersion.Text = "no version info found";
                    }
                    else
                    {
                        form.LoggerFWVersion.Text = GPSVersion.ToString("F2");
                    }

                }

                // Mean over all accepted speeds, or 0 when none were accepted.
                if (velocitycount > 0)
                {
                    velocity_sum = velocity_sum / velocitycount;
                }
                else
                {
                    velocity_sum = 0;

                }
                if (hintergrund)
                {
                    form.SpeedVMax.Text = velocityMax.ToString("N1");
                    form.SpeedVMean.Text = velocity_sum.ToString("N1");
                }

                // The sample rate is 1000 divided by the mean accepted $PUBX interval; with no
                // intervals it is "0.0".
                if (zeitdifferenzNMEAcount > 0)
                {
                    ydouble = (double)zeitdifferenzNMEAsum / (double)zeitdifferenzNMEAcount;
                }
                else
                {
                    ydouble = 0;
                }

                string aufnahmedatumcheck = "0.0";
                if (ydouble > 0)
                {
                    aufnahmedatumcheck = (1000 / ydouble).ToString("F1");
                }
                else
                {
                    aufnahmedatumcheck = "0.0";
                }

                if (debugfile != null)
                {
                    debugfile.Close();
                    debugfile.Dispose();
                }

                // Sets the progress bar to full, and the return that follows reads the speed
                // values back from the labels, which keep their old text when hintergrund is
                // false.
                form.progressBar1.Value = (int)(size / (1024 * 1024));
                form.SetExportProgressValue(form.progressBar1.Value);

                // Variablen bersetzung
                return (inhalt, (distanz / 1000).ToString("N0"), inhaltIP, form.SpeedVMean.Text, form.SpeedVMax.Text, aufnahmedatum, aufnahmedatumcheck, ((meanDSNperMeter).ToString("N2"), Satconstellation));
            }
            catch (OperationCanceledException)
            {
                // On cancellation the debug file is closed before rethrowing, so the caller sees
                // the cancellation.
                if (debugfile != null)
                {
                    debugfile.Close();
                    debugfile.Dispose();
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is shown to the user and turned into placeholder results
                // instead of being thrown.
                MessageBox.Show("Fehler beim Laden der letzten Datei: " + ex.Message + " in line " + ex.StackTrace, "Fehler");
                inhalt = "Error";
                distanz = 0;
                inhaltIP = "none";
                if (debugfile != null)
                {
                    debugfile.Close();
                    debugfile.Dispose();
                }
                // Placeholder tuple: "Error", zero distance, "none", zero speeds, a fixed date,
                // empty rate and "N/V" as device ID.
                return (inhalt, (distanz / 1000).ToString("N0"), inhaltIP, "0", "0", "01.01.2000", "", ("0", "N/V"));
            }
        } // ImportConti40 (...)




    }
}
