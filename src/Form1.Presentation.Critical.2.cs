/*
 * Turns imported sensor data into the chart and map contents of the form. Long IMU, GNSS and
 * velocity time series are thinned for display. A full re-import empties the shared lists and
 * histogram arrays, refills them through ImportHelper, and then plots the map and charts from
 * them. UpdateGpsCalibrationChart projects every GPS fix to metres around a fixed base position
 * and writes the offsets back into GPSposList. It then refreshes the over-time charts, which read
 * those stored offsets, so it has to run before them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Windows.Forms.DataVisualization.Charting;
using GMap.NET.WindowsForms;
using GMap.NET.MapProviders;
using GMap.NET;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;


namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Fills the IMU and GNSS acceleration series of ChartDSN. The neighbour searches below
        /// expect orderedSamples sorted by ascending timestamp. With a valid visible window, only
        /// the samples inside it plus one neighbour on each side are thinned to the zoom-dependent
        /// point count; otherwise all data is thinned to the full-view count. Both paths scale IMU
        /// values to m/s² and turn Unix milliseconds into local DateTime for the X axis.
        /// </summary>
        private void UpdateDsnChartSeries(IReadOnlyList<DSNEntry> orderedSamples, DateTime? visibleStart, DateTime? visibleEnd)
        {
            if (ChartDSN == null || ChartDSN.IsDisposed) return;

            // Series are looked up by exact name, so renaming them in the designer makes this
            // method return without drawing.
            var imuSeries = ChartDSN.Series.FirstOrDefault(s => s.Name == "IMU Vector");
            var gnssSeries = ChartDSN.Series.FirstOrDefault(s => s.Name == "GNSS Vector filtered/smoothed");
            if (imuSeries == null || gnssSeries == null) return;

            var relevantSamples = new List<DSNEntry>();
            var gnssVectorSamples = new List<GnssAccelerationEntry>();

            // The window is used only when both ends exist and the end is strictly later; an empty
            // or inverted range falls through to the full-data path below.
            if (visibleStart.HasValue && visibleEnd.HasValue && visibleEnd.Value > visibleStart.Value)
            {
                // DateTimeOffset treats an Unspecified or Local DateTime as local time, so the
                // window lands on the same UTC-based millisecond scale as the sample timestamps.
                ulong startTimestamp = (ulong)new DateTimeOffset(visibleStart.Value).ToUnixTimeMilliseconds();
                ulong endTimestamp = (ulong)new DateTimeOffset(visibleEnd.Value).ToUnixTimeMilliseconds();

                if (orderedSamples != null)
                {
                    relevantSamples = orderedSamples
                        .Where(sample => sample.timestamp >= startTimestamp && sample.timestamp <= endTimestamp)
                        .ToList();
                }

                // A null display list is treated as empty, and the GNSS samples are sorted by
                // timestamp before thinning.
                gnssVectorSamples = (gnssVectorDisplayList ?? new List<GnssAccelerationEntry>())
                    .Where(sample => sample.Timestamp >= startTimestamp && sample.Timestamp <= endTimestamp)
                    .OrderBy(sample => sample.Timestamp)
                    .ToList();

                // Scanning backwards finds the last sample strictly before the window. For
                // example, timestamps 100, 200, 300 with start 250 give index 1 (200). Adding it
                // lets the line run into the left edge of the view instead of starting at the
                // first visible point.
                int sampleBeforeIndex = -1;
                for (int i = (orderedSamples?.Count ?? 0) - 1; i >= 0; i--)
                {
                    if (orderedSamples[i].timestamp < startTimestamp)
                    {
                        sampleBeforeIndex = i;
                        break;
                    }
                }
                if (sampleBeforeIndex >= 0)
                {
                    var sampleBeforeRange = orderedSamples[sampleBeforeIndex];
                    // The guard keeps a duplicate timestamp out, and inserting at position 0 keeps
                    // ascending order.
                    if (!relevantSamples.Any(sample => sample.timestamp == sampleBeforeRange.timestamp))
                        relevantSamples.Insert(0, sampleBeforeRange);
                }

                // The forward scan finds the first sample strictly after the window; appending it
                // keeps the order and extends the line to the right edge.
                int sampleAfterIndex = -1;
                for (int i = 0; i < (orderedSamples?.Count ?? 0); i++)
                {
                    if (orderedSamples[i].timestamp > endTimestamp)
                    {
                        sampleAfterIndex = i;
                        break;
                    }
                }
                if (sampleAfterIndex >= 0)
                {
                    var sampleAfterRange = orderedSamples[sampleAfterIndex];
                    if (!relevantSamples.Any(sample => sample.timestamp == sampleAfterRange.timestamp))
                        relevantSamples.Add(sampleAfterRange);
                }

                if (relevantSamples.Count == 0 && orderedSamples != null && orderedSamples.Count > 0)
                {
                    var nearestSample = orderedSamples.OrderBy(sample => Math.Abs((long)sample.timestamp - (long)startTimestamp)).FirstOrDefault();
                    relevantSamples.Add(nearestSample);
                }

                // Both series are thinned to the same zoom-dependent target, so their point
                // density stays comparable.
                int targetPointCount = GetTargetDsnPointCountForZoom();
                // The selector hands the value already scaled by standard gravity, i.e. in m/s²,
                // to the thinning helper.
                var displayImuSamples = BuildTimeSeriesDisplaySamples(relevantSamples, s => s.DSNvalue * StandardGravityMetersPerSecondSquared, targetPointCount);
                var displayGnssSamples = BuildTimeSeriesDisplaySamples(gnssVectorSamples, GetGnssAccelerationVector, targetPointCount);

                // X values are Unix milliseconds shown in local time; the Y values repeat the
                // scaling used in the selector.
                var imuXs = displayImuSamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime).ToArray();
                var imuYs = displayImuSamples.Select(sample => sample.DSNvalue * StandardGravityMetersPerSecondSquared).ToArray();
                var gnssXs = displayGnssSamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.Timestamp).LocalDateTime).ToArray();
                var gnssYs = displayGnssSamples.Select(GetGnssAccelerationVector).ToArray();

                // DataBindXY replaces the existing points of each series, so no explicit clear is
                // needed.
                imuSeries.Points.DataBindXY(imuXs, imuYs);
                gnssSeries.Points.DataBindXY(gnssXs, gnssYs);
                // Returning here keeps the full-data path below from overwriting the windowed
                // result.
                return;
            }

            // Full view: all samples are copied, with null treated as empty.
            relevantSamples = orderedSamples?.ToList() ?? new List<DSNEntry>();
            gnssVectorSamples = (gnssVectorDisplayList ?? new List<GnssAccelerationEntry>())
                .OrderBy(sample => sample.Timestamp)
                .ToList();

            // Uses the full-view point count instead of the zoom-dependent one.
            int fullTargetPointCount = GetTargetDsnPointCount();
            var fullImuSamples = BuildTimeSeriesDisplaySamples(relevantSamples, s => s.DSNvalue * StandardGravityMetersPerSecondSquared, fullTargetPointCount);
            var fullGnssSamples = BuildTimeSeriesDisplaySamples(gnssVectorSamples, GetGnssAccelerationVector, fullTargetPointCount);

            var xs = fullImuSamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime).ToArray();
            var ys = fullImuSamples.Select(sample => sample.DSNvalue * StandardGravityMetersPerSecondSquared).ToArray();
            var gnssXsFull = fullGnssSamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.Timestamp).LocalDateTime).ToArray();
            var gnssYsFull = fullGnssSamples.Select(GetGnssAccelerationVector).ToArray();

            imuSeries.Points.DataBindXY(xs, ys);
            gnssSeries.Points.DataBindXY(gnssXsFull, gnssYsFull);
        }

        /// <summary>
        /// Thins a time-ordered velocity list for display. It splits the time span into
        /// targetPointCount/2 equal-width buckets and keeps each bucket's first, minimum, maximum
        /// and last sample, so spikes survive thinning. Lists that already fit are copied
        /// unchanged. Example: a target of 1000 and timestamps 0..9999 ms give 500 buckets of 20 ms
        /// each.
        /// </summary>
        private List<VxPos> BuildVelocityDisplaySamples(IReadOnlyList<VxPos> orderedSamples, int targetPointCount)
        {
            if (orderedSamples == null || orderedSamples.Count == 0)
                return new List<VxPos>();

            if (orderedSamples.Count <= targetPointCount)
                return orderedSamples.ToList();

            ulong startTimestamp = orderedSamples[0].timestamp;
            ulong endTimestamp = orderedSamples[orderedSamples.Count - 1].timestamp;
            // When every sample shares one timestamp, time buckets cannot split them, so every
            // n-th sample is kept instead, with n = Count / target. For example, 5000 samples and
            // a target of 1000 keep indices 0, 5, 10 and so on.
            if (endTimestamp <= startTimestamp)
                return orderedSamples.Where((sample, sampleIndex) => sampleIndex % Math.Max(1, orderedSamples.Count / targetPointCount) == 0).ToList();

            int bucketCount = Math.Max(1, targetPointCount / 2);
            // Adding 1 makes the span include the end timestamp, and the width is at least 1 ms so
            // bucket boundaries always advance.
            double bucketWidth = Math.Max(1.0, (endTimestamp - startTimestamp + 1.0) / bucketCount);
            var displaySamples = new List<VxPos>(targetPointCount + 2);
            int sourceIndex = 0;

            for (int bucketIndex = 0; bucketIndex < bucketCount && sourceIndex < orderedSamples.Count; bucketIndex++)
            {
                // Boundaries are truncated to whole milliseconds. The last bucket ends at
                // endTimestamp + 1, so the final sample always falls inside a bucket despite
                // rounding.
                ulong bucketStart = startTimestamp + (ulong)(bucketIndex * bucketWidth);
                ulong bucketEndExclusive = bucketIndex == bucketCount - 1 ? endTimestamp + 1 : startTimestamp + (ulong)((bucketIndex + 1) * bucketWidth);

                // Skips samples before this bucket; sourceIndex only moves forward, so the whole
                // pass is linear in the sample count.
                while (sourceIndex < orderedSamples.Count && orderedSamples[sourceIndex].timestamp < bucketStart)
                    sourceIndex++;

                if (sourceIndex >= orderedSamples.Count)
                    break;

                // An empty bucket emits nothing, and the next bucket starts from the same
                // sourceIndex.
                if (orderedSamples[sourceIndex].timestamp >= bucketEndExclusive)
                    continue;

                int firstIndex = sourceIndex;
                double minValue = orderedSamples[sourceIndex].Velocity;
                double maxValue = orderedSamples[sourceIndex].Velocity;
                int minIndex = sourceIndex;
                int maxIndex = sourceIndex;

                // Consumes every sample in [bucketStart, bucketEndExclusive) and tracks where the
                // smallest and largest velocity occur; strict comparisons keep the earliest index
                // on ties.
                while (sourceIndex < orderedSamples.Count && orderedSamples[sourceIndex].timestamp < bucketEndExclusive)
                {
                    double value = orderedSamples[sourceIndex].Velocity;
                    if (value < minValue)
                    {
                        minValue = value;
                        minIndex = sourceIndex;
                    }

                    if (value > maxValue)
                    {
                        maxValue = value;
                        maxIndex = sourceIndex;
                    }

                    sourceIndex++;
                }

                // sourceIndex now points past the bucket, so one less is the bucket's last sample.
                int lastIndex = Math.Max(firstIndex, sourceIndex - 1);
                var bucketIndices = new[] { firstIndex, minIndex, maxIndex, lastIndex };
                // Distinct drops repeats, for example when the first sample is also the minimum.
                // Sorting by index keeps the output in time order, so a bucket contributes one to
                // four points.
                foreach (int index in bucketIndices.Distinct().OrderBy(value => value))
                    displaySamples.Add(orderedSamples[index]);
            }

            return displaySamples.Count > 0 ? displaySamples : orderedSamples.ToList();
        }

        /// <summary>
        /// Uses the same first/min/max/last bucket thinning as BuildVelocityDisplaySamples, applied
        /// to DSNvalue; a change to one needs the same change in the other.
        /// </summary>
        private List<DSNEntry> BuildDsnDisplaySamples(IReadOnlyList<DSNEntry> orderedSamples, int targetPointCount)
        {
            if (orderedSamples == null || orderedSamples.Count == 0)
                return new List<DSNEntry>();

            if (orderedSamples.Count <= targetPointCount)
                return orderedSamples.ToList();

            ulong startTimestamp = orderedSamples[0].timestamp;
            ulong endTimestamp = orderedSamples[orderedSamples.Count - 1].timestamp;
            if (endTimestamp <= startTimestamp)
                return orderedSamples.Where((sample, sampleIndex) => sampleIndex % Math.Max(1, orderedSamples.Count / targetPointCount) == 0).ToList();

            int bucketCount = Math.Max(1, targetPointCount / 2);
            double bucketWidth = Math.Max(1.0, (endTimestamp - startTimestamp + 1.0) / bucketCount);
            var displaySamples = new List<DSNEntry>(targetPointCount + 2);
            int sourceIndex = 0;

            for (int bucketIndex = 0; bucketIndex < bucketCount && sourceIndex < orderedSamples.Count; bucketIndex++)
            {
                ulong bucketStart = startTimestamp + (ulong)(bucketIndex * bucketWidth);
                ulong bucketEndExclusive = bucketIndex == bucketCount - 1 ? endTimestamp + 1 : startTimestamp + (ulong)((bucketIndex + 1) * bucketWidth);

                while (sourceIndex < orderedSamples.Count && orderedSamples[sourceIndex].timestamp < bucketStart)
                    sourceIndex++;

                if (sourceIndex >= orderedSamples.Count)
                    break;

                if (orderedSamples[sourceIndex].timestamp >= bucketEndExclusive)
                    continue;

                int firstIndex = sourceIndex;
                double minValue = orderedSamples[sourceIndex].DSNvalue;
                double maxValue = orderedSamples[sourceIndex].DSNvalue;
                int minIndex = sourceIndex;
                int maxIndex = sourceIndex;

                while (sourceIndex < orderedSamples.Count && orderedSamples[sourceIndex].timestamp < bucketEndExclusive)
                {
                    double value = orderedSamples[sourceIndex].DSNvalue;
                    if (value < minValue)
                    {
                        minValue = value;
                        minIndex = sourceIndex;
                    }

                    if (value > maxValue)
                    {
                        maxValue = value;
                        maxIndex = sourceIndex;
                    }

                    sourceIndex++;
                }

                int lastIndex = Math.Max(firstIndex, sourceIndex - 1);
                var bucketIndices = new[] { firstIndex, minIndex, maxIndex, lastIndex };
                foreach (int index in bucketIndices.Distinct().OrderBy(value => value))
                    displaySamples.Add(orderedSamples[index]);
            }

            return displaySamples.Count > 0 ? displaySamples : orderedSamples.ToList();
        }

        /// <summary>
        /// Resets all imported data and reloads it from the given files. BeginFastGraphImport and
        /// EndFastGraphImport are paired through finally, so the end call runs even when the scan
        /// is cancelled or the import throws.
        /// </summary>
        private void AnalyzeDataForFilePaths(List<string> filePaths)
        {
            BeginFastGraphImport();

            try
            {
                // Cancellation is signalled by an exception so the caller sees it; nothing has
                // been cleared yet, so the previous data stays intact.
                if (ShouldStopDataScan())
                    throw new OperationCanceledException("Export cancelled.");

                ResetExportProgressBar();
                // Lists and histogram arrays are emptied in place, and the arrays keep their
                // length, so the import starts from a clean state. Without this, a second import
                // would add to the counts of the first.
                GPSposList.Clear();
                PT1xposList.Clear();
                VxPosList.Clear();
                DSNlist.Clear();
                GnssAccelerationList.Clear();
                gnssVectorDisplayList.Clear();
                gnssAccelerationSampleFrequencyHz = 0;
                if (IMUlatHisto != null)
                    Array.Clear(IMUlatHisto, 0, IMUlatHisto.Length);
                if (IMUlongHisto != null)
                    Array.Clear(IMUlongHisto, 0, IMUlongHisto.Length);
                if (SpeedHistogram != null)
                    Array.Clear(SpeedHistogram, 0, SpeedHistogram.Length);
                if (NumOfSat != null)
                    Array.Clear(NumOfSat, 0, NumOfSat.Length);
                // ImportHelper receives the form itself and the file list for the load step that
                // follows the reset.
                ImportHelper.HandleCreateMapForFilePaths(this, filePaths);
            }
            finally
            {
                EndFastGraphImport();
            }
        }

        /// <summary>
        /// Imports, then redraws. AnalyzeDataForFilePaths has to run first because the plot calls
        /// below read the lists it refills.
        /// </summary>
        private void GenerateMapsAndGraphsForFilePaths(List<string> filePaths)
        {
            AnalyzeDataForFilePaths(filePaths);
            InitializeMap();
            AddRoute();
            PlotPT1xposList();
            PlotVxPosList();
            PlotSpeedHistogram();
            PlotAccelerationComparisonCharts();
            PlotDSNList();
            double IMUHisto_maxX = 0;
            double highValue;
            // Both IMU histograms share one scale value. It comes from the second-largest bin
            // count across both arrays (the largest if there is only one bin), plus 10 % headroom,
            // with a floor of 100. Example: counts 400, 250, 30 give 250 × 1.1 = 275; counts 50
            // and 20 give 100.
            int[] combinedHisto = (IMUlatHisto ?? new int[0])
                .Concat(IMUlongHisto ?? new int[0])
                .ToArray();
            if (combinedHisto.Length > 0)
            {
                int[] sortedDescending = combinedHisto.OrderByDescending(x => x).ToArray();
                IMUHisto_maxX = sortedDescending.Length > 1 ? sortedDescending[1] : sortedDescending[0];
            }
            highValue = Math.Max(100, Math.Ceiling(IMUHisto_maxX * 1.1));
            PlotIMUlatHistogram(highValue);
            PlotIMUlongHistogram(highValue);
            // gpsCoordinates is passed by ref, so this call may replace the field itself.
            CompareGPSPositions(GPSposList, ref gpsCoordinates, 500);

            // Selects the route map tab by its caption text; if the caption changes, no tab is
            // selected.
            foreach (TabPage tabPage in MainTabs.TabPages)
            {
                if (tabPage.Text == "Route map")
                {
                    MainTabs.SelectedTab = tabPage;
                    tabPage.Show(); // Ensure the tab is visible
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the static GPS calibration scatter. Every fix is projected to metres east and
        /// north of a fixed base position, reference circles are drawn, and distance statistics are
        /// filled. The dependent time and satellite charts are then refreshed.
        /// </summary>
        private void UpdateGpsCalibrationChart()
        {
            // Adds 73 points from 0° to 360° in 5° steps; including 360 closes the ring on its
            // start point.
            void AddCirclePoints(Series targetSeries, double radiusMeters, double centerX, double centerY)
            {
                for (int bearing = 0; bearing <= 360; bearing += 5)
                {
                    double bearingRadians = bearing * Math.PI / 180.0;
                    double y = centerY + radiusMeters * Math.Sin(bearingRadians);
                    double x = centerX + radiusMeters * Math.Cos(bearingRadians);
                    targetSeries.Points.AddXY(x, y);
                }
            }

            // Configure the chart axes and titles
            // The chart is initialized in the designer, so we don't clear it every time
            if (ChartGPSCal.ChartAreas.Count == 0)
            {
                return; // Don't draw if the chart isn't set up
            }
            // Only the first chart area is configured, and all series are placed in it.
            var chartArea = ChartGPSCal.ChartAreas[0];
            ApplyAxisLabelFont(ChartGPSCal, chartArea);
            chartArea.AxisX.Title = "Deviation Longitude (m)";
            chartArea.AxisY.Title = "Deviation Latitude (m)";
            chartArea.AxisX.LabelStyle.Format = "F1";
            chartArea.AxisY.LabelStyle.Format = "F1";
            ApplyAxisLineStyles(chartArea);

            // Clear any existing series and legend
            ChartGPSCal.Series.Clear();
            ChartGPSCal.Legends.Clear();

            // Basis-Position (fest)
            double baseLatDeg = 52.40506;      // Breite
            double baseLonDeg = 9.73835;      // Länge
            // A local flat-earth projection. One degree of latitude is R·π/180 ≈ 111 319 m
            // everywhere, and longitude shrinks by the cosine of the base latitude. Example:
            // 0.00001° of latitude ≈ 1.11 m north.
            double phi1 = baseLatDeg * Math.PI / 180.0;
            double R = 6378137.0;            // Erdradius

            // Nullpunkt in Metern (Home-Position)
            double x0 = 0.0, y0 = 0.0;

            // 1) Referenzpunkt Home aus den Labels holen
            double homeLatDeg, homeLonDeg;
            // Home coordinates are parsed from the label text with the current culture. If either
            // value fails to parse, x0 and y0 stay 0 and the inner circle is centred on the base
            // position.
            if (double.TryParse(centerLAT.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out homeLatDeg) && double.TryParse(centerLON.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out homeLonDeg))
            {
                double dLatH = (homeLatDeg - baseLatDeg) * Math.PI / 180.0;
                double dLonH = (homeLonDeg - baseLonDeg) * Math.PI / 180.0;

                x0 = dLonH * R * Math.Cos(phi1);
                y0 = dLatH * R;
            }

            var gpsSeries = new Series("GPS Positionen")
            {
                ChartType = SeriesChartType.Point,
                ChartArea = chartArea.Name,
                MarkerStyle = MarkerStyle.Circle,
                MarkerSize = 6,
                IsVisibleInLegend = false
            };

            var circle3mSeries = new Series("Referenzkreis 3 m")
            {
                ChartType = SeriesChartType.Line,
                ChartArea = chartArea.Name,
                BorderDashStyle = ChartDashStyle.Solid,
                BorderWidth = 4,
                Color = System.Drawing.Color.Green,
                IsVisibleInLegend = false
            };

            var circle1mSeries = new Series("Referenzkreis 1 m")
            {
                ChartType = SeriesChartType.Line,
                ChartArea = chartArea.Name,
                BorderDashStyle = ChartDashStyle.Dash,
                BorderWidth = 4,
                Color = System.Drawing.Color.Red,
                IsVisibleInLegend = false
            };


            // The outer circle is centred on the base origin and the inner circle on the projected
            // home position; radii are in metres.
            AddCirclePoints(circle3mSeries, 5.0, 0.0, 0.0);
            AddCirclePoints(circle1mSeries, 0.5, x0, y0);

            double maxDev = 0.0;
            double sumDist = 0.0;
            int countWithin = 0;
            int countOutside = 0;
            bool hasGpsPoints = GPSposList.Any();

            // HistoDist is reused between calls, so it is zeroed before counting.
            Array.Clear(HistoDist, 0, HistoDist.Length);
            if (hasGpsPoints)
            {
                for (int i = 0; i < GPSposList.Count; i++)
                {
                    var pt = GPSposList[i];
                    double dLat = (pt.latpos - baseLatDeg) * Math.PI / 180.0;
                    double dLon = (pt.lonpos - baseLonDeg) * Math.PI / 180.0;

                    double y = dLat * R;
                    double x = dLon * R * Math.Cos(phi1);

                    // The offsets are written back into the list because
                    // UpdateGpsCalibrationOverTimeChart, called at the end of this method, reads
                    // devX and devY.
                    pt.devX = x;
                    pt.devY = y;
                    GPSposList[i] = pt;
                    gpsSeries.Points.AddXY(pt.devX, pt.devY);

                    // The statistics use CalculateDistance from the base position, not the
                    // projected offsets.
                    double dist = CalculateDistance(baseLatDeg, baseLonDeg, pt.latpos, pt.lonpos);

                    sumDist += dist;
                    if (dist > maxDev) maxDev = dist;                   

                    // Bins are 0.5 m wide and clamped to the array ends. For example, 3.7 m lands
                    // in bin 7, and any distance past the last bin is counted in the last one.
                    int binIndex = (int)Math.Floor(dist / 0.5);
                    if (binIndex >= HistoDist.Length)
                        binIndex = HistoDist.Length - 1;
                    if (binIndex < 0)
                        binIndex = 0;
                    HistoDist[binIndex]++;
                }

                // Bins 0–9 cover distances below 5 m (10 × 0.5 m); all higher bins count as
                // outside.
                for (int i = 0; i < HistoDist.Length; i++)
                {
                    if (i < 10)
                    {
                        countWithin += HistoDist[i];
                    }
                    else
                    {
                        countOutside += HistoDist[i];
                    }
                }
            }

            // With zero fixes the average is 0 instead of a division by zero.
            double averDev = hasGpsPoints ? sumDist / GPSposList.Count : 0.0;

            // Set axis ranges from -10 to 10
            chartArea.AxisX.Minimum = -10;
            // The view is fixed at ±10 m; fixes further out fall outside the plotted area but are
            // still counted in the statistics.
            chartArea.AxisX.Maximum = 10;
            chartArea.AxisY.Minimum = -10;
            chartArea.AxisY.Maximum = 10;


            // Add the series to the chart
            ChartGPSCal.Series.Add(gpsSeries);
            ChartGPSCal.Series.Add(circle3mSeries);
            ChartGPSCal.Series.Add(circle1mSeries);
            MaxDevfromHome.Text = "-/-";
            AverDevfromHome.Text = "-/-";
            Withinrange.Text = "-/-";
            // The text statistics are shown only in static calibration mode; otherwise the labels
            // keep the "-/-" placeholder set just above.
            if (staticcal.Checked == true)
            {
                MaxDevfromHome.Text = hasGpsPoints ? string.Format("{0:F2} m", maxDev) : "-/-";
                AverDevfromHome.Text = hasGpsPoints ? string.Format("{0:F2} m", averDev) : "-/-";
                if (hasGpsPoints)
                {
                    // Integer arithmetic truncates the percentage, e.g. 7 of 9 fixes within range
                    // give 700 / 9 = 77 %. The denominator equals the fix count, which is at least
                    // one here.
                    Withinrange.Text = (((countWithin * 100) / (countWithin + countOutside)).ToString() + " %");
                }
            }

            // These charts read devX, devY and numSats from GPSposList, so they are refreshed
            // after the projection loop above.
            UpdateGpsCalibrationOverTimeChart();
            UpdateGpsDistanceOverTimeChart();
            UpdateNumOfSatOverTimeChart();
            UpdateNumOfSatHistogram();
            UpdateGpsPositionChart();

        }
        /// <summary>
        /// Plots each fix's projected distance from the base position, √(devX² + devY²), against
        /// local time. devX and devY are only current after UpdateGpsCalibrationChart has projected
        /// the list.
        /// </summary>
        private void UpdateGpsCalibrationOverTimeChart()
        {
            if (chart1 == null || chart1.IsDisposed) return;

            // The SuspendLayout/ResumeLayout pair sits in try/finally, so the early return for an
            // empty list also resumes layout.
            chart1.SuspendLayout();
            try
            {
                chart1.Titles.Clear();
                chart1.Legends.Clear();
                var chartArea = chart1.ChartAreas.FirstOrDefault();
                // Creates a chart area if the designer left none, so the axis settings below
                // always have a target.
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    chart1.ChartAreas.Add(chartArea);
                }
                ApplyAxisLabelFont(chart1, chartArea);
                chartArea.AxisX.Title = "Uhrzeit (HH:mm)";
                chartArea.AxisX.LabelStyle.Format = "HH:mm";
                chartArea.AxisY.Title = "Abweichung von der Center-Position (m)";
                chartArea.AxisY.LabelStyle.Format = "F2";
                ApplyAxisLineStyles(chartArea);
                if (chart1.Series.Count > 0)
                    chart1.Series.Clear();

                var devSeries = new Series("Deviation")
                {
                    ChartType = SeriesChartType.Line,
                    XValueType = ChartValueType.DateTime,
                    YValueType = ChartValueType.Double,
                    ChartArea = chartArea.Name,
                    IsVisibleInLegend = false,
                    BorderWidth = 3
                };
                chart1.Series.Add(devSeries);

                // Sorting by timestamp makes the line run forward in time even if the list holds
                // fixes out of order.
                var orderedGps = GPSposList
                    .OrderBy(pos => pos.timestamp)
                    .ToList();

                if (!orderedGps.Any())
                {
                    chart1.Invalidate();
                    return;
                }

                foreach (var pos in orderedGps)
                {
                    DateTime ts = DateTimeOffset
                        .FromUnixTimeMilliseconds((long)pos.timestamp)
                        .LocalDateTime;
                    double dev = Math.Sqrt(pos.devX * pos.devX + pos.devY * pos.devY);
                    devSeries.Points.AddXY(ts, dev);
                }

                // The fixed 0–10 m range matches the ±10 m scatter view; larger deviations fall
                // outside the plotted area.
                chartArea.AxisY.Minimum = 0;
                chartArea.AxisY.Maximum = 10;

                chart1.Invalidate();
            }
            finally
            {
                chart1.ResumeLayout();
            }
        }
        /// <summary>
        /// Plots the satellite count of each GPS fix against local time. Like
        /// UpdateGpsCalibrationOverTimeChart, it rebuilds the axes and its single series on every
        /// call.
        /// </summary>
        private void UpdateNumOfSatOverTimeChart()
        {
            if (chart3 == null || chart3.IsDisposed) return;

            chart3.SuspendLayout();
            try
            {
                chart3.Titles.Clear();
                chart3.Legends.Clear();

                var chartArea = chart3.ChartAreas.FirstOrDefault();
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea3");
                    chart3.ChartAreas.Add(chartArea);
                }
                ApplyAxisLabelFont(chart3, chartArea);
                chartArea.AxisX.Title = "Uhrzeit (HH:mm)";
                chartArea.AxisX.LabelStyle.Format = "HH:mm";
                chartArea.AxisY.Title = "Num of Sat";
                chartArea.AxisY.LabelStyle.Format = "F0";
                ApplyAxisLineStyles(chartArea);

                chart3.Series.Clear();
                var satSeries = new Series("NumOfSat")
                {
                    ChartType = SeriesChartType.Line,
                    XValueType = ChartValueType.DateTime,
                    YValueType = ChartValueType.Int32,
                    ChartArea = chartArea.Name,
                    IsVisibleInLegend = false,
                    BorderWidth = 3
                };
                chart3.Series.Add(satSeries);

                var orderedGps = GPSposList.OrderBy(pos => pos.timestamp).ToList();
                // With no fixes, the chart keeps an empty series and is only repainted.
                if (!orderedGps.Any())
                {
                    chart3.Invalidate();
                    return;
                }

                foreach (var pos in orderedGps)
                {
                    var timestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)pos.timestamp).LocalDateTime;
                    satSeries.Points.AddXY(timestamp, pos.numSats);
                }

                chartArea.AxisY.Minimum = 0;
                // The fixed 0–25 range means satellite counts above 25 are drawn outside the
                // visible area.
                chartArea.AxisY.Maximum = 25;
                chart3.Invalidate();
            }
            finally
            {
                chart3.ResumeLayout();
            }
        }
    }
}
