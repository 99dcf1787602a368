/*
 * Reads a whole GNSS log file into memory and makes two passes over its bytes. The first pass only
 * looks for the first valid "$GNZDA" sentence to get the date. The second pass collects a device
 * identifier from a binary header and parses every valid 21-field "$PUBX" sentence into
 * timestamps, speeds, positions and distances, which go into lists and histograms held on the
 * form. After both passes it works out mean and maximum speed, the sample rate, the off-corridor
 * distance and a pass/fail score. It writes these to the form's labels only for the first file of
 * a fast-graph import, or for any import outside fast-graph mode, and returns a summary tuple to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Diagnostics;
using System.Xml.Linq;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Globalization;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;

namespace PelvaNix
{
    public static class ImportGPStxt
    {
        /// <summary>
        /// Returns a summary tuple of file number, distance in km, file name, mean speed, maximum
        /// speed, date, sample rate in Hz and a nested pair of rate and device identifier.
        /// Cancellation is rethrown as OperationCanceledException; any other exception shows a
        /// message box and returns a placeholder tuple instead.
        /// </summary>
        public static (string, string, string, string, string, string,string,
            (string, string)) ImportRawTXT(this Form1 form, string filepath, int NumOfFile)
        {
            // Holds the entire file, so memory use grows with file size; both scan loops index
            // into this one array.
            byte[] fileBytes;
            ulong gpsTime = 0,
                gpsTime0=0,
                gpsTimeSum=0,
                gpsTimeCount=0,
                gpsDelta=0,
                gpsTimeStartOfTest=0;
            // LatPos0 and LonPos0 start at 999, a value no real latitude can take, so the distance
            // step can tell that no earlier position exists yet.
            double gpsRate = 0,
                gpsTimeSumGD = 0,
                GPSgap = 0,
                GPSdist = 0,
                LatPos0 = 999.0,
                LonPos0 = 999.0,
                velocity;
            string dummy,
                fileNo = "",
                fileName = "",
                GPSdate="2000.01.01",
                GPStime = "12:00:00",
                NMEAstring;
            int datagps = 0,
                nosatfix = 0;
            double sumV = 0,
                maxV = 0;
            int timeCount=0;
            string imeiString = "";

            // True outside fast-graph import or for file number 1 or lower; only then are the
            // summary labels overwritten, so later files in a batch leave the first file's figures
            // on screen.
            bool isFirstFile = !form.IsFastGraphImportActive || NumOfFile <= 1;
            // Set from the first fixed sample's time; samples with an earlier timestamp are then
            // kept out of VxPosList.
            ulong? firstTimestamp = null;
            double latSum = 0,
                lonSum = 0;
            int geoCount = 0;

            try
            {
                FileInfo x = new FileInfo(filepath);
                long filesize = x.Length;
                // The progress bar counts whole MiB, so a file under 1 MiB gives a maximum of 0;
                // the updates in the second loop use the same MiB scale.
                form.progressBar1.Maximum = (int)(filesize / 1024 / 1024);
                form.SetExportProgressMaximum(form.progressBar1.Maximum);

                fileBytes = File.ReadAllBytes(filepath);

                // Locate "$GNZDA" and read the date
                for (int i = 0; i < fileBytes.Length - 1; i++)
                {
                    // Keep the UI responsive every 16 MiB of data
                    if ((i % 0x1000000) == 0)
                    {
                        Application.DoEvents();
                        if (form.ShouldStopDataScan())
                        {
                            throw new OperationCanceledException("Export cancelled.");
                        }
                    }

                    // get char string
                    if (fileBytes[i] == 0x24)//NMEA string?
                    {
                        // Scans forward from just after '$' to the next CR LF pair; if no pair is
                        // found, j stops at the last index and that final byte is left out of the
                        // sentence.
                        int j = i + 1;
                        for (; j + 1 < fileBytes.Length; j++)
                        {
                            if (fileBytes[j] == 0x0d && fileBytes[j + 1] == 0x0a)
                                break;
                        }
                        // The length runs from '$' up to but not including the CR, so the
                        // extracted text has no line terminator.
                        int nmeaLen = j - i;
                        if (nmeaLen > 0)
                        {
                            NMEAstring = Encoding.UTF8.GetString(fileBytes, i, nmeaLen);

                            if (ImportHelper.HasValidNmeaChecksum(NMEAstring))
                            {
                            string[] elementarray = NMEAstring.Split(new char[] { ',' });

                            // NMEA ZDA carries day, month and year in fields 2, 3 and 4, which are
                            // rearranged here into the yyyy.MM.dd form that the PUBX time parsing
                            // expects; the break keeps only the first valid ZDA.
                            if (elementarray[0] == "$GNZDA" && elementarray.Length == 7)
                            {
                                try
                                {
                                    GPSdate = $"{elementarray[4]}.{elementarray[3]}.{elementarray[2]}";
                                    break;
                                }
                                catch (Exception)
                                {
                                }
                            }
                            }
                        }
                    }
                }

                // Locate "$PUBX" and return RAW string
                for (int i = 0; i < fileBytes.Length - 1; i++)
                {
                    // Update the progress every 4 MiB of data
                    if ((i % 0x400000) == 0x00)
                    {
                        // Same MiB scale as the maximum set above, so the bar reaches its maximum
                        // only after the loop ends.
                        form.progressBar1.Value = (int)(i / 1024 / 1024);
                        form.SetExportProgressValue(form.progressBar1.Value);
                        if (!form.IsFastGraphImportActive)
                        {
                            form.GPScounts.Text = datagps.ToString("N0");
                            form.GPScountNoFix.Text = nosatfix.ToString("N0");
                        }
                    }
                    // In fast-graph mode the message pump runs every 16 MiB; the stop check below
                    // still runs on every byte index.
                    if (form.IsFastGraphImportActive && (i % 16777216) == 0)
                        Application.DoEvents();
                    if (form.ShouldStopDataScan())
                    {
                        throw new OperationCanceledException("Export cancelled.");
                    }

                    //search also for IMEI!!!
                    if (i + 13 < fileBytes.Length &&
                    fileBytes[i] == 0xb5 && fileBytes[i + 1] == 0x62 && fileBytes[i + 2] == 0x27 && fileBytes[i + 3] == 0x03 && fileBytes[i + 4] == 0x09)
                    {
                        // A five-byte header pattern marks an identifier record; the five bytes at
                        // offsets 10 to 14 are written as ten hex digits after "B-". A later match
                        // overwrites an earlier one.
                        StringBuilder idBuilder = new System.Text.StringBuilder();
                        idBuilder.Append("B-");
                        // The j < fileBytes.Length bound keeps the loop inside the array when a
                        // record is cut short near the end of the file, since the outer check only
                        // guarantees up to offset 13.
                        for (int j=i+10; j < i + 15 && j < fileBytes.Length; j++)
                        { 
                            idBuilder.Append(fileBytes[j].ToString("X2")); 
                        }
                        imeiString = idBuilder.ToString();
                    }

                    // get char string
                    else if (fileBytes[i] == 0x24)//NMEA string?
                    {
                        int j = i + 1;
                        for (; j + 1 < fileBytes.Length; j++)
                        {
                            if (fileBytes[j] == 0x0d && fileBytes[j + 1] == 0x0a)
                                break;
                        }
                        int nmeaLen = j - i;
                        if (nmeaLen > 0)
                        {
                            NMEAstring = Encoding.UTF8.GetString(fileBytes, i, nmeaLen);
                            // Moves i onto the CR; the loop's i++ then lands on the LF, so bytes
                            // inside a sentence are never rescanned for '$' or the header pattern.
                            i = j; // advance outer loop past this NMEA line
                            if (ImportHelper.HasValidNmeaChecksum(NMEAstring))
                            {
                            string[] elementarray = NMEAstring.Split(new char[] { ',' });

                                // Only PUBX lines with exactly 21 comma-separated fields are
                                // parsed; the field indexes below assume that layout.
                                if (elementarray.Count() == 21 && elementarray[0] == "$PUBX")
                                {

                                    try
                                    {
                                        datagps++;

                                        //accumulate data
                                        if (elementarray[8] == "NF")
                                        {
                                            // Lines marked "NF" only raise the no-fix count and
                                            // add no position, speed or timing data.
                                            nosatfix++;
                                        }
                                        else
                                        {

                                            // If the time field is short or the date text fails to
                                            // parse, gpsTime keeps the previous sample's value and
                                            // the rest of this line is still processed with that
                                            // time.
                                            if (!string.IsNullOrWhiteSpace(elementarray[2]) &&
    elementarray[2].Length >= 6 &&
    DateTime.TryParseExact(GPSdate, "yyyy.MM.dd", CultureInfo.InvariantCulture,
                           DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsedDate))
                                            {
                                                // The time field is hhmmss with optional decimals,
                                                // for example "083015.50" gives 8, 30 and 15.
                                                int hh = int.Parse(elementarray[2].Substring(0, 2));
                                                int mm = int.Parse(elementarray[2].Substring(2, 2));
                                                int ss = int.Parse(elementarray[2].Substring(4, 2));

                                                int ms = 0;
                                                GPStime = $"{hh:D2}:{mm:D2}:{ss:D2}";
                                                int dotIndex = elementarray[2].IndexOf('.');
                                                if (dotIndex >= 0 && dotIndex + 1 < elementarray[2].Length)
                                                {
                                                    // Continuing the example, "50" becomes "500", so ms
                                                    // is 500; "083015" with no dot leaves ms at 0.
                                                    string frac = elementarray[2].Substring(dotIndex + 1);
                                                    // only take first 3 digits = milliseconds
                                                    if (frac.Length > 3) frac = frac.Substring(0, 3);
                                                    frac = frac.PadRight(3, '0'); // pad to 3 digits
                                                    int.TryParse(frac, out ms);
                                                }

                                                // Build full UTC timestamp at millisecond resolution
                                                gpsTime = (ulong)new DateTimeOffset(new DateTime(parsedDate.Year, parsedDate.Month, parsedDate.Day, hh, mm, ss, ms, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                                            }


                                            //timemeasurement part
                                            if (gpsTimeStartOfTest == 0)
                                            {
                                                // Records the first timestamp seen, used later for
                                                // the test duration.
                                                gpsTimeStartOfTest = gpsTime;
                                            }


                                            // On the first fixed sample the previous time is set
                                            // equal to the current one, so the first interval is
                                            // 0.
                                            if (gpsTime0 == 0)
                                            {
                                                gpsTime0 = gpsTime;
                                                gpsDelta = 0; 
                                            }
                                            // Only forward steps update gpsTime0; after a backward
                                            // jump, the next interval is still measured from the
                                            // latest, larger time.
                                            if (gpsTime >= gpsTime0)
                                            {
                                                gpsDelta = gpsTime - gpsTime0;
                                                form.tempGPS.deltatime = gpsDelta;
                                                // Intervals of one second or more are left out of
                                                // the rate average, so gaps in reception do not
                                                // lower it; 200 ms steps give a mean of 200 and a
                                                // rate of 5.0 Hz.
                                                if (gpsDelta < 1000)//only valid gps data
                                                {
                                                    gpsTimeCount++;
                                                    gpsTimeSum += gpsDelta;
                                                }
                                                gpsTime0 = gpsTime;
                                            }
                                            else
                                            {
                                                // The backward gap is computed but not written to
                                                // tempGPS or added to the sums.
                                                gpsDelta = gpsTime0 - gpsTime;
                                            }

                                            int satnum = 0;
                                            // Field 18 is the satellite count; a value that does
                                            // not parse falls back to 0 and is counted in bin 0.
                                            if (int.TryParse(elementarray[18], out int result))
                                            {
                                                satnum = result;
                                            }
                                            if (satnum >= 0 && satnum < form.NumOfSat.Length)///messages can change
                                            {
                                                form.NumOfSat[satnum]++;
                                            }
                                            else 
                                            {
                                                // Counts too large for the histogram, or negative
                                                // ones, all go into the last bin.
                                                form.NumOfSat[form.NumOfSat.Length - 1]++;
                                            }

                                            // When the form's decimal sign is a comma, the parsed
                                            // speed is divided by 1000 before use.
                                            if (form.CountryDecSign == ",")
                                            {
                                                velocity = Convert.ToDouble(elementarray[11]) / 1000.0;
                                            }
                                            else
                                            {
                                                velocity = Convert.ToDouble(elementarray[11]);
                                            }
                                            // Running total for the mean speed; timeCount below is
                                            // its divisor.
                                            sumV += velocity;

                                            timeCount++;

                                            if (!firstTimestamp.HasValue)
                                                firstTimestamp = gpsTime;

                                            // Vx-Auswertung logging
                                            if (gpsTime >= firstTimestamp.Value)
                                            {
                                                // Each entry pairs a timestamp with a speed, to be
                                                // used by later analysis.
                                                var position = new VxPos
                                                {
                                                    timestamp = gpsTime,

                                                    Velocity = velocity,
                                                };
                                                form.VxPosList.Add(position);
                                            }

                                            if (velocity > maxV)
                                            {
                                                maxV = velocity;
                                            }
                                            int speedHist;
                                            if (velocity < 205)
                                            {
                                                // Bins are 10 wide and offset by 5: a speed of 27
                                                // gives floor(2.2) = 2, a speed of 3 gives -1, which
                                                // is clamped to 0 below, and anything from 205 up
                                                // goes to bin 20.
                                                speedHist = (int)Math.Floor((velocity - 5) / 10);
                                            }
                                            else
                                            {
                                                speedHist = 20;
                                            }
                                            // Folds all speeds under 15 into bin 0; the length
                                            // check after it guards against a histogram shorter
                                            // than 21 bins.
                                            if (speedHist < 0) speedHist = 0;

                                            if (speedHist >= 0 && speedHist < form.SpeedHistogram.Length)
                                                form.SpeedHistogram[speedHist] += 1;

                                            string LatPos;
                                            string LonPos;
                                            double latpos;
                                            double lonpos;

                                            // Latitude comes as ddmm.mmmm: "4807.0380" splits into
                                            // 48 degrees plus 07.0380 / 60, giving about 48.1173;
                                            // "S" makes it negative.
                                            LatPos = elementarray[3];
                                            dummy = LatPos.Substring(0, 2);
                                            // The dot is swapped for the form's decimal sign
                                            // before converting, and the value passes through
                                            // single (float) precision.
                                            latpos = Convert.ToSingle(LatPos.Remove(0, 2).Replace(".", form.CountryDecSign)) / (float)60.0;
                                            latpos += Convert.ToSingle(dummy);
                                            if (elementarray[4] == "S") latpos *= -1.0;
                                            LonPos = elementarray[5];
                                            // Longitude uses three degree digits (dddmm.mmmm), and
                                            // "W" makes it negative.
                                            dummy = LonPos.Substring(0, 3);
                                            lonpos = Convert.ToSingle(LonPos.Remove(0, 3).Replace(".", form.CountryDecSign)) / (float)60.0;
                                            lonpos += Convert.ToSingle(dummy);
                                            if (elementarray[6] == "W") lonpos *= -1.0;

                                            // These sums feed the centre point shown for static
                                            // measurements.
                                            latSum += latpos;
                                            lonSum += lonpos;
                                            geoCount++;

                                            form.tempGPS.latpos = latpos;
                                            form.tempGPS.lonpos = lonpos;
                                            form.tempGPS.timestamp = gpsTime;
                                            form.tempGPS.pubxRaw = NMEAstring;
                                            form.tempGPS.numSats = satnum;
                                            // tempGPS is a form field that is filled in field by
                                            // field here and then added to GPSposList once the
                                            // distance and name are set.
                                            form.tempGPS.fixok = true;

                                            //calculate distances between measured positions
                                            double distanceTo = 0;
                                            // The 999 start value means the first fixed sample
                                            // adds no distance; each later sample adds the step
                                            // from the one before it.
                                            if (LatPos0 != 999)
                                            {
                                                distanceTo = form.CalculateDistance(LatPos0, LonPos0, latpos, lonpos);
                                                GPSdist += distanceTo;
                                                form.tempGPS.distanceTo = distanceTo;
                                            }
                                            else
                                            { form.tempGPS.distanceTo = 0; }

                                            //count distance off-track when corridor (28m) is left
                                            if (distanceTo > 28)
                                            {
                                                // Only steps longer than 28 count as off-corridor; a
                                                // step of exactly 28 still counts as on-track.
                                                GPSgap += distanceTo;
                                            }

                                            // If an exception occurs earlier in this block, these
                                            // stay unchanged and the next step is measured from
                                            // the last good position. Counters already raised on
                                            // that line, such as datagps or the satellite bin, are
                                            // not rolled back.
                                            LatPos0 = latpos; //store as start for next iteration
                                            LonPos0 = lonpos;

                                            form.tempGPS.name = filepath;
                                            //logging of the positions
                                            form.GPSposList.Add(form.tempGPS);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }

                                }

                                    // A ZDA found during the main pass updates the date used by
                                    // the PUBX lines that follow it, so timestamps keep the right
                                    // day if the date changes partway through the log.
                                    if (elementarray[0] == "$GNZDA" && elementarray.Length == 7)
                                    {
                                    try
                                    {
                                        GPSdate = $"{elementarray[4]}.{elementarray[3]}.{elementarray[2]}";
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                }

                // All label updates below are skipped for later files of a fast-graph import,
                // though the lists and histograms on the form still grow.
                if (isFirstFile)
                {
                    form.GNSSdistance.Text = (GPSdist / 1000).ToString("N1");

                    form.GNSSgap.Text = (GPSgap).ToString("N0");


                    // Score is the percentage of distance covered in on-corridor steps: 1000 in
                    // total with 50 off-corridor gives 95, which passes; a score of exactly 90
                    // fails.
                    var QSscore = GPSdist > 0 ? ((GPSdist - GPSgap) * 100) / GPSdist : 0;
                    form.QSscore.Text = QSscore.ToString("N0");
                    if (QSscore > 90)
                    {
                        form.QSPass.Text = "Pass";
                        form.QSPass.BackColor = Color.Green;
                    }
                    else
                    {
                        form.QSPass.Text = "Fail";
                        form.QSPass.BackColor = Color.MistyRose;
                    }
                }

                // Forces the bar to its maximum, because the last update inside the loop can be
                // below it.
                form.progressBar1.Value = (int)(filesize / 1024 / 1024);
                form.SetExportProgressValue(form.progressBar1.Value);

                if (timeCount > 0)
                {
                    // sumV changes here from a total into the mean; with no fixed samples it is
                    // set to 0.
                    sumV = sumV / timeCount;
                    if (isFirstFile) form.SpeedVMean.Text = sumV.ToString("N1");
                }
                else
                {
                    sumV = 0;
                    if (isFirstFile) form.SpeedVMean.Text = "0";
                }
                if (isFirstFile) form.SpeedVMax.Text = maxV.ToString("N1");

                if (gpsTimeCount > 0)
                {
                    // Mean interval in ms over the intervals kept above, rounded to one decimal.
                    gpsTimeSumGD = Math.Round((double)gpsTimeSum / (double)gpsTimeCount, 1);
                }
                else
                {
                    gpsTimeSumGD = 0;
                }
                // Converts the mean interval to Hz, for example 1000 / 200 = 5.0; with no valid
                // intervals the text is "0.0".
                string gpsRateStr = gpsTimeSumGD > 0 ? (1000 / (double)gpsTimeSumGD).ToString("F1") : "0.0";

                if (isFirstFile)
                {
                    form.GPScounts.Text = datagps.ToString("N0");
                    form.GPScountNoFix.Text = nosatfix.ToString("N0");
                    // Estimates the time without a fix as the no-fix line count times the mean
                    // interval, for example 50 lines at 200 ms give 10.0 s.
                    form.TimeToFix.Text = (nosatfix * gpsTimeSumGD / 1000).ToString("F1") + " s";
                    form.gpsrateHz.Text = gpsRateStr + " Hz";

                    form.testdate.Text = GPSdate;
                    form.testtime.Text = GPStime;
                    // Last timestamp minus the first, in minutes: 90000 ms shows as 1.5 min.
                    form.testduration.Text = (gpsTime >= gpsTimeStartOfTest ? (gpsTime - gpsTimeStartOfTest) / 1000.0 / 60.0 : 0).ToString("N1") + " min";

                    form.centerLAT.Text = "-/-";
                    form.centerLON.Text = "-/-";
                    if (form.GPSposList.Count > 0)
                    {
                        double satSum = 0;
                        // Averages over every entry in GPSposList, which this method appends to
                        // but does not clear.
                        foreach (GPSpos pos in form.GPSposList)
                            satSum += pos.numSats;
                        form.AverSat.Text = (satSum / form.GPSposList.Count).ToString("N1");
                    }
                    else
                    {
                        form.AverSat.Text = "-/-";
                    }

                    // The measurement type comes only from the file path; a path containing both
                    // "Stat" and "Dyn" runs both blocks.
                    if (filepath.Contains("Stat")) //static measurement?
                    {
                        form.staticcal.Checked = true;
                        form.dynamiccal.Checked = false;

                        //add to the table
                        form.button6.Enabled = true;
                        form.button7.Enabled = false;
                        if (geoCount > 0)
                        {
                            // The centre is the plain arithmetic mean of all fixed positions in
                            // this file.
                            form.centerLAT.Text = (latSum / geoCount).ToString("N6");
                            form.centerLON.Text = (lonSum / geoCount).ToString("N6");
                        }
                        else
                        {
                            form.centerLAT.Text = "-/-";
                            form.centerLON.Text = "-/-";
                        }
                    }
                    // For each reference point, finds the nearest measured point; the largest of
                    // these nearest distances becomes the maximum gap and their mean the average
                    // gap. The work grows with reference count times measured count.
                    if (filepath.Contains("Dyn")) // dynamic measurement?
                    {
                        double gd_sum = 0;
                        int gd_count = 0;
                        form.staticcal.Checked = false;
                        form.dynamiccal.Checked = true;

                        //add to the table
                        form.button6.Enabled = false;
                        form.button7.Enabled = true;

                        // Rebuilds the working reference list from GPSposRef2 each time, so
                        // distances from an earlier run are replaced.
                        form.GPSposRef.Clear();
                        if (form.GPSposRef2.Count > 0)
                        {
                            form.GPSposRef.AddRange(form.GPSposRef2);
                        }
                        if (form.GPSposRef.Count > 0 && form.GPSposList.Count > 0)
                        {
                            double gd_max = 0;
                            for (int i = 0; i < form.GPSposRef.Count; i++)
                            {
                                GPSpos refPos = form.GPSposRef[i];
                                double minDist = double.MaxValue;
                                foreach (GPSpos measPos in form.GPSposList)
                                {
                                    double d = form.CalculateDistance(refPos.latpos, refPos.lonpos, measPos.latpos, measPos.lonpos);
                                    if (d < minDist) minDist = d;
                                }
                                // Each updated reference entry is written back into the list by
                                // index.
                                refPos.disttohome = minDist == double.MaxValue ? 0 : minDist;
                                form.GPSposRef[i] = refPos;
                                if (minDist > gd_max) gd_max = minDist;
                                gd_sum += refPos.disttohome;
                                gd_count++;
                            }
                            form.DynMaxGap.Text = gd_max.ToString("N1");
                        }
                        // Written even when there are no reference points or positions, showing
                        // "0.0"; DynMaxGap then keeps its earlier text.
                        form.AverGap.Text = gd_count > 0 ? (gd_sum / gd_count).ToString("N1") : "0.0";
                    }

                    //display of the traveled path
                    form.DynTravelDist.Text = GPSdist.ToString("N0");
                }

                // Mean and maximum speed are read back from the labels, so for later files of a
                // fast-graph import they return the first file's values.
                return (fileNo,
                    (GPSdist / 1000).ToString("N0"),
                    fileName,
                    form.SpeedVMean.Text,
                    form.SpeedVMax.Text,
                    GPSdate,
                    gpsRateStr,
                    (gpsRate.ToString("N2"), imeiString));
            }
            catch (OperationCanceledException)
            {
                // Lets cancellation reach the caller, while the general handler below would turn
                // it into a message box.
                throw;
            }
            catch (Exception ex)
            {

                // The message includes the stack trace text as well as the error message.
                MessageBox.Show("Fehler beim Laden der letzten Datei: " + ex.Message + " in line " + ex.StackTrace, "Fehler");
                fileNo = "Error";
                GPSdist = 0.0;
                fileName = "none";
                var dummy1 = "0";
                var dummy2 = "0";
                GPSdate = "01.01.2000";
                var dummy3 = "";

                // Placeholder results let the caller carry on; "N/V" takes the place of the device
                // identifier.
                return (fileNo, (GPSdist / 1000).ToString("N0"),
                    fileName, dummy1, dummy2, GPSdate, dummy3, ("0", "N/V"));
            }
        }
    }
}
