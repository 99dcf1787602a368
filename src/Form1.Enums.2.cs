/*
 * Provides three things for the PelvaNix form. The first is a set of small holder types and enums
 * that Form1 uses for route maps, chart date zoom, the data-set tree and grid, and summary totals.
 * The second is an FTP sync ticker that starts at most one background sync per device IP while
 * that device's grid row shows "Online". The third is a GNSS acceleration calculator that parses
 * PUBX,00 sentences, derives longitudinal and lateral acceleration from the change in speed and
 * course, and smooths both with a Butterworth low-pass followed by a moving average. Stages
 * restart whenever the data stream breaks.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Drawing;
using PelvaNix;
using System.Windows.Forms;
using System.Globalization;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms.DataVisualization.Charting;
using System.Threading.Tasks;

namespace PelvaNix
{
    [System.ComponentModel.DesignerCategory("Form")]
    public partial class Form1 : Form
    {
        // Begin: DATAVISUALIZATION (data set) ---#############################################################################################'''
        #region DataVisualization

        private sealed class MapRoutePointValue
        {
            /// <summary>
            /// HasValue separates "no reading" from a real reading of 0, so Value is only
            /// meaningful when this is true.
            /// </summary>
            public bool HasValue { get; set; }
            public double Value { get; set; }
        }

        private sealed class MapRouteValueInfo
        {
            /// <summary>
            /// Label and unit are fixed at construction and have no setters, so one instance can be
            /// shared safely between lookups.
            /// </summary>
            public MapRouteValueInfo(string label, string unit)
            {
                Label = label;
                Unit = unit;
            }

            public string Label { get; }
            public string Unit { get; }
        }

        private sealed class MapRouteSegmentTag
        {
            public string Label { get; set; }
            public string Unit { get; set; }
            public bool HasValue { get; set; }
            public double MinValue { get; set; }
            public double MaxValue { get; set; }

            /// <summary>
            /// Widens the [MinValue, MaxValue] range to include value. The first call sets both
            /// bounds to that value, so the zero defaults never leak into the range. For example,
            /// adding 5, then 2, then 9 gives Min 2 and Max 9.
            /// </summary>
            public void AddValue(double value)
            {
                if (!HasValue)
                {
                    MinValue = value;
                    MaxValue = value;
                    HasValue = true;
                    return;
                }

                if (value < MinValue) MinValue = value;
                if (value > MaxValue) MaxValue = value;
            }
        }

        private sealed class ChartDateZoomItem
        {
            /// <summary>
            /// A null date stands for the unfiltered entry and is shown as "All". Other dates are
            /// shown as day.month.year.
            /// </summary>
            public ChartDateZoomItem(DateTime? date)
            {
                Date = date;
                Text = date.HasValue ? date.Value.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture) : "All";
            }

            public DateTime? Date { get; }

            public string Text { get; }

            /// <summary>
            /// List controls such as combo boxes call ToString to show an item, so they display
            /// Text.
            /// </summary>
            public override string ToString() => Text;
        }

        /// <summary>
        /// Lower-case extensions with the leading dot. A comparison against a file's extension must
        /// match this form.
        /// </summary>
        private static readonly string[] DataSetSupportedExtensions = new[] { ".hex" };
        private static readonly Bitmap TransparentMarkerBitmap = CreateTransparentMarkerBitmap();

        private sealed class DataSetTreeTag
        {
            public string FullPath { get; set; }
            public bool IsFileNode { get; set; }
            public string DisplayPath { get; set; }
        }

        /// <summary>
        /// Every column is a string, so the numbers must already be formatted for display before
        /// they are stored here.
        /// </summary>
        private sealed class DataSetGridEntry
        {
            public string Job { get; set; }
            public string Set { get; set; }
            public string Driver { get; set; }
            public string DistanceKm { get; set; }
            public string VMeanKmh { get; set; }
            public string VMaxKmh { get; set; }
            public string TempMaxC { get; set; }
            public string TempMinC { get; set; }
            public string MeasDate { get; set; }
            public string SumGpsG { get; set; }
            public string FilePath { get; set; }
            public string GpsMs { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// Each Has* flag tells whether its paired maximum or minimum was ever set. Without the
        /// flag, the default 0 could not be told apart from a real measured 0.
        /// </summary>
        private sealed class DataSetSummaryValues
        {
            public int FileCount { get; set; }
            public int DistanceValueCount { get; set; }
            public double TotalDistanceKm { get; set; }
            public double VMeanDistanceKm { get; set; }
            public double VMeanDurationHours { get; set; }
            public bool HasVMax { get; set; }
            public double VMaxKmh { get; set; }
            public bool HasTempMax { get; set; }
            public double TempMaxC { get; set; }
            public bool HasTempMin { get; set; }
            public double TempMinC { get; set; }
            public double GpsWeightedSum { get; set; }
            public double GpsWeightHours { get; set; }
            public int SumGpsGValueCount { get; set; }
            public double TotalSumGpsG { get; set; }
        }

        private enum MapRouteColorMode
        {
            None,
            Speed,
            AccX,
            AccY,
            AccZ,
            Temp
        }

        private enum DataSetGroupingMode
        {
            Filename,
            Date,
            Job,
            Set
        }
        #endregion
    }


    // Begin: FTPSYNC -----################################################################################################################''''
    #region FTPsync
    public static class FtpSyncHandler
    {
        /// <summary>
        /// Called on each timer tick. For every bound row whose Status is "Online", it claims the
        /// row's IP in runningFtpIps and runs SyncWithFtpAsync on the thread pool. The set is the
        /// only guard against parallel syncs to the same IP, so every access to it is under a lock
        /// on the set itself.
        /// </summary>
        public static void TickHandler(
        DataGridView grid,
        HashSet<string> runningFtpIps,
        Func<DataGridViewRow, string> getIp,
        Func<DataGridViewRow, string> getDeviceName,
        string dataStorageBasePath,
        RichTextBox sysLogBox)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Rows without a bound item, such as the grid's new-row placeholder, have no data
                // to read and are skipped.
                if (row.DataBoundItem == null) continue;

                string status = Convert.ToString(row.Cells["Status"].Value);
                string ip = getIp(row);

                if (string.Equals(status, "Online", StringComparison.OrdinalIgnoreCase))
                {
                    // Each device gets its own folder under dataStorageBasePath, named by
                    // getDeviceName.
                    string localDir = Path.Combine(dataStorageBasePath, getDeviceName(row)); // subfolder each different device/ip address

                    bool startSync;
                    lock (runningFtpIps)
                    {
                        // HashSet.Add returns false when the IP is already present, so a sync
                        // still running from an earlier tick is not started a second time.
                        startSync = runningFtpIps.Add(ip);
                    }

                    if (startSync)
                    {
                        Task.Run(async () =>
                        {
                            try
                            {
                                await FtpSyncHelper.SyncWithFtpAsync(ip, localDir, grid, sysLogBox);
                            }
                            catch (Exception ex)
                            {
                                // A failed sync is written to the console and the row's progress
                                // is set to "Fehler" in light pink. The exception is not rethrown,
                                // so the task always ends normally.
                                Console.WriteLine($"[FTP {ip}] Abbruchfehler: {ex.Message}");
                                FtpSyncHelper.SetProgress(grid, ip, "Fehler", Color.LightPink);
                            }
                            finally
                            {
                                // Runs on success and on failure alike, which frees the IP so a
                                // later tick can start a new sync.
                                lock (runningFtpIps)
                                {
                                    runningFtpIps.Remove(ip);
                                }
                            }
                        });
                    }
                }
                else
                {
                    // A row that is not online has its IP dropped from the set, so the next
                    // "Online" tick for it can start a sync again.
                    lock (runningFtpIps)
                    {
                        runningFtpIps.Remove(ip);
                    }
                }
            }
        }

    }
    #endregion


    // Begin: GNSSCALC -----################################################################################################################''''
    #region GNSScalc
    public static class GnssAccelerationCalculator
    {
        private const double KilometersPerHourToMetersPerSecond = 1.0 / 3.6;
        /// <summary>
        /// Samples whose raw resultant acceleration is above this value are treated as GNSS
        /// glitches and reset the filter chain.
        /// </summary>
        private const double MaximumResultantAccelerationMetersPerSecondSquared = 10.0;
        private const double MaximumSpeedKilometersPerHour = 250.0;
        private const int MinimumSatelliteCount = 5;
        private const double ButterworthCutoffFrequencyHz = 1.0;
        /// <summary>
        /// Samples are only emitted once the smoothed speed reaches this value, which is about 1.94
        /// m/s. Below it, course changes are too noisy to give useful lateral values.
        /// </summary>
        private const double MinimumSmoothedSpeedKilometersPerHour = 7.0;
        private const double StandardGravityMetersPerSecondSquared = 9.80665;
        /// <summary>
        /// Adds up the per-sample resultant acceleration in g. For example, 3 m/s² longitudinal and
        /// 4 m/s² lateral give 5 m/s², which is about 0.51 g for that sample. Because it is a sum,
        /// the result grows with both track length and sample rate. sampleFrequencyHz is passed on
        /// from Calculate.
        /// </summary>
        public static double CalculateAccelerationVectorSumG(IEnumerable<GPSpos> positions, out double sampleFrequencyHz)
        {
            return Calculate(positions, out sampleFrequencyHz).Sum(sample =>
                Math.Sqrt(
                    sample.LongitudinalMetersPerSecondSquared * sample.LongitudinalMetersPerSecondSquared +
                    sample.LateralMetersPerSecondSquared * sample.LateralMetersPerSecondSquared) /
                StandardGravityMetersPerSecondSquared);
        }

        /// <summary>
        /// The 1-second window matches the moving average that Calculate applies to longitudinal
        /// acceleration.
        /// </summary>
        public static double GetLongitudinalDisplayDelaySeconds(double sampleFrequencyHz)
        {
            return GetDisplayDelaySeconds(sampleFrequencyHz, 1.0);
        }

        /// <summary>
        /// The 2-second window matches the moving average that Calculate applies to lateral
        /// acceleration and speed.
        /// </summary>
        public static double GetLateralDisplayDelaySeconds(double sampleFrequencyHz)
        {
            return GetDisplayDelaySeconds(sampleFrequencyHz, 2.0);
        }

        /// <summary>
        /// Adds the moving-average delay, (n−1)/2 samples, to the Butterworth DC group delay and
        /// converts the total to seconds. At 10 Hz with a 1-second window, n is 10, giving 4.5
        /// samples, plus about 2.18 samples from the filter. That is about 6.68 samples, or 0.67 s.
        /// With the 2-second window it is about 11.68 samples, or 1.17 s.
        /// </summary>
        private static double GetDisplayDelaySeconds(double sampleFrequencyHz, double movingAverageWindowSeconds)
        {
            // The Butterworth constructor rejects a cutoff at or above half the sample rate. With
            // a 1 Hz cutoff, that means any rate of 2 Hz or less would throw, so this guard
            // returns 0 instead.
            if (sampleFrequencyHz <= 2.0)
            {
                return 0.0;
            }

            int movingAverageWindowSize = Math.Max(1, (int)Math.Round(sampleFrequencyHz * movingAverageWindowSeconds));
            double movingAverageDelaySamples = (movingAverageWindowSize - 1) / 2.0;
            var filter = new ButterworthLowPassFilter(sampleFrequencyHz, ButterworthCutoffFrequencyHz);
            return (movingAverageDelaySamples + filter.LowFrequencyGroupDelaySamples) / sampleFrequencyHz;
        }

        /// <summary>
        /// Returns the smoothed acceleration samples in time order and also reports the estimated
        /// sample rate. When the rate is 2 Hz or less, the list is empty. Each gap, parse failure
        /// or rejected sample resets every filter. A fresh chain then needs a full 2-second window
        /// before anything is emitted again.
        /// </summary>
        public static List<GnssAccelerationEntry> Calculate(IEnumerable<GPSpos> positions, out double sampleFrequencyHz)
        {
            // A null input is treated as empty. Entries with no timestamp or no raw PUBX text are
            // dropped before sorting, so later differences are taken between consecutive valid
            // fixes.
            var orderedPositions = (positions ?? Enumerable.Empty<GPSpos>())
                .Where(position => position.timestamp > 0 && !string.IsNullOrWhiteSpace(position.pubxRaw))
                .OrderBy(position => position.timestamp)
                .ToList();
            sampleFrequencyHz = EstimateSampleFrequencyHz(orderedPositions);

            var samples = new List<GnssAccelerationEntry>(orderedPositions.Count);
            if (sampleFrequencyHz <= 2.0)
            {
                return samples;
            }

            // The 1-second window feeds only the longitudinal average. Lateral acceleration and
            // speed both use the 2-second window.
            int speedMovingAverageWindowSize = Math.Max(1, (int)Math.Round(sampleFrequencyHz));
            int accelerationMovingAverageWindowSize = Math.Max(1, (int)Math.Round(2.0 * sampleFrequencyHz));
            var longitudinalButterworth = new ButterworthLowPassFilter(sampleFrequencyHz, ButterworthCutoffFrequencyHz);
            var lateralButterworth = new ButterworthLowPassFilter(sampleFrequencyHz, ButterworthCutoffFrequencyHz);
            var speedButterworth = new ButterworthLowPassFilter(sampleFrequencyHz, ButterworthCutoffFrequencyHz);
            var longitudinalMovingAverage = new MovingAverageFilter(speedMovingAverageWindowSize);
            var lateralMovingAverage = new MovingAverageFilter(accelerationMovingAverageWindowSize);
            var speedMovingAverage = new MovingAverageFilter(accelerationMovingAverageWindowSize);

            double previousSpeedMetersPerSecond = 0.0;
            double previousCourseRadians = 0.0;
            ulong previousTimestamp = 0;
            bool hasPreviousTimestamp = false;
            // A step longer than 2.5 nominal intervals counts as a break. At 10 Hz that is 250 ms.
            double maximumSampleGapMilliseconds = 2500.0 / sampleFrequencyHz;

            foreach (GPSpos position in orderedPositions)
            {
                // When a sentence cannot be parsed, the chain restarts and the previous speed,
                // course and time are left as they were. The next good fix then has no reliable
                // predecessor and produces zero acceleration.
                if (!TryReadGnssValues(position.pubxRaw, out double speedKilometersPerHour, out double courseDegrees, out int satelliteCount))
                {
                    hasPreviousTimestamp = false;
                    ResetFilters(
                        longitudinalButterworth,
                        lateralButterworth,
                        speedButterworth,
                        longitudinalMovingAverage,
                        lateralMovingAverage,
                        speedMovingAverage);
                    continue;
                }

                double speedMetersPerSecond = speedKilometersPerHour * KilometersPerHourToMetersPerSecond;
                double courseRadians = courseDegrees * Math.PI / 180.0;

                // The time step must be positive and no longer than the gap limit. Without this
                // check, a dropout would turn a large speed change into a huge spurious
                // acceleration.
                bool hasReliablePreviousTimestamp = hasPreviousTimestamp &&
                    position.timestamp > previousTimestamp &&
                    position.timestamp - previousTimestamp <= maximumSampleGapMilliseconds;
                if (hasPreviousTimestamp && !hasReliablePreviousTimestamp)
                {
                    ResetFilters(
                        longitudinalButterworth,
                        lateralButterworth,
                        speedButterworth,
                        longitudinalMovingAverage,
                        lateralMovingAverage,
                        speedMovingAverage);
                }
                // The first fix after a break has no predecessor, so it enters the filters with
                // zero acceleration.
                double rawLongitudinalAcceleration = 0.0;
                double rawLateralAcceleration = 0.0;

                if (hasReliablePreviousTimestamp)
                {
                    double speedDelta = speedMetersPerSecond - previousSpeedMetersPerSecond;
                    double courseDelta = courseRadians - previousCourseRadians;
                    // Atan2(sin, cos) folds the raw difference into (−π, π]. For example, a course
                    // of 359° followed by 1° gives −358°, which folds to +2°.
                    double normalizedCourseDelta = Math.Atan2(Math.Sin(courseDelta), Math.Cos(courseDelta));

                    double stepSeconds = (position.timestamp - previousTimestamp) / 1000.0;
                    rawLongitudinalAcceleration = speedDelta / stepSeconds;
                    // Lateral acceleration is speed times the sine of the turn per time step. At
                    // 20 m/s, a 2° turn over 0.1 s gives 20 × 0.0349 / 0.1, which is about 6.98
                    // m/s².
                    rawLateralAcceleration = speedMetersPerSecond * Math.Sin(normalizedCourseDelta) / stepSeconds;
                }

                // A sample is accepted only if all three hold: the raw resultant is at most 10
                // m/s², the speed is at most 250 km/h, and at least 5 satellites are in use.
                bool acceptedSample =
                    Math.Sqrt(
                        rawLongitudinalAcceleration * rawLongitudinalAcceleration +
                        rawLateralAcceleration * rawLateralAcceleration) <= MaximumResultantAccelerationMetersPerSecondSquared &&
                    speedKilometersPerHour <= MaximumSpeedKilometersPerHour &&
                    satelliteCount >= MinimumSatelliteCount;
                if (acceptedSample)
                {
                    double longitudinalFiltered = longitudinalButterworth.Process(rawLongitudinalAcceleration);
                    double lateralFiltered = lateralButterworth.Process(rawLateralAcceleration);
                    double speedFiltered = speedButterworth.Process(speedMetersPerSecond);
                    double longitudinal = longitudinalMovingAverage.Process(longitudinalFiltered);
                    double lateral = lateralMovingAverage.Process(lateralFiltered);
                    double smoothedSpeedMetersPerSecond = speedMovingAverage.Process(speedFiltered);
                    // Output waits until all three moving averages hold a full window. This keeps
                    // the partial averages of a freshly reset chain out of the result. At 10 Hz,
                    // that needs 20 accepted samples in a row.
                    if (longitudinalMovingAverage.IsFull &&
                        lateralMovingAverage.IsFull &&
                        speedMovingAverage.IsFull &&
                        smoothedSpeedMetersPerSecond >= MinimumSmoothedSpeedKilometersPerHour * KilometersPerHourToMetersPerSecond)
                    {
                        samples.Add(new GnssAccelerationEntry
                        {
                            Timestamp = position.timestamp,
                            SpeedMetersPerSecond = smoothedSpeedMetersPerSecond,
                            CourseRadians = courseRadians,
                            LongitudinalMetersPerSecondSquared = longitudinal,
                            LateralMetersPerSecondSquared = lateral
                        });
                    }
                }
                else
                {
                    ResetFilters(
                        longitudinalButterworth,
                        lateralButterworth,
                        speedButterworth,
                        longitudinalMovingAverage,
                        lateralMovingAverage,
                        speedMovingAverage);
                    // Clearing the flag makes the next fix start without a predecessor, so the
                    // rejected values are never used as a basis for a difference.
                    hasPreviousTimestamp = false;
                }

                // The previous values are stored even for a rejected sample. They are only used
                // again after a later accepted sample sets the flag.
                previousSpeedMetersPerSecond = speedMetersPerSecond;
                previousCourseRadians = courseRadians;
                previousTimestamp = position.timestamp;
                if (acceptedSample)
                {
                    hasPreviousTimestamp = true;
                }
            }

            return samples;
        }

        /// <summary>
        /// Averages only the increasing steps shorter than one second, so pauses and duplicate
        /// timestamps do not lower the estimate. For example, timestamps of 0, 100, 200 and 1500 ms
        /// count two 100 ms steps and skip the 1300 ms step. That gives an average of 100 ms, or 10
        /// Hz. Fewer than two samples give 0.
        /// </summary>
        private static double EstimateSampleFrequencyHz(IReadOnlyList<GPSpos> samples)
        {
            if (samples == null || samples.Count < 2)
            {
                return 0.0;
            }

            double totalDifferenceMilliseconds = 0.0;
            int validIntervalCount = 0;
            for (int index = 1; index < samples.Count; index++)
            {
                ulong currentTimestamp = samples[index].timestamp;
                ulong previousTimestamp = samples[index - 1].timestamp;
                if (currentTimestamp <= previousTimestamp)
                {
                    continue;
                }

                ulong differenceMilliseconds = currentTimestamp - previousTimestamp;
                if (differenceMilliseconds < 1000)
                {
                    totalDifferenceMilliseconds += differenceMilliseconds;
                    validIntervalCount++;
                }
            }

            if (validIntervalCount == 0 || totalDifferenceMilliseconds <= 0.0)
            {
                return 0.0;
            }

            double averageDifferenceMilliseconds = totalDifferenceMilliseconds / validIntervalCount;
            return 1000.0 / averageDifferenceMilliseconds;
        }

        private static void ResetFilters(
            ButterworthLowPassFilter longitudinalButterworth,
            ButterworthLowPassFilter lateralButterworth,
            ButterworthLowPassFilter speedButterworth,
            MovingAverageFilter longitudinalMovingAverage,
            MovingAverageFilter lateralMovingAverage,
            MovingAverageFilter speedMovingAverage)
        {
            longitudinalButterworth.Reset();
            lateralButterworth.Reset();
            speedButterworth.Reset();
            longitudinalMovingAverage.Reset();
            lateralMovingAverage.Reset();
            speedMovingAverage.Reset();
        }

        /// <summary>
        /// The outputs are set to zero first, so a failed parse never leaves them unassigned. The
        /// result is true only when every field parses, the speed is not negative, and the course
        /// lies between 0 and 360 degrees.
        /// </summary>
        private static bool TryReadGnssValues(
            string pubxSentence,
            out double speedKilometersPerHour,
            out double courseDegrees,
            out int satelliteCount)
        {
            speedKilometersPerHour = 0.0;
            courseDegrees = 0.0;
            satelliteCount = 0;

            // PUBX,00 pflichtfeldweise: 0 $PUBX, 1 '00', 8 'NF/DR', 11 km/h, 12 Kurs, 18 Satellitenanzahl.
            string[] fields = pubxSentence.TrimEnd('\r', '\n').Split(',');
            // The sentence must have exactly 21 comma-separated fields. The check is done before
            // any indexing, so fields[8] through fields[18] are always in range.
            if (fields.Length != 21 ||
                !string.Equals(fields[0], "$PUBX", StringComparison.Ordinal) ||
                !string.Equals(fields[1], "00", StringComparison.Ordinal) ||
                string.Equals(fields[8], "NF", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return
                double.TryParse(fields[11], NumberStyles.Float, CultureInfo.InvariantCulture, out speedKilometersPerHour) &&
                double.TryParse(fields[12], NumberStyles.Float, CultureInfo.InvariantCulture, out courseDegrees) &&
                int.TryParse(fields[18], NumberStyles.Integer, CultureInfo.InvariantCulture, out satelliteCount) &&
                speedKilometersPerHour >= 0.0 &&
                courseDegrees >= 0.0 &&
                courseDegrees <= 360.0;
        }

        /// <summary>
        /// A second-order Butterworth low-pass filter in direct form I. It keeps the last two
        /// inputs and the last two outputs as state. The coefficients come from a bilinear
        /// transform with prewarping, so the −3 dB point falls exactly at the cutoff frequency.
        /// </summary>
        private sealed class ButterworthLowPassFilter
        {
            private readonly double b0;
            private readonly double b1;
            private readonly double b2;
            private readonly double a1;
            private readonly double a2;
            private bool isInitialized;
            private double x1;
            private double x2;
            private double y1;
            private double y2;

            public double LowFrequencyGroupDelaySamples { get; }

            public ButterworthLowPassFilter(double sampleFrequencyHz, double cutoffFrequencyHz)
            {
                if (sampleFrequencyHz <= 0) throw new ArgumentOutOfRangeException(nameof(sampleFrequencyHz));
                if (cutoffFrequencyHz <= 0 || cutoffFrequencyHz >= sampleFrequencyHz / 2.0)
                    throw new ArgumentOutOfRangeException(nameof(cutoffFrequencyHz));

                // Prewarping with tan(π·fc/fs) makes up for the frequency warping of the bilinear
                // transform. At fs = 10 Hz and fc = 1 Hz, this gives about 0.325.
                double analogPrewarp = Math.Tan(Math.PI * cutoffFrequencyHz / sampleFrequencyHz);
                double analogPrewarpSquared = analogPrewarp * analogPrewarp;
                double normalizationFactor = 1.0 / (1.0 + Math.Sqrt(2.0) * analogPrewarp + analogPrewarpSquared);

                b0 = analogPrewarpSquared * normalizationFactor;
                b1 = 2.0 * b0;
                b2 = b0;
                a1 = 2.0 * (analogPrewarpSquared - 1.0) * normalizationFactor;
                a2 = (1.0 - Math.Sqrt(2.0) * analogPrewarp + analogPrewarpSquared) * normalizationFactor;

                // Die finite z-Ableitung des Phasenwinkels liefert bei DC die Ausgangsverzoegerung im Durchlassbereich.
                double numeratorAtDc = b0 + b1 + b2;
                double denominatorAtDc = 1.0 + a1 + a2;
                // Because b1 = 2·b0 and b2 = b0, the first term is always 1. At 10 Hz and 1 Hz, a1
                // is about −1.143 and a2 is about 0.413. The second term is then about −1.176, so
                // the delay is about 2.18 samples.
                LowFrequencyGroupDelaySamples = (b1 + 2.0 * b2) / numeratorAtDc - (a1 + 2.0 * a2) / denominatorAtDc;
            }

            /// <summary>
            /// Priming all four state values with the first input makes a constant input pass
            /// through unchanged, because the DC gain is 1.
            /// </summary>
            public double Process(double value)
            {
                // Mit dem ersten Wert beginnt der Filter ohne kuenstlichen Einschwingstoss.
                if (!isInitialized)
                {
                    x1 = value;
                    x2 = value;
                    y1 = value;
                    y2 = value;
                    isInitialized = true;
                    return value;
                }

                // This is the difference equation y[n] = b0·x[n] + b1·x[n−1] + b2·x[n−2] −
                // a1·y[n−1] − a2·y[n−2]. The state values then shift by one step.
                double output = b0 * value + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = value;
                y2 = y1;
                y1 = output;
                return output;
            }

            /// <summary>
            /// Clearing isInitialized means the next call to Process primes the state again. The
            /// zeroed history values are therefore never used in the difference equation.
            /// </summary>
            public void Reset()
            {
                isInitialized = false;
                x1 = 0.0;
                x2 = 0.0;
                y1 = 0.0;
                y2 = 0.0;
            }
        }

        /// <summary>
        /// A running mean over the last windowSize values. A running sum avoids adding up the whole
        /// queue on every call.
        /// </summary>
        private sealed class MovingAverageFilter
        {
            private readonly int windowSize;
            private readonly Queue<double> values;
            private double sum;

            public MovingAverageFilter(int windowSize)
            {
                if (windowSize <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(windowSize));
                }

                this.windowSize = windowSize;
                values = new Queue<double>(windowSize);
            }

            public bool IsFull => values.Count == windowSize;

            /// <summary>
            /// Until the window is full, it divides by the current count, not by windowSize. For
            /// example, with a window of 3, the inputs 3 and 6 give 4.5, then 9 gives 6. After
            /// that, 12 removes the 3 and gives 9.
            /// </summary>
            public double Process(double value)
            {
                values.Enqueue(value);
                sum += value;
                if (values.Count > windowSize)
                {
                    sum -= values.Dequeue();
                }
                return sum / values.Count;
            }

            /// <summary>
            /// Clearing both the queue and the sum keeps the two consistent, so IsFull is false
            /// again after a reset.
            /// </summary>
            public void Reset()
            {
                values.Clear();
                sum = 0.0;
            }
        }
    }
    #endregion
}
