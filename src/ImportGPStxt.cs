/*
 * Scans a receiver log file twice to produce summary statistics for the analysis form. The first
 * pass searches the raw bytes for the first checksum-valid ZDA sentence and takes the test date
 * from it. The second pass walks every byte. It picks up a binary frame marked by the bytes 0xB5
 * 0x62 and parses each checksum-valid PUBX sentence into a fix record, and it appends these
 * records to form.GPSposList and form.VxPosList while it accumulates distance, gap, speed and
 * timing totals. After the scan, the totals are written to the form's labels, and path keywords
 * select either the static centre point or the dynamic comparison against form.GPSposRef2.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Collections.Generic;

namespace PelvaNix
{
    public static class ImportGPStxt
    {
        /// <summary>
        /// Returns display strings instead of numbers. The nested tuple carries the rate in Hz, a
        /// second timing string and the last hex signature taken from the binary frame. Reading and
        /// parsing errors other than cancellation are caught at the end of the method, which then
        /// returns a fixed fallback tuple instead of throwing.
        /// </summary>
        public static (string deviceName, string distanceKm, string displayMode, string vehicleId,
                       string speedAvg, string speedMax, string testDate, (string gpsRate, string meanFixInterval, string receiverId))
                   ImportRawTXT(this Form1 form, string filepath, int NumOfFile)
        {

            byte[] RAWTXT_File;
            int i;
            // Receives the millisecond Unix time of the latest PUBX fix. After the scan it also
            // gives the end point of the test duration.
            ulong gpsTimestamp_new = 0;
            ulong gpsTimestamp_old = 0;  //guarantee that the old timestamp will be replaced without loosing delta time at the begin -> will be zero
            // Together with count_deltatime, holds only the intervals under 1000 ms. Their average
            // later gives the update rate.
            ulong sum_deltatime = 0;
            ulong count_deltatime = 0;
            ulong avdeltatime = 0;
            ulong stdtimerange = 0;
            // The timestamp of the first fix; the duration is worked out from it after the scan.
            ulong firstFixTimestamp = 0;
            double avdeltat = 0;
            string sensormodel = "";
            string displaymode = "";
            string testdate = "2000.01.01";
            string testtime = "12:00:00";
            int number_of_fixes = 0;
            int number_of_nofixes = 0;
            double totaldistance = 0;
            double fixSpeed = 0;
            double avv = 0;

            string localsensordata = "", localsensorresponse = "";
            // Latitude of the previous fix. The value 999 is used as a marker meaning no earlier
            // fix, so the first fix adds no distance.
            double distcalc = 999;
            double disttemp = 0;
            double totaldist = 0.0, totalgap = 0.0;
            double lastlonpos = 999;
            double speedvmax = 0;
            int numval = 0;
            double x_tot = 0, y_tot = 0;
            int x_val = 0;
            ulong? velocity_start = null;
            // Labels are refreshed unless a fast graph import is running on a file after the first
            // one. In fast mode, therefore, only file 1 writes the summary controls.
            bool refreshSummaryControls = !form.IsFastGraphImportActive || NumOfFile <= 1;

            try
            {
                FileInfo file_size = new FileInfo(filepath);
                long stream_size = file_size.Length;

                if (form.IsMapGraphGenerationRunning)
                    form.UpdateAnalysisImportProgress(0L, stream_size);
                else
                {
                    // The progress bar counts whole MiB. Math.Max keeps the maximum at 1 or more,
                    // so files under 1 MiB still have a usable range.
                    form.progressBar1.Maximum = Math.Max(1, (int)(stream_size / (1024L * 1024L)));
                    form.SetExportProgressMaximum(form.progressBar1.Maximum);
                }
                // Reads the whole file into memory. Both passes index the same byte array.
                RAWTXT_File = File.ReadAllBytes(filepath);
                // The first pass exists only to find the date. PUBX time fields hold only the time
                // of day, so the date has to be known before the second pass turns them into
                // timestamps.
                for (int k = 0; k < RAWTXT_File.Length - 1; k++)
                {
                    // Every 16 MiB the UI message queue is pumped and the stop request is polled,
                    // so the form stays responsive during this pre-scan.
                    if (k % (16 * 1048576) == 0)
                    {
                        Application.DoEvents();

                        if (form.ShouldStopDataScan())
                        {
                            throw new OperationCanceledException("Export cancelled.");
                        }
                    }

                    if (RAWTXT_File[k] == 0x24)
                    {
                        // Searches forward for CR LF. The record runs from the '$' up to but not
                        // including the CR. If no CR LF follows, the record runs to the
                        // second-to-last byte.
                        int end = k + 1;
                        while (end + 1 < RAWTXT_File.Length)
                        {
                            if (RAWTXT_File[end] == 0x0D && RAWTXT_File[end + 1] == 0x0A)
                                break;

                            end++;
                        }
                        int recordLength = end - k;

                        if (recordLength > 0)
                        {
                            localsensorresponse = System.Text.Encoding.UTF8.GetString(RAWTXT_File, k, recordLength);

                            if (ImportHelper.HasValidNmeaChecksum(localsensorresponse))
                            {

                                var valuesNfo = localsensorresponse.Split(',');

                                if (valuesNfo[0] == "$GNZDA" && valuesNfo.Length == 7)
                                {
                                    try
                                    {
                                        // The ZDA fields are day, month and year at indexes 2, 3
                                        // and 4. They are reordered here into the yyyy.MM.dd form
                                        // that the PUBX parser expects.
                                        testdate = $"{valuesNfo[4]}.{valuesNfo[3]}.{valuesNfo[2]}";
                                        // Leaves the pre-scan loop at the first valid ZDA
                                        // sentence, so the earliest date in the file wins. If
                                        // there is no such sentence, the default date remains.
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                    } //continue reading, as it will end in a failure
                                }
                            }
                        }
                    }
                }


                for (i = 0; i < RAWTXT_File.Length - 1; i++)
                {

                    // Every 4 MiB the progress display and the live fix counters are updated.
                    if ((i % (4 * 1048576) == 0))  //i = 4194304 -> 4MB
                    {
                        if (form.IsMapGraphGenerationRunning)
                            form.UpdateAnalysisImportProgress(i, stream_size);
                        else
                        {
                            form.progressBar1.Value = (int)(i / (1024L * 1024L));
                            form.SetExportProgressValue(form.progressBar1.Value);
                        }

                        if (!form.IsFastGraphImportActive)
                        {
                            form.GPScounts.Text = number_of_fixes.ToString("N0");
                            form.GPScountNoFix.Text = number_of_nofixes.ToString("N0");
                        }

                    }

                    // Outside fast graph mode, DoEvents is not called here, so the queue is pumped
                    // only through the 4 MiB UI updates.
                    if (form.IsFastGraphImportActive && (i % (16 * 1048576) == 0))
                    {
                        Application.DoEvents();
                    }

                    // The stop request is polled at every byte. An OperationCanceledException
                    // passes through both catch blocks to the caller.
                    if (form.ShouldStopDataScan())
                    {
                        throw new OperationCanceledException("Export cancelled.");
                    }

                    // The i + 13 bound keeps the header and type bytes inside the array. The hex
                    // loop below is bounded by the array length as well.
                    if (i + 13 < RAWTXT_File.Length && RAWTXT_File[i] == 0xb5 && RAWTXT_File[i + 1] == 0x62) //test for 0xb5 0x62 in file -> R117 adopter EVK-M9
                    {
                        if (RAWTXT_File[i + 2] == 0x27 && RAWTXT_File[i + 3] == 0x03 && RAWTXT_File[i + 4] == 0x09)
                        {
                            // Builds a signature such as "B-" followed by the five bytes at
                            // offsets 10 to 14 in upper-case hex. A later matching frame
                            // overwrites an earlier one.
                            var sensorDataBuilder = new StringBuilder();
                            sensorDataBuilder.Append("B-");

                            for (int j = i + 10; j < i + 15 && j < RAWTXT_File.Length; j++)
                            {
                                sensorDataBuilder.Append(RAWTXT_File[j].ToString("X2"));
                            }

                            localsensordata = sensorDataBuilder.ToString();
                        }

                    }


                    else if (RAWTXT_File[i] == 0x24) //test for $
                    {
                        // Uses the same CR LF search as the pre-scan, so each sentence is read
                        // without its line ending.
                        int end = i + 1;
                        while (end + 1 < RAWTXT_File.Length)
                        {
                            if (RAWTXT_File[end] == 0x0D && RAWTXT_File[end + 1] == 0x0A)
                                break;

                            end++;
                        }
                        int recordLength = end - i;

                        if (recordLength > 0)
                        {
                            localsensorresponse = System.Text.Encoding.UTF8.GetString(RAWTXT_File, i, recordLength);
                            // Moves the cursor to the CR, so that the loop increment lands on the
                            // LF and the sentence bytes are not scanned again.
                            i = end;

                            if (ImportHelper.HasValidNmeaChecksum(localsensorresponse))
                            {

                                var values = localsensorresponse.Split(',');

                                

                                if (values[0] == "$PUBX" && values.Length == 21)
                                {
                                    _ = values[8] != "NF";
                                }

                                // Only PUBX sentences with exactly 21 comma-separated fields are
                                // treated as position records.
                                if (values.Count() == 21 && values[0] == "$PUBX")
                                {
                                    try
                                    {
                                        // Counts every PUBX record, including no-fix records, so
                                        // this counter is the total number of records and not only
                                        // good fixes.
                                        number_of_fixes++;

                                        // A status field of "NF" at index 8 marks a record without
                                        // a fix. Such a record is counted but gives no position,
                                        // speed or time.
                                        if (values[8] == "NF")
                                        {
                                            number_of_nofixes++;
                                        }
                                        else
                                        {
                                            // The timestamp is built only when the time field has
                                            // at least hhmmss and the known date parses. Otherwise
                                            // gpsTimestamp_new keeps its previous value.
                                            if (!string.IsNullOrWhiteSpace(values[2]) && values[2].Length >= 6 &&
                                                DateTime.TryParseExact(testdate, "yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture,
                                                                       System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                                                                       out DateTime testDateParsed))
                                            {
                                                int hour = int.Parse(values[2].Substring(0, 2));
                                                int minute = int.Parse(values[2].Substring(2, 2));
                                                int second = int.Parse(values[2].Substring(4, 2));
                                                int millisecond = 0;

                                                testtime = $"{hour:D2}:{minute:D2}:{second:D2}";

                                                // Fractional seconds are cut or padded to three
                                                // digits. For example, "123519.25" gives the
                                                // fraction "25", which becomes "250" and so 250 ms.
                                                int dotIndex = values[2].IndexOf('.');
                                                if (dotIndex >= 0 && dotIndex + 1 < values[2].Length)
                                                {
                                                    string fractionPart = values[2].Substring(dotIndex + 1);

                                                    if (fractionPart.Length > 3)
                                                        fractionPart = fractionPart.Substring(0, 3);

                                                    fractionPart = fractionPart.PadRight(3, '0');
                                                    int.TryParse(fractionPart, out millisecond);
                                                }

                                                DateTime dt = new DateTime(
                                                    testDateParsed.Year,
                                                    testDateParsed.Month,
                                                    testDateParsed.Day,
                                                    hour,
                                                    minute,
                                                    second,
                                                    millisecond,
                                                    DateTimeKind.Utc);

                                                gpsTimestamp_new = (ulong)new DateTimeOffset(dt).ToUnixTimeMilliseconds();
                                            }

                                            // The first fix with a timestamp sets the start time.
                                            // Later fixes leave it unchanged.
                                            if (firstFixTimestamp == 0)
                                                firstFixTimestamp = gpsTimestamp_new;

                                            // On the first fix the old timestamp is set to the new
                                            // one, so the first interval is 0 rather than the full
                                            // Unix time.
                                            if (gpsTimestamp_old == 0)
                                            {
                                                //avoid first jump
                                                gpsTimestamp_old = gpsTimestamp_new;
                                                stdtimerange = 0;
                                            }

                                            // Forward steps are stored on the record and update
                                            // the old timestamp. For example, fixes at ...000,
                                            // ...100 and ...200 ms add two 100 ms intervals.
                                            if (gpsTimestamp_new >= gpsTimestamp_old)
                                            {
                                                stdtimerange = gpsTimestamp_new - gpsTimestamp_old;
                                                form.tempGPS.deltatime = stdtimerange;

                                                if (stdtimerange < 1000)
                                                {
                                                    //only the ones below 1 second are taken - reduce influence of faulty time stamps -> pause in device e.g.
                                                    count_deltatime++;
                                                    sum_deltatime = sum_deltatime + stdtimerange;
                                                }
                                                gpsTimestamp_old = gpsTimestamp_new;
                                            }
                                            else //jump Test
                                            {
                                                // On a backward step gpsTimestamp_old keeps its
                                                // value, so the next forward record is measured from
                                                // the latest time seen.
                                                stdtimerange = gpsTimestamp_old - gpsTimestamp_new;
                                            }

                                            {
                                                int numsat = 0; //TSV03 seems to have removed the satellite count?
                                                // The satellite count comes from field 18. If that
                                                // field does not parse, the count stays 0. The count
                                                // indexes the form.NumOfSat histogram.
                                                if (int.TryParse(values[18], out var sat))
                                                {
                                                    numsat = sat;
    }
                                                if (numsat >= 0 && numsat < form.NumOfSat.Count())
                                                {
                                                    form.NumOfSat[numsat] = form.NumOfSat[numsat] + 1;
                                                }
                                                else
                                                {
                                                    form.NumOfSat[form.NumOfSat.Count() - 1] = form.NumOfSat[form.NumOfSat.Count() - 1] + 1;
                                                }

                                                // Speed, latitude and longitude are taken from the
                                                // fields by ImportHelper.ParsePubxNavigation. The
                                                // speed feeds the mean, the maximum, the histogram
                                                // and form.VxPosList.
                                                var (bestVelocity, bestLatitude, bestLongitude) =
                                                    ImportHelper.ParsePubxNavigation(values);

                                                double lap = bestLatitude;
                                                double lop = bestLongitude;
                                                fixSpeed = bestVelocity;
                                                avv = avv + fixSpeed;
                                                numval = numval + 1;
                                                // The first timestamped fix fixes velocity_start.
                                                // Speed samples with an earlier timestamp are then
                                                // left out of form.VxPosList.
                                                if (velocity_start == null) velocity_start = gpsTimestamp_new;
                                                if (gpsTimestamp_new >= velocity_start)
                                                {
                                                    VxPos point = new VxPos();
                                                    point.timestamp = gpsTimestamp_new;
                                                    point.Velocity = fixSpeed;
                                                    form.VxPosList.Add(point);
                                                }
                                                if (fixSpeed > speedvmax)
                                                {
                                                    speedvmax = fixSpeed;
                                                }

                                                // Buckets are 10 units wide and offset by 5. For
                                                // example, 27 gives floor(22/10) = 2, 3 gives -1 and
                                                // is clamped to 0, and anything at 205 or above goes
                                                // into bucket 20.
                                                int speedIndex = fixSpeed >= 205 ? 20 : (int)Math.Floor((fixSpeed - 5.0) / 10.0);
                                                if (speedIndex < 0)
                                                    speedIndex = 0;
                                                if (speedIndex >= 0 && speedIndex < form.SpeedHistogram.Length)
                                                    form.SpeedHistogram[speedIndex]++;

                                                // Running sums of latitude and longitude. They are
                                                // divided by x_val only in static mode to give the
                                                // centre point.
                                                x_tot = x_tot + lap;
                                                y_tot = y_tot + lop;
                                                x_val++;
                                                form.tempGPS.latpos = lap;
                                                form.tempGPS.lonpos = lop;
                                                form.tempGPS.timestamp = gpsTimestamp_new;
                                                form.tempGPS.pubxRaw = localsensorresponse;
                                                form.tempGPS.numSats = numsat;
                                                form.tempGPS.fixok = true;

                                                // The step distance is measured from the previous
                                                // fix's position. It is 0 for the first fix, and
                                                // that 0 is also stored on the record.
                                                disttemp = 0;
                                                if (distcalc != 999)
                                                {
                                                    disttemp = form.CalculateDistance(distcalc, lastlonpos, lap, lop);
                                                    totaldist = totaldist + disttemp;
                                                    form.tempGPS.distanceTo = disttemp;
                                                }
                                                else
                                                {
                                                    form.tempGPS.distanceTo = 0;
                                                }

                                                // Any single step longer than 28 counts in full as
                                                // gap distance. This gap total lowers the quality
                                                // score.
                                                if (disttemp > 28)
                                                {
                                                    totalgap = totalgap + disttemp;
                                                }

                                                distcalc = lap;
                                                lastlonpos = lop;

                                                form.tempGPS.name = filepath;
                                                // The shared form.tempGPS object is filled field by
                                                // field and then added. Fields not set here keep
                                                // whatever earlier records left in them.
                                                form.GPSposList.Add(form.tempGPS);

                                            }
                                        }
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        // A bad PUBX record is logged with the file and the raw
                                        // sentence, and then the scan carries on with the next
                                        // byte.
                                        StartupDiagnostics.Write(
                                            "ImportRawTXT.PUBX",
                                            $"File={filepath} | Record={localsensorresponse} | {ex}");
                                    }
                                }

                                // A later ZDA sentence updates the date used for the PUBX records
                                // that follow it.
                                if (values[0] == "$GNZDA" && values.Length == 7) //$GNZDA
                                {
                                    try
                                    {
                                        testdate = $"{values[4]}.{values[3]}.{values[2]}";
                                    }
                                    catch (Exception)
                                    {
                                    } //continue reading, as it will end in a failure
                                }
                            }
                        }
                    }

                }

                if (refreshSummaryControls)
                {
                    form.GNSSdistance.Text = (totaldist / 1000.0).ToString("N1");
                    form.GNSSgap.Text = (totalgap).ToString("N0");


                    // The score is the share of distance not spent in gap steps. For example, 1000
                    // in total with 50 in gaps gives 95, which is shown as Pass because it is
                    // above 90.
                    double score = totaldist > 0 ? ((totaldist - totalgap) * 100) / totaldist : 0;
                    form.QSscore.Text = score.ToString("N0");

                    if (score > 90)                                                 //pass
                    {
                        form.QSPass.Text = "Pass";
                        form.QSPass.BackColor = Color.Green;
                    }
                    else                                                            //fail
                    {
                        form.QSPass.Text = "Fail";
                        form.QSPass.BackColor = Color.MistyRose;
                    }
                }

                if (form.IsMapGraphGenerationRunning)
                    form.UpdateAnalysisImportProgress(stream_size, stream_size);
                else
                {
                    // Sets the bar to its final MiB value, which matches the maximum set at the
                    // start.
                    form.progressBar1.Value = (int)(stream_size / (1024L * 1024L));
                    form.SetExportProgressValue(form.progressBar1.Value);
                }

                if (numval > 0)
                {
                    // The mean speed is taken over fix records, not over time. Long intervals
                    // therefore carry the same weight as short ones.
                    avv = avv / numval;
                    if (refreshSummaryControls)
                        form.SpeedVMean.Text = avv.ToString("N1");
                }
                else
                {
                    avv = 0;
                    if (refreshSummaryControls)
                        form.SpeedVMean.Text = "0";
                }

                if (refreshSummaryControls)
                    form.SpeedVMax.Text = speedvmax.ToString("N1");


                if (count_deltatime > 0)
                {
                    // The average interval is rounded to 0.1 ms. For example, 100.0 ms gives a
                    // rate of 1000/100 = 10.0 Hz.
                    avdeltat = System.Math.Round((double)sum_deltatime / count_deltatime, 1);
                }
                else
                {
                    avdeltat = 0;

                }

                string gpsrateHzCalc = avdeltat > 0 ? (1000.0 / avdeltat).ToString("F1") : "0.0";

                if (refreshSummaryControls)
                {
                    //sum of gap time  = number of false fixes multiply with startup time
                    form.GPScounts.Text = number_of_fixes.ToString("N0");
                    form.GPScountNoFix.Text = number_of_nofixes.ToString("N0");
                    // The time without a fix is estimated as the number of no-fix records
                    // multiplied by the average interval. For example, 30 × 100 ms gives 3.0 s.
                    form.TimeToFix.Text = (number_of_nofixes * avdeltat / 1000.0).ToString("F1") + " s";
                    form.gpsrateHz.Text = $"{gpsrateHzCalc} Hz";
                    form.testdate.Text = testdate;
                    form.testtime.Text = testtime;
                    // For example, 150000 ms gives "2.5 min".
                    form.testduration.Text = $"{((gpsTimestamp_new >= firstFixTimestamp ? gpsTimestamp_new - firstFixTimestamp : 0) / 1000.0 / 60):N1} min";
                    form.centerLAT.Text = "-/-";
                    form.centerLON.Text = "-/-";

                    if (form.GPSposList.Count > 0)
                    {
                        double sat_sum = 0;
                        int sat_count = 0;
                        // The average covers every entry in form.GPSposList at this point. Each
                        // entry holds the satellite count stored when it was added.
                        foreach (var gpspos in form.GPSposList)
                        {
                            sat_sum = sat_sum + gpspos.numSats;
                            sat_count++;
                        }
                        form.AverSat.Text = (sat_sum / sat_count).ToString("N1");
                    }
                    else
                    {
                        form.AverSat.Text = "-/-";
                    }

                    // The mode is chosen by case-sensitive substrings in the path. A path
                    // containing both "Stat" and "Dyn" runs both branches.
                    if (filepath.Contains("Stat"))
                    {
                        form.staticcal.Checked = true;
                        form.dynamiccal.Checked = false;
                        form.button6.Enabled = true;
                        form.button7.Enabled = false;
                        if (x_val > 0)
                        {
                            form.centerLAT.Text = (x_tot / x_val).ToString("N6"); //center Lat and Lon only in Static-Mode
                            form.centerLON.Text = (y_tot / x_val).ToString("N6");
                        }
                        else
                        {
                            form.centerLAT.Text = "-/-";
                            form.centerLON.Text = "-/-";
                        }
                    }

                    if (filepath.Contains("Dyn"))
                    {
                        double gap_all = 0;
                        int n_gap = 0;
                        form.staticcal.Checked = false;
                        form.dynamiccal.Checked = true;
                        form.button6.Enabled = false;
                        form.button7.Enabled = true;
                        // form.GPSposRef is rebuilt from form.GPSposRef2 on every import, so
                        // distances written below always start from a fresh copy of the reference
                        // track.
                        form.GPSposRef.Clear();
                        if (form.GPSposRef2.Count > 0)
                            form.GPSposRef.AddRange(form.GPSposRef2);
                        if (form.GPSposRef.Count > 0 && form.GPSposList.Count > 0)
                        {
                            double maxdistgap = 0;
                            // For each reference point, all recorded fixes are searched for the
                            // nearest one. The cost is the number of reference points times the
                            // number of fixes.
                            for (int xx = 0; xx < form.GPSposRef.Count; xx++)
                            {
                                GPSpos m_1 = form.GPSposRef[xx];

                                double nearestdist = double.MaxValue;

                                foreach (var sample in form.GPSposList)
                                {
                                    double newdist = form.CalculateDistance(m_1.latpos, m_1.lonpos, sample.latpos, sample.lonpos);

                                    if (newdist < nearestdist)
                                        nearestdist = newdist;
                                }

                                m_1.disttohome = nearestdist == double.MaxValue ? 0 : nearestdist;
                                // m_1 is written back into the list so that the nearest distance
                                // stored in disttohome stays with the reference point.
                                form.GPSposRef[xx] = m_1;


                                if (nearestdist > maxdistgap)
                                {
                                    maxdistgap = nearestdist;
                                }
                                gap_all = gap_all + m_1.disttohome;
                                n_gap++;
                            }
                            form.DynMaxGap.Text = maxdistgap.ToString("N1");
                        }
                        // The average deviation is the mean nearest distance over all reference
                        // points. With no reference points it shows "0.0".
                        form.AverGap.Text = n_gap > 0 ? (gap_all / n_gap).ToString("N1") : "0.0";
                    }
                    // Unlike the summary label, which shows totaldist/1000, this label shows the
                    // total in the units CalculateDistance returns.
                    form.DynTravelDist.Text = totaldist.ToString("N0");
                }

                // The speed strings are formatted from this file's values, in the same form as
                // the labels.
                return (sensormodel, (totaldist / 1000.0).ToString("N0"), displaymode, "", numval > 0 ? avv.ToString("N1") : "0", speedvmax.ToString("N1"), testdate, (gpsrateHzCalc, avdeltatime.ToString("N2"), localsensordata));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported in a message box with the exception message and
                // stack trace. The method then returns the fixed fallback tuple below.
                MessageBox.Show("Fehler beim Laden der letzten Datei: " + ex.Message + " in line " + ex.StackTrace, "Fehler");
                sensormodel = "Error";
                totaldistance = 0;
                displaymode = "none";
                return (sensormodel, (totaldistance / 1000.0).ToString("N0"), displaymode, "", "0", "0", "01.01.2000", ("", "0", "N/V"));
            }
        }
    }
}
