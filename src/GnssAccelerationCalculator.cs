/*
 * Turns time-ordered positioning samples into per-sample longitudinal and lateral accelerations in
 * one of two ways. The GarleraOctober2026 variant, which Calculate uses unless told otherwise,
 * works causally: a Butterworth low-pass is followed by a trailing moving average, and the chain
 * restarts on gaps or bad readings. The ECE variant works offline: raw derivatives come first,
 * then forward-backward Butterworth passes and centered means over the whole record. Both variants
 * pre-filter input the same way, estimate the sample rate from timestamps and read values through
 * TryReadGnssValues. Summary helpers reduce a result list to a summed resultant in g or to
 * directional peaks, and the delay helpers quantify the lag of the causal chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PelvaNix
{
    public static class GnssAccelerationCalculator
    {
        private const double KilometersPerHourToMetersPerSecond = 1000.0 / 3600.0;
        /// <summary>
        /// Both variants treat a sample as implausible if its derived resultant exceeds 10 m/s²
        /// (about 1.02 g), its speed exceeds 250 km/h or it has fewer than 5 satellites; the ECE
        /// variant repeats these limits as literals.
        /// </summary>
        private const double MaximumResultantAccelerationMetersPerSecondSquared = 10.0;
        private const double MaximumSpeedKilometersPerHour = 250.0;
        private const int MinimumSatelliteCount = 5;
        /// <summary>
        /// The cutoff must stay below half the sample rate or the filter constructor throws, which
        /// is why every caller stops at rates of 2 Hz or less.
        /// </summary>
        private const double ButterworthCutoffFrequencyHz = 1.0;
        /// <summary>
        /// Compared against smoothed speed after conversion to m/s, so the threshold is about 1.94
        /// m/s.
        /// </summary>
        private const double MinimumSmoothedSpeedKilometersPerHour = 7.0;
        private const double StandardGravityMetersPerSecondSquared = 9.80665;

        /// <summary>
        /// Runs the GarleraOctober2026 variant. If the estimated rate is 2 Hz or less the list is
        /// empty and the sum is 0.
        /// </summary>
        public static double CalculateAccelerationVectorSumG(
            IEnumerable<GPSpos> positions,
            out double sampleFrequencyHz)
        {
            return CalculateAccelerationVectorSumG(Calculate(positions, out sampleFrequencyHz));
        }

        /// <summary>
        /// Adds each entry's resultant magnitude divided by standard gravity, so the value grows
        /// with the number of entries rather than being a peak. For example, longitudinal 3 and
        /// lateral 4 m/s² contribute 5 / 9.80665 ≈ 0.51 g. A null or empty list gives 0.
        /// </summary>
        public static double CalculateAccelerationVectorSumG(
            IEnumerable<GnssAccelerationEntry> accelerations)
        {
            return (accelerations ?? Enumerable.Empty<GnssAccelerationEntry>()).Sum(sample =>
                Math.Sqrt(
                    (sample.LongitudinalMetersPerSecondSquared * sample.LongitudinalMetersPerSecondSquared)
                    + (sample.LateralMetersPerSecondSquared * sample.LateralMetersPerSecondSquared))
                / StandardGravityMetersPerSecondSquared);
        }

        /// <summary>
        /// Left and forward peaks are the largest positive lateral and longitudinal values, while
        /// right and brake peaks are the most negative ones, so those two come back as negative
        /// numbers. All four start at 0, so a direction never reached reports 0, as does a null or
        /// empty list.
        /// </summary>
        public static void CalculateDirectionalExtrema(
            IEnumerable<GnssAccelerationEntry> accelerations,
            out double maximumLeftAcceleration,
            out double maximumRightAcceleration,
            out double maximumBrakeAcceleration,
            out double maximumForwardAcceleration)
        {
            maximumLeftAcceleration = 0;
            maximumRightAcceleration = 0;
            maximumBrakeAcceleration = 0;
            maximumForwardAcceleration = 0;

            foreach (GnssAccelerationEntry acceleration in accelerations ?? Enumerable.Empty<GnssAccelerationEntry>())
            {
                maximumLeftAcceleration = Math.Max(maximumLeftAcceleration, acceleration.LateralMetersPerSecondSquared);
                maximumRightAcceleration = Math.Min(maximumRightAcceleration, acceleration.LateralMetersPerSecondSquared);
                maximumBrakeAcceleration = Math.Min(maximumBrakeAcceleration, acceleration.LongitudinalMetersPerSecondSquared);
                maximumForwardAcceleration = Math.Max(maximumForwardAcceleration, acceleration.LongitudinalMetersPerSecondSquared);
            }
        }

        /// <summary>
        /// The 1 s and 2 s windows match the longitudinal and the lateral/speed moving averages
        /// built in the causal variant. The ECE variant filters forward and backward and has no
        /// such lag.
        /// </summary>
        public static double GetLongitudinalDisplayDelaySeconds(double sampleFrequencyHz)
        {
            return GetDisplayDelaySeconds(sampleFrequencyHz, 1.0);
        }

        public static double GetLateralDisplayDelaySeconds(double sampleFrequencyHz)
        {
            return GetDisplayDelaySeconds(sampleFrequencyHz, 2.0);
        }

        private static double GetDisplayDelaySeconds(
            double sampleFrequencyHz,
            double movingAverageWindowSeconds)
        {
            // This is the same threshold at which Calculate returns no data, and it keeps the
            // Butterworth constructor from throwing.
            if (sampleFrequencyHz <= 2.0)
                return 0;

            // A trailing mean of N samples lags by (N - 1) / 2 samples; at 10 Hz the longitudinal
            // window is 10, giving 4.5 samples.
            int movingAverageWindowSize = Math.Max(1, (int)Math.Round(sampleFrequencyHz * movingAverageWindowSeconds));
            double movingAverageDelaySamples = (movingAverageWindowSize - 1) / 2.0;

            ButterworthLowPassFilter butterworthFilter =
                new ButterworthLowPassFilter(sampleFrequencyHz, ButterworthCutoffFrequencyHz);

            // Adds the filter's zero-frequency group delay and converts samples to seconds. At 10
            // Hz the Butterworth lag is about 2.18 samples, so the longitudinal delay is about
            // (4.5 + 2.18) / 10 ≈ 0.67 s. The lateral delay, with a 20-sample window, is about
            // (9.5 + 2.18) / 10 ≈ 1.17 s.
            return (movingAverageDelaySamples + butterworthFilter.LowFrequencyGroupDelaySamples)
                   / sampleFrequencyHz;
        }

        public static List<GnssAccelerationEntry> Calculate(
            IEnumerable<GPSpos> positions,
            out double sampleFrequencyHz)
        {
            return Calculate(positions, out sampleFrequencyHz, CancellationToken.None, null, CalculationVersion.GarleraOctober2026);
        }

        /// <summary>
        /// Either hands off to the ECE variant or runs the causal variant below. The progress
        /// callback receives fractions from 0 to 1, and cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        public static List<GnssAccelerationEntry> Calculate(
            IEnumerable<GPSpos> positions,
            out double sampleFrequencyHz,
            CancellationToken cancellationToken,
            Action<double> progress,
            CalculationVersion version = CalculationVersion.GarleraOctober2026)
        {
            if (version == CalculationVersion.EceNovember2026)
            {
                return CalculateEce(positions, out sampleFrequencyHz, cancellationToken, progress);
            }
            // Keeps only samples with a positive timestamp and some source of speed, then sorts
            // them by time because the derivatives and the gap check assume increasing timestamps.
            List<GPSpos> samples = (positions ?? Enumerable.Empty<GPSpos>())
                .Where(position => position.timestamp > 0
                                   && (position.ReferenceSpeedKilometersPerHour.HasValue
                                       || !string.IsNullOrWhiteSpace(position.pubxRaw)))
                .OrderBy(position => position.timestamp)
                .ToList();

            sampleFrequencyHz = EstimateSampleFrequencyHz(samples);

            List<GnssAccelerationEntry> accelerations = new List<GnssAccelerationEntry>(samples.Count);
            // At or below 2 Hz the Butterworth constructor would reject the 1 Hz cutoff, so an
            // empty list is returned and the caller can see the low rate in sampleFrequencyHz.
            if (sampleFrequencyHz <= 2.0)
                return accelerations;

            // Longitudinal acceleration is averaged over about 1 s, and lateral acceleration and
            // speed over about 2 s; at 10 Hz that is 10 and 20 samples. These are the same windows
            // GetDisplayDelaySeconds assumes.
            int movingAverageWindowSize = Math.Max(1, (int)Math.Round(sampleFrequencyHz));
            int velocityMovingAverageWindowSize = Math.Max(1, (int)Math.Round(2.0 * sampleFrequencyHz));
            // Each channel needs its own filter instances because every filter keeps history for a
            // single stream.
            ButterworthLowPassFilter longitudinalButterworth =
                new ButterworthLowPassFilter(sampleFrequencyHz, ButterworthCutoffFrequencyHz);
            ButterworthLowPassFilter lateralButterworth =
                new ButterworthLowPassFilter(sampleFrequencyHz, ButterworthCutoffFrequencyHz);
            ButterworthLowPassFilter speedButterworth =
                new ButterworthLowPassFilter(sampleFrequencyHz, ButterworthCutoffFrequencyHz);
            MovingAverageFilter longitudinalMovingAverage = new MovingAverageFilter(movingAverageWindowSize);
            MovingAverageFilter lateralMovingAverage = new MovingAverageFilter(velocityMovingAverageWindowSize);
            MovingAverageFilter speedMovingAverage = new MovingAverageFilter(velocityMovingAverageWindowSize);

            double previousSpeedMetersPerSecond = 0;
            double previousCourseRadians = 0;
            ulong previousTimestampMilliseconds = 0;
            bool previousSampleUsable = false;
            // A step longer than 2.5 nominal intervals counts as a gap. At 10 Hz the limit is 250
            // ms, so one dropped sample (a 200 ms step) stays contiguous but two dropped samples
            // (300 ms) do not.
            double maximumGapMilliseconds = 2500.0 / sampleFrequencyHz;

            for (int index = 0; index < samples.Count; index++)
            {
                // Every 4096 samples the loop checks for cancellation and reports the fraction
                // processed. The masked test is true at index 0, so both also happen before the
                // first sample.
                if ((index & 4095) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Invoke(samples.Count > 0 ? (double)index / samples.Count : 1.0);
                }
                GPSpos position = samples[index];
                if (!TryReadGnssValues(
                        position,
                        out double speedKilometersPerHour,
                        out double courseDegrees,
                        out int satelliteCount))
                {
                    // An unreadable sample breaks the chain: the filters restart, and the next
                    // readable sample cannot form a derivative with an older one.
                    previousSampleUsable = false;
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
                // A sample is contiguous only if the previous sample was usable and the timestamp
                // rose strictly, by no more than the gap limit; equal timestamps are not
                // contiguous.
                bool contiguousSample = previousSampleUsable
                                        && position.timestamp > previousTimestampMilliseconds
                                        && position.timestamp - previousTimestampMilliseconds <= maximumGapMilliseconds;
                // Filters are reset only when a usable chain ends at a gap; when the previous
                // sample was unusable, the filters were already reset.
                if (previousSampleUsable && !contiguousSample)
                {
                    ResetFilters(
                        longitudinalButterworth,
                        lateralButterworth,
                        speedButterworth,
                        longitudinalMovingAverage,
                        lateralMovingAverage,
                        speedMovingAverage);
                }

                // Non-contiguous samples enter the filters with zero accelerations, so their
                // plausibility rests only on speed and satellite count.
                double derivedLongitudinalAcceleration = 0;
                double derivedLateralAcceleration = 0;
                if (contiguousSample)
                {
                    double speedDeltaMetersPerSecond = speedMetersPerSecond - previousSpeedMetersPerSecond;
                    double courseDeltaRadians = courseRadians - previousCourseRadians;
                    // Wraps the course change into -π..π so that crossing north does not read as a
                    // full turn: going from 359° to 1° gives -358°, which wraps to +2°.
                    double wrappedCourseDeltaRadians =
                        Math.Atan2(Math.Sin(courseDeltaRadians), Math.Cos(courseDeltaRadians));

                    // The speed difference is divided by the actual timestamp step, so a step over
                    // one missing sample gives the same rate. A 0.3 m/s rise in 100 ms gives 3 m/s².
                    double stepSeconds = (position.timestamp - previousTimestampMilliseconds) / 1000.0;
                    derivedLongitudinalAcceleration = speedDeltaMetersPerSecond / stepSeconds;
                    // Speed times the sine of the heading change per step, scaled to per second.
                    // At 20 m/s with a 1° change in 100 ms this is 20 × 0.01745 × 10 ≈ 3.49 m/s².
                    derivedLateralAcceleration =
                        (speedMetersPerSecond * Math.Sin(wrappedCourseDeltaRadians)) / stepSeconds;
                }

                bool plausibleSample = Math.Sqrt(
                           (derivedLongitudinalAcceleration * derivedLongitudinalAcceleration)
                           + (derivedLateralAcceleration * derivedLateralAcceleration))
                       <= MaximumResultantAccelerationMetersPerSecondSquared
                       && speedKilometersPerHour <= MaximumSpeedKilometersPerHour
                       && satelliteCount >= MinimumSatelliteCount;

                if (plausibleSample)
                {
                    // Each channel is low-passed and then averaged. Speed goes through the same
                    // chain, so the reported speed lags by the same amount as the accelerations.
                    double butterworthlong =
                        longitudinalButterworth.Process(derivedLongitudinalAcceleration);

                    double butterworthlat =
                        lateralButterworth.Process(derivedLateralAcceleration);

                    double butterworthspeed =
                        speedButterworth.Process(speedMetersPerSecond);

                    double movingAverageLongitudinal =
                        longitudinalMovingAverage.Process(butterworthlong);

                    double movingAverageLateral =
                        lateralMovingAverage.Process(butterworthlat);

                    double movingAverageSpeed =
                        speedMovingAverage.Process(butterworthspeed);

                    // Entries are emitted only once every window is full, so at 10 Hz the first 19
                    // samples after any reset produce nothing. Smoothed speeds below 7 km/h are
                    // dropped. The stored course is the raw, unfiltered value.
                    if (longitudinalMovingAverage.IsFull
                        && lateralMovingAverage.IsFull
                        && speedMovingAverage.IsFull
                        && movingAverageSpeed >= MinimumSmoothedSpeedKilometersPerHour * KilometersPerHourToMetersPerSecond)
                    {
                        accelerations.Add(new GnssAccelerationEntry
                        {
                            Timestamp = position.timestamp,
                            SpeedMetersPerSecond = movingAverageSpeed,
                            CourseRadians = courseRadians,
                            LongitudinalMetersPerSecondSquared = movingAverageLongitudinal,
                            LateralMetersPerSecondSquared = movingAverageLateral
                        });
                    }
                }
                else
                {
                    // An implausible sample discards all filter history so its spike cannot reach
                    // later outputs, and it breaks contiguity for the next sample.
                    ResetFilters(
                        longitudinalButterworth,
                        lateralButterworth,
                        speedButterworth,
                        longitudinalMovingAverage,
                        lateralMovingAverage,
                        speedMovingAverage);
                    previousSampleUsable = false;
                }

                // These are stored even for implausible samples. Because previousSampleUsable is
                // then false, the next sample will not form a derivative against them.
                previousSpeedMetersPerSecond = speedMetersPerSecond;
                previousCourseRadians = courseRadians;
                previousTimestampMilliseconds = position.timestamp;

                if (plausibleSample)
                {
                    previousSampleUsable = true;
                }
            }
            progress?.Invoke(1);

            return accelerations;
        }

        /// <summary>
        /// Averages the steps between consecutive timestamps, skipping steps that do not increase
        /// and steps of 1 s or more as gaps. For example, timestamps 1000, 1100, 1200, 2500, 2600
        /// give steps of 100, 100 and 100 (1300 is skipped), so the rate is 1000 / 100 = 10 Hz.
        /// Fewer than two samples, or no valid step, yields 0.
        /// </summary>
        private static double EstimateSampleFrequencyHz(IReadOnlyList<GPSpos> samples)
        {
            if (samples == null || samples.Count < 2)
                return 0;

            double intervalMillisecondsSum = 0;
            int intervalCount = 0;

            for (int index = 1; index < samples.Count; index++)
            {
                ulong currentTimestampMilliseconds = samples[index].timestamp;
                ulong previousTimestampMilliseconds = samples[index - 1].timestamp;

                if (currentTimestampMilliseconds <= previousTimestampMilliseconds)
                    continue;

                ulong intervalMilliseconds = currentTimestampMilliseconds - previousTimestampMilliseconds;
                if (intervalMilliseconds >= 1000)
                    continue;

                intervalMillisecondsSum += intervalMilliseconds;
                intervalCount++;
            }

            if (intervalCount == 0 || intervalMillisecondsSum <= 0)
                return 0;

            double averageIntervalMilliseconds = intervalMillisecondsSum / intervalCount;
            return 1000.0 / averageIntervalMilliseconds;
        }

        /// <summary>
        /// All six filters are cleared together so the three channels restart from the same sample.
        /// </summary>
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
        /// Reference speed and course are used only when both are present, with numSats as the
        /// satellite count and no range checks; otherwise the PUBX sentence is parsed.
        /// </summary>
        private static bool TryReadGnssValues(
            GPSpos position,
            out double speedKilometersPerHour,
            out double courseDegrees,
            out int satelliteCount)
        {
            if (position.ReferenceSpeedKilometersPerHour.HasValue &&
                position.ReferenceCourseDegrees.HasValue)
            {
                speedKilometersPerHour = position.ReferenceSpeedKilometersPerHour.Value;
                courseDegrees = position.ReferenceCourseDegrees.Value;
                satelliteCount = position.numSats;
                return true;
            }

            return TryReadGnssValues(
                position.pubxRaw,
                out speedKilometersPerHour,
                out courseDegrees,
                out satelliteCount);
        }

        private static bool TryReadGnssValues(
            string pubxSentence,
            out double speedKilometersPerHour,
            out double courseDegrees,
            out int satelliteCount)
        {
            speedKilometersPerHour = 0;
            courseDegrees = 0;
            satelliteCount = 0;

            if (pubxSentence == null)
                return false;

            // A trailing CR or LF is stripped before splitting. The sentence is rejected unless it
            // has exactly 21 comma fields, starts with $PUBX and carries 00 in field 1, and it is
            // also rejected if field 8 reads NF in any case.
            string[] parts = pubxSentence.TrimEnd('\r', '\n').Split(',');
            if (parts.Length != 21
                || !string.Equals(parts[0], "$PUBX", StringComparison.Ordinal)
                || !string.Equals(parts[1], "00", StringComparison.Ordinal)
                || string.Equals(parts[8], "NF", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Fields 11, 12 and 18 are read as speed in km/h, course in degrees and satellite
            // count. Invariant culture is used so that a dot decimal separator parses whatever the
            // system locale. A negative speed, or a course outside 0..360, rejects the sample; on
            // false the caller discards the out values.
            return double.TryParse(
                       parts[11],
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out speedKilometersPerHour)
                   && double.TryParse(
                       parts[12],
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out courseDegrees)
                   && int.TryParse(
                       parts[18],
                       System.Globalization.NumberStyles.Integer,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out satelliteCount)
                   && speedKilometersPerHour >= 0
                   && courseDegrees >= 0 && courseDegrees <= 360;
        }

        /// <summary>
        /// Works offline in three passes. The first derives raw accelerations from consecutive
        /// readable samples, with no timestamp gap check and no filter resets, and keeps the
        /// entries that pass the plausibility limits. The second smooths the whole kept series with
        /// zero-phase Butterworth passes and centered means. The third drops entries whose smoothed
        /// speed is below 7 km/h. Because smoothing runs over the kept entries in sequence,
        /// neighbours on either side of a removed sample or a time gap are averaged together.
        /// </summary>
        private static List<GnssAccelerationEntry> CalculateEce(IEnumerable<GPSpos> positions, out double frequency, CancellationToken cancellation, Action<double> progress)
        {
            List<GPSpos> samples = (positions ?? Enumerable.Empty<GPSpos>()).Where(p => p.timestamp > 0 && (p.ReferenceSpeedKilometersPerHour.HasValue || !string.IsNullOrWhiteSpace(p.pubxRaw))).OrderBy(p => p.timestamp).ToList();
            frequency = EstimateSampleFrequencyHz(samples);
            var result = new List<GnssAccelerationEntry>();
            if (frequency <= 2.0) return result;

            double previousSpeed = 0, previousCourse = 0;
            bool previousUsable = false;
            for (int i = 0; i < samples.Count; i++)
            {
                // Progress in this loop is scaled into 0..0.20; it is then reported as 0.65 after
                // filtering and 1 at the end.
                if ((i & 4095) == 0) { cancellation.ThrowIfCancellationRequested(); progress?.Invoke(0.20 * i / Math.Max(1.0, samples.Count)); }
                if (!TryReadGnssValues(samples[i], out double speedKilometersPerHour, out double courseDegrees, out int satelliteCount)) { previousUsable = false; continue; }
                double speed = speedKilometersPerHour / 3.6, course = courseDegrees * Math.PI / 180.0;
                // The first readable sample, and any sample following an unreadable one, gets zero
                // accelerations. The previous speed and course advance even when the sample then
                // fails plausibility, so the next derivative is taken from the rejected reading.
                // Changes are divided by the actual step; a repeated timestamp uses the estimated rate.
                ulong step = i > 0 ? samples[i].timestamp - samples[i - 1].timestamp : 0;
                double rate = step > 0 ? 1000.0 / step : frequency;
                double dv = previousUsable ? (speed - previousSpeed) * rate : 0;
                double lateral = previousUsable ? speed * Math.Sin(Math.Atan2(Math.Sin(course - previousCourse), Math.Cos(course - previousCourse))) * rate : 0;
                previousSpeed = speed; previousCourse = course; previousUsable = true;
                if (Math.Sqrt(dv * dv + lateral * lateral) <= MaximumResultantAccelerationMetersPerSecondSquared && speedKilometersPerHour <= MaximumSpeedKilometersPerHour && satelliteCount >= MinimumSatelliteCount)
                {
                    result.Add(new GnssAccelerationEntry { Timestamp = samples[i].timestamp, SpeedMetersPerSecond = speed, CourseRadians = course, LongitudinalMetersPerSecondSquared = dv, LateralMetersPerSecondSquared = lateral });
                }
            }

            // Required: with an empty input, ZeroPhaseFilter would compute a padding of -1 and a
            // negative array length.
            if (result.Count == 0) return result;
            double[] longitudinal = ZeroPhaseFilter(result.Select(p => p.LongitudinalMetersPerSecondSquared).ToArray(), frequency, cancellation);
            double[] lateral2 = ZeroPhaseFilter(result.Select(p => p.LateralMetersPerSecondSquared).ToArray(), frequency, cancellation);
            double[] speed2 = ZeroPhaseFilter(result.Select(p => p.SpeedMetersPerSecond).ToArray(), frequency, cancellation);
            progress?.Invoke(0.65);
            // The longitudinal window is the largest odd number not above the rate, plus one, and
            // the lateral and speed windows span about two seconds. At 10 Hz these are 2×5+1 = 11
            // and 2×10+1 = 21 samples.
            int dv1Window = 2 * (int)Math.Floor(frequency / 2.0) + 1;
            int window = 2 * (int)Math.Round(frequency) + 1;
            longitudinal = CenteredMean(longitudinal, dv1Window, cancellation);
            lateral2 = CenteredMean(lateral2, window, cancellation);
            speed2 = CenteredMean(speed2, window, cancellation);
            var output = new List<GnssAccelerationEntry>(result.Count);
            for (int i = 0; i < result.Count; i++)
            {
                if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested();
                // 7 km/h expressed in m/s and compared against smoothed speed; timestamp and
                // course stay the raw values of each kept entry.
                if (speed2[i] < MinimumSmoothedSpeedKilometersPerHour / 3.6) continue;
                var item = result[i];
                item.SpeedMetersPerSecond = speed2[i];
                item.LongitudinalMetersPerSecondSquared = longitudinal[i];
                item.LateralMetersPerSecondSquared = lateral2[i];
                output.Add(item);
            }
            progress?.Invoke(1);
            return output;
        }

        /// <summary>
        /// Runs the 1 Hz Butterworth forward and then backward over the same buffer, resetting in
        /// between, so the phase lags cancel and the output is not shifted in time. Up to 9 samples
        /// are added at each end by point reflection about the end value, which reduces start-up
        /// transients. For values 1, 2, 4 with a pad of 2, the front becomes -2, 0 and the tail 6,
        /// 7. A single value gets no padding.
        /// </summary>
        private static double[] ZeroPhaseFilter(double[] values, double frequency, CancellationToken cancellation)
        {
            int pad = Math.Min(9, values.Length - 1);
            double[] padded = new double[values.Length + 2 * pad];
            Array.Copy(values, 0, padded, pad, values.Length);
            for (int i = 0; i < pad; i++)
            {
                padded[i] = 2 * values[0] - values[pad - i];
                padded[pad + values.Length + i] = 2 * values[values.Length - 1] - values[values.Length - 2 - i];
            }
            var stage = new ButterworthLowPassFilter(frequency, 1.0);
            for (int i = 0; i < padded.Length; i++) { if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested(); padded[i] = stage.Process(padded[i]); }
            stage.Reset();
            for (int i = padded.Length - 1; i >= 0; i--) { if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested(); padded[i] = stage.Process(padded[i]); }
            double[] output = new double[values.Length];
            Array.Copy(padded, pad, output, 0, output.Length);
            return output;
        }

        /// <summary>
        /// A prefix-sum array makes each mean constant-time. The window is centred on i and clipped
        /// at the ends, where it averages fewer samples: a window of 5 at i = 0 covers indices 0..2
        /// and divides by 3. Even windows act like the next odd size because window / 2 is applied
        /// on both sides.
        /// </summary>
        private static double[] CenteredMean(double[] values, int window, CancellationToken cancellation)
        {
            double[] prefix = new double[values.Length + 1];
            for (int i = 0; i < values.Length; i++) prefix[i + 1] = prefix[i] + values[i];
            double[] output = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested();
                int start = Math.Max(0, i - window / 2), end = Math.Min(values.Length, i + window / 2 + 1);
                output[i] = (prefix[end] - prefix[start]) / (end - start);
            }
            return output;
        }

        /// <summary>
        /// A second-order low-pass whose coefficients come from the bilinear transform with a
        /// prewarped cutoff, tan(π·fc/fs), and damping √2. The output uses the convention y = b·x −
        /// a·y.
        /// </summary>
        private sealed class ButterworthLowPassFilter
        {
            private readonly double b0, b1, b2, a1, a2;
            private bool isInitialized;
            private double x1, x2, y1, y2;
            public double LowFrequencyGroupDelaySamples { get; }

            public ButterworthLowPassFilter(double sampleFrequencyHz,
                double cutoffFrequencyHz)
            {
                if (sampleFrequencyHz <= 0)
                    throw new ArgumentOutOfRangeException(nameof(sampleFrequencyHz));

                // The cutoff must lie strictly between 0 and half the sample rate; at half the
                // rate the tangent reaches its pole at π/2.
                if (cutoffFrequencyHz <= 0
                    || cutoffFrequencyHz >= sampleFrequencyHz / 2.0)
                {
                    throw new ArgumentOutOfRangeException(nameof(cutoffFrequencyHz));
                }

                double tangentCutoff =
                    Math.Tan(Math.PI * cutoffFrequencyHz / sampleFrequencyHz);
                double tangentCutoffSquared =
                    tangentCutoff * tangentCutoff;
                double normalization =
                    1.0
                    / (1.0
                       + Math.Sqrt(2.0) * tangentCutoff
                       + tangentCutoffSquared);

                // The numerator coefficients sum to the same value as 1 + a1 + a2, which gives
                // unity gain at zero frequency. At fs = 10 Hz and fc = 1 Hz, b0 ≈ 0.0675, a1 ≈
                // -1.143 and a2 ≈ 0.413, and both sums are ≈ 0.270.
                b0 = tangentCutoffSquared * normalization;
                b1 = 2.0 * b0;
                b2 = b0;
                a1 = 2.0 * (tangentCutoffSquared - 1.0) * normalization;
                a2 =
                    (1.0
                     - Math.Sqrt(2.0) * tangentCutoff
                     + tangentCutoffSquared)
                    * normalization;

                double zeroFrequencyGainSum = b0 + b1 + b2;
                double oneHertzGainSum = 1.0 + a1 + a2;
                // The zero-frequency group delay of a rational filter is the coefficient-weighted
                // mean tap index of the numerator minus that of the denominator. In the 10 Hz
                // example this is 1.0 − (−1.176) ≈ 2.18 samples.
                LowFrequencyGroupDelaySamples =
                    (b1 + 2.0 * b2) / zeroFrequencyGainSum
                    - (a1 + 2.0 * a2) / oneHertzGainSum;
            }

            public double Process(double value)
            {
                // The first input seeds both the input and the output history with itself and is
                // returned unchanged, so a constant signal passes through from the first sample
                // with no ramp up from zero.
                if (!isInitialized)
                {
                    x1 = value;
                    x2 = value;
                    y1 = value;
                    y2 = value;
                    isInitialized = true;
                    return value;
                }

                double result =
                    b0 * value + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;

                x2 = x1;
                x1 = value;
                y2 = y1;
                y1 = result;
                return result;
            }

            public void Reset()
            {
                // Clearing the flag is what matters, since the next Process call overwrites the
                // zeroed history.
                isInitialized = false;
                x1 = 0;
                x2 = 0;
                y1 = 0;
                y2 = 0;
            }
        }

        /// <summary>
        /// A trailing mean over the most recent windowSize inputs, kept with a queue and a running
        /// sum. Until the window fills it averages whatever inputs it has, which is why callers
        /// check IsFull.
        /// </summary>
        private sealed class MovingAverageFilter
        {
            private readonly int windowSize;
            private readonly Queue<double> values;
            private double sum;

            public MovingAverageFilter(int windowSize)
            {
                if (windowSize <= 0)
                    throw new ArgumentOutOfRangeException(nameof(windowSize));

                this.windowSize = windowSize;
                values = new Queue<double>(windowSize);
            }

            public bool IsFull => values.Count == windowSize;

            public double Process(double value)
            {
                values.Enqueue(value);
                sum += value;

                // The oldest value is dropped once the queue exceeds the window, so the count
                // never stays above windowSize.
                if (values.Count > windowSize)
                    sum -= values.Dequeue();

                // Count is at least 1 here because a value was just enqueued, so this never
                // divides by zero.
                return sum / values.Count;
            }

            public void Reset()
            {
                values.Clear();
                sum = 0;
            }
        }
    }
}
