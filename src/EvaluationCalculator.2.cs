/*
 * Turns recorded GPS positions into per-source and combined driving evaluation figures and formats
 * them as table rows. Calculate groups positions by name, and for each group BuildWorkItem derives
 * acceleration samples, resamples them to one value per travelled meter and sums distance per
 * speed band from the raw sentences. BuildMetrics reduces each work item, and BuildCombinedMetrics
 * the pooled samples of all items, to an EvaluationMetrics object. ToTableResult then formats
 * those metrics and checks them against fixed thresholds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PelvaNix
{
    public static class EvaluationCalculator
    {
        /// <summary>
        /// Target values for the per-meter standard deviations in m/s²; ToTableResult accepts ±10 %
        /// around them, and 0.45 also bounds the urban and highway ranges in the window
        /// classification.
        /// </summary>
        private const double LongitudinalLimit = 0.45d;
        private const double LateralLimit = 0.93d;
        /// <summary>
        /// Absolute per-meter acceleration above this, in m/s², counts toward the over-5 shares.
        /// </summary>
        private const double AccelerationLimit = 5d;
        private const double SpeedLimitKilometersPerHour = 140d;
        /// <summary>
        /// Each classification window spans this many per-meter samples and advances by
        /// SegmentStepMeters, so consecutive windows overlap by 19,000 samples.
        /// </summary>
        private const int SegmentLengthMeters = 20_000;
        private const int SegmentStepMeters = 1_000;

        public static EvaluationReport Calculate(IEnumerable<GPSpos> positions, string fallbackSourceName)
        {
            // A null sequence is treated as empty, which yields no work items, no file metrics and
            // a total whose optional figures are never assigned.
            List<GPSpos> allPositions = (positions ?? Enumerable.Empty<GPSpos>()).ToList();
            string fallback = string.IsNullOrWhiteSpace(fallbackSourceName)
                ? "Current data set"
                : fallbackSourceName;

            // Positions with a blank name join the fallback group; grouping compares names
            // exactly, while the groups are ordered ignoring case, so sources are listed
            // alphabetically.
            List<EvaluationWorkItem> workItems = allPositions
                .GroupBy(position => string.IsNullOrWhiteSpace(position.name) ? fallback : position.name)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => BuildWorkItem(group.Key, group.ToList()))
                .ToList();

            List<EvaluationMetrics> fileMetrics = workItems
                .Select(BuildMetrics)
                .ToList();
            // The total is recomputed from the pooled samples of all sources rather than averaged
            // from the per-file metrics, so each source weighs in by its sample count.
            EvaluationMetrics total = BuildCombinedMetrics(workItems);
            total.SourceName = "Total (recalculated)";

            return new EvaluationReport
            {
                Files = fileMetrics,
                Total = total
            };
        }

        public static EvaluationFileResult ToTableResult(EvaluationMetrics metrics)
        {
            // A null input yields a result with an empty name, no cells and a null status array.
            if (metrics == null)
            {
                return new EvaluationFileResult(string.Empty, Array.Empty<string>(), Array.Empty<string>(), null);
            }

            // The three arrays are parallel, eleven entries each: index i of measured, remarks and
            // status describes the same table row, so rows must be added or reordered in all three
            // together.
            string[] measured =
            {
                FormatAcceleration(metrics.LongitudinalStandardDeviation, 3),
                FormatAcceleration(metrics.LateralStandardDeviation, 3),
                FormatAcceleration(metrics.MaximumLongitudinalAcceleration, 2),
                FormatAcceleration(metrics.MaximumLateralAcceleration, 2),
                FormatPercent(metrics.UrbanSharePercent),
                FormatPercent(metrics.HighwaySharePercent),
                FormatPercent(metrics.RegionalSharePercent),
                FormatSpeed(metrics.MaximumSpeedKilometersPerHour),
                FormatPercent(metrics.Below60SharePercent),
                FormatPercent(metrics.From60ToBelow90SharePercent),
                FormatPercent(metrics.AtLeast90SharePercent)
            };

            // Remarks give the percentage deviation of each standard deviation from its target,
            // e.g. 0.5 against 0.45 prints 11.1 %, and the exceedance shares with three decimals;
            // other rows stay empty.
            string[] remarks =
            {
                FormatDeviation(metrics.LongitudinalStandardDeviation, LongitudinalLimit),
                FormatDeviation(metrics.LateralStandardDeviation, LateralLimit),
                FormatPercent(metrics.LongitudinalOver5SharePercent, 3),
                FormatPercent(metrics.LateralOver5SharePercent, 3),
                string.Empty,
                string.Empty,
                string.Empty,
                FormatPercent(metrics.SpeedOver140SharePercent, 3),
                string.Empty,
                string.Empty,
                string.Empty
            };

            // A status is false whenever its value is missing; a longitudinal deviation passes
            // from 0.405 to 0.495, urban and highway shares need strictly more than 25 and 35 %,
            // the speed bands accept their limits inclusively, and the regional row only requires
            // a value.
            bool?[] status =
            {
                IsWithinTolerance(metrics.LongitudinalStandardDeviation, LongitudinalLimit, 10d),
                IsWithinTolerance(metrics.LateralStandardDeviation, LateralLimit, 10d),
                IsBelow(metrics.LongitudinalOver5SharePercent, 0.02d),
                IsBelow(metrics.LateralOver5SharePercent, 0.1d),
                IsAtLeast(metrics.UrbanSharePercent, 25d),
                IsAtLeast(metrics.HighwaySharePercent, 35d),
                metrics.RegionalSharePercent.HasValue,
                IsBelow(metrics.SpeedOver140SharePercent, 0.5d),
                IsAtLeast(metrics.Below60SharePercent, 10d, inclusive: true),
                IsAtLeast(metrics.From60ToBelow90SharePercent, 25d, inclusive: true),
                IsAtLeast(metrics.AtLeast90SharePercent, 35d, inclusive: true)
            };

            return new EvaluationFileResult(GetDisplaySourceName(metrics.SourceName), measured, remarks, status);
        }

        /// <summary>
        /// Per-source intermediate data, kept so the combined total can pool the same samples
        /// without recomputing them.
        /// </summary>
        private sealed class EvaluationWorkItem
        {
            public string SourceName { get; set; }
            public List<GnssAccelerationEntry> AccelerationSamples { get; set; }
            public List<DistanceAccelerationSample> DistanceSamples { get; set; }
            public SpeedDistanceSummary Speed { get; set; }
        }

        /// <summary>
        /// One acceleration pair resampled at a whole travelled meter.
        /// </summary>
        private struct DistanceAccelerationSample
        {
            public double Longitudinal { get; set; }
            public double Lateral { get; set; }
        }

        /// <summary>
        /// Distances in meters per speed band; the first three bands partition the total, while the
        /// over-140 distance is a subset of the at-least-90 band.
        /// </summary>
        private sealed class SpeedDistanceSummary
        {
            public double TotalDistanceMeters { get; set; }
            public double Below60DistanceMeters { get; set; }
            public double From60ToBelow90DistanceMeters { get; set; }
            public double AtLeast90DistanceMeters { get; set; }
            public double Over140DistanceMeters { get; set; }
            public double MaximumSpeedKilometersPerHour { get; set; }
        }
        private static EvaluationWorkItem BuildWorkItem(string sourceName, List<GPSpos> positions)
        {
            // The frequency reported with the accelerations drives the distance integration in
            // InterpolatePerMeter; speed bands are read separately from the raw positions.
            List<GnssAccelerationEntry> accelerations = GnssAccelerationCalculator.Calculate(positions, out double sampleFrequency);
            List<DistanceAccelerationSample> distanceSamples = InterpolatePerMeter(accelerations, sampleFrequency);
            SpeedDistanceSummary speed = CalculateSpeedDistance(positions);

            return new EvaluationWorkItem
            {
                SourceName = sourceName,
                AccelerationSamples = accelerations,
                DistanceSamples = distanceSamples,
                Speed = speed
            };
        }

        private static EvaluationMetrics BuildMetrics(EvaluationWorkItem item)
        {
            return BuildMetrics(
                item.SourceName,
                item.AccelerationSamples,
                item.DistanceSamples,
                item.Speed);
        }

        private static EvaluationMetrics BuildCombinedMetrics(IReadOnlyList<EvaluationWorkItem> items)
        {
            // Concatenating per-source lists in item order means sliding windows in
            // CalculateDrivingStyleShares can span the end of one source and the start of the
            // next.
            List<GnssAccelerationEntry> allAccelerations = items
                .SelectMany(item => item.AccelerationSamples)
                .ToList();

            List<DistanceAccelerationSample> allDistanceSamples = items
                .SelectMany(item => item.DistanceSamples)
                .ToList();

            // Band distances add up across sources; the maximum speed is the largest per-source
            // maximum, starting from zero.
            SpeedDistanceSummary speed = new SpeedDistanceSummary();
            foreach (EvaluationWorkItem item in items)
            {
                speed.TotalDistanceMeters += item.Speed.TotalDistanceMeters;
                speed.Below60DistanceMeters += item.Speed.Below60DistanceMeters;
                speed.From60ToBelow90DistanceMeters += item.Speed.From60ToBelow90DistanceMeters;
                speed.AtLeast90DistanceMeters += item.Speed.AtLeast90DistanceMeters;
                speed.Over140DistanceMeters += item.Speed.Over140DistanceMeters;
                speed.MaximumSpeedKilometersPerHour = Math.Max(
                    speed.MaximumSpeedKilometersPerHour,
                    item.Speed.MaximumSpeedKilometersPerHour);
            }

            return BuildMetrics(
                "Total (recalculated)",
                allAccelerations,
                allDistanceSamples,
                speed);
        }

        private static EvaluationMetrics BuildMetrics(
            string sourceName,
            IReadOnlyList<GnssAccelerationEntry> accelerationSamples,
            IReadOnlyList<DistanceAccelerationSample> distanceSamples,
            SpeedDistanceSummary speed)
        {
            EvaluationMetrics metrics = new EvaluationMetrics
            {
                SourceName = sourceName
            };

            // Deviations, exceedance shares and driving-style shares need at least two per-meter
            // samples; with fewer, these fields keep their initial values.
            if (distanceSamples.Count >= 2)
            {
                metrics.LongitudinalStandardDeviation = SampleStandardDeviation(distanceSamples.Select(sample => sample.Longitudinal));
                metrics.LateralStandardDeviation = SampleStandardDeviation(distanceSamples.Select(sample => sample.Lateral));
                metrics.LongitudinalOver5SharePercent = Percentage(
                    distanceSamples.Count(sample => Math.Abs(sample.Longitudinal) > AccelerationLimit),
                    distanceSamples.Count);
                metrics.LateralOver5SharePercent = Percentage(
                    distanceSamples.Count(sample => Math.Abs(sample.Lateral) > AccelerationLimit),
                    distanceSamples.Count);
                // Shares are only written once at least 20,000 samples exist.
                CalculateDrivingStyleShares(distanceSamples, metrics);
            }

            if (accelerationSamples.Count > 0)
            {
                // Maxima use the raw acceleration samples, not the resampled ones, because
                // interpolation between neighbours can miss a single peak sample.
                metrics.MaximumLongitudinalAcceleration = accelerationSamples.Max(sample => Math.Abs(sample.LongitudinalMetersPerSecondSquared));
                metrics.MaximumLateralAcceleration = accelerationSamples.Max(sample => Math.Abs(sample.LateralMetersPerSecondSquared));
            }

            // Speed figures need positive travelled distance, which also keeps the denominators
            // below from being zero.
            if (speed.TotalDistanceMeters > 0)
            {
                metrics.MaximumSpeedKilometersPerHour = speed.MaximumSpeedKilometersPerHour;
                metrics.Below60SharePercent = Percentage(speed.Below60DistanceMeters, speed.TotalDistanceMeters);
                metrics.From60ToBelow90SharePercent = Percentage(speed.From60ToBelow90DistanceMeters, speed.TotalDistanceMeters);
                metrics.AtLeast90SharePercent = Percentage(speed.AtLeast90DistanceMeters, speed.TotalDistanceMeters);
                metrics.SpeedOver140SharePercent = Percentage(speed.Over140DistanceMeters, speed.TotalDistanceMeters);
            }

            return metrics;
        }

        private static List<DistanceAccelerationSample> InterpolatePerMeter(
            IReadOnlyList<GnssAccelerationEntry> samples,
            double sampleFrequencyHz)
        {
            List<DistanceAccelerationSample> result = new List<DistanceAccelerationSample>();
            // Fewer than two samples or a non-positive frequency gives an empty list, because
            // distance integration divides by the frequency.
            if (samples == null || samples.Count < 2 || sampleFrequencyHz <= 0d)
            {
                return result;
            }

            // Segment indices below refer to this time-ordered copy, not to the input order.
            List<GnssAccelerationEntry> ordered = samples.OrderBy(sample => sample.Timestamp).ToList();
            // Gap above which the sequence is split; at 10 Hz the limit is 250 timestamp units,
            // and a longer pause starts a new segment instead of being bridged by interpolation.
            double continuousSampleGapLimit = 2500d / sampleFrequencyHz;
            int segmentStart = 0;
            // Running the index up to Count lets the final pass flush the last open segment.
            for (int index = 1; index <= ordered.Count; index++)
            {
                // After sorting, the less-or-equal test only fires on duplicate timestamps, which
                // also close a segment.
                bool segmentEnds = index == ordered.Count
                    || ordered[index].Timestamp <= ordered[index - 1].Timestamp
                    || ordered[index].Timestamp - ordered[index - 1].Timestamp > continuousSampleGapLimit;

                if (segmentEnds)
                {
                    InterpolateContinuousSegment(ordered, segmentStart, index, sampleFrequencyHz, result);
                    segmentStart = index;
                }
            }

            return result;
        }

        private static void InterpolateContinuousSegment(
            IReadOnlyList<GnssAccelerationEntry> samples,
            int startIndex,
            int endIndexExclusive,
            double sampleFrequencyHz,
            ICollection<DistanceAccelerationSample> target)
        {
            // A single-sample segment has no pair to interpolate between and contributes nothing.
            int segmentLength = endIndexExclusive - startIndex;
            if (segmentLength < 2)
            {
                return;
            }

            double[] distances = new double[segmentLength];
            double distance = 0d;
            // Cumulative distance adds speed divided by frequency for every sample, the first
            // included, so distances[0] is one step rather than zero; 5 m/s at 10 Hz gives 0.5,
            // 1.0, 1.5, 2.0.
            for (int offset = 0; offset < segmentLength; offset++)
            {
                distance += samples[startIndex + offset].SpeedMetersPerSecond / sampleFrequencyHz;
                distances[offset] = distance;
            }

            // Only whole meters inside the covered range are produced, from the ceiling of the
            // first distance to the floor of the last, e.g. meters 1 and 2 for 0.5 to 2.0.
            int wholeMeter = (int)Math.Ceiling(distances[0]);
            int finalWholeMeter = (int)Math.Floor(distances[distances.Length - 1]);
            int sourceOffset = 1;
            for (int requestedMeter = wholeMeter; requestedMeter <= finalWholeMeter; requestedMeter++)
            {
                // sourceOffset only moves forward, so each segment is walked once; it stops at the
                // first distance not below the requested meter, the upper interpolation point.
                while (sourceOffset < distances.Length && distances[sourceOffset] < requestedMeter)
                {
                    sourceOffset++;
                }

                if (sourceOffset >= distances.Length)
                {
                    break;
                }

                int fromOffset = sourceOffset - 1;
                double spacing = distances[sourceOffset] - distances[fromOffset];
                // Equal neighbouring distances arise from zero speed and would divide by zero, so
                // that meter is skipped.
                if (spacing <= 0d)
                {
                    continue;
                }

                // For meter 2 between distances 1.5 and 2.0 the fraction is (2 − 1.5) / 0.5 = 1,
                // which yields the upper sample's values.
                double fraction = (requestedMeter - distances[fromOffset]) / spacing;
                GnssAccelerationEntry from = samples[startIndex + fromOffset];
                GnssAccelerationEntry to = samples[startIndex + sourceOffset];
                target.Add(new DistanceAccelerationSample
                {
                    Longitudinal = Lerp(from.LongitudinalMetersPerSecondSquared, to.LongitudinalMetersPerSecondSquared, fraction),
                    Lateral = Lerp(from.LateralMetersPerSecondSquared, to.LateralMetersPerSecondSquared, fraction)
                });
            }
        }

        private static SpeedDistanceSummary CalculateSpeedDistance(IReadOnlyList<GPSpos> positions)
        {
            SpeedDistanceSummary result = new SpeedDistanceSummary();
            // Only positions with a positive timestamp and a non-blank sentence are used, in time
            // order.
            List<GPSpos> ordered = (positions ?? Array.Empty<GPSpos>())
                .Where(position => position.timestamp > 0 && !string.IsNullOrWhiteSpace(position.pubxRaw))
                .OrderBy(position => position.timestamp)
                .ToList();
            // The frequency comes from the spacing of these filtered positions, including those
            // whose speed later fails to parse.
            double sampleFrequency = EstimateSampleFrequency(ordered);
            if (sampleFrequency <= 0d)
            {
                return result;
            }

            foreach (GPSpos position in ordered)
            {
                if (!TryReadSpeed(position.pubxRaw, out double speedKilometersPerHour))
                {
                    continue;
                }

                // Each accepted sentence stands for one sample period: 72 km/h at 10 Hz is 20 m/s
                // divided by 10, i.e. 2 m.
                double distanceMeters = speedKilometersPerHour / 3.6d / sampleFrequency;
                result.TotalDistanceMeters += distanceMeters;
                result.MaximumSpeedKilometersPerHour = Math.Max(result.MaximumSpeedKilometersPerHour, speedKilometersPerHour);

                // Boundaries: exactly 60 km/h goes to the middle band and exactly 90 km/h to the
                // top band.
                if (speedKilometersPerHour < 60d)
                {
                    result.Below60DistanceMeters += distanceMeters;
                }
                else if (speedKilometersPerHour < 90d)
                {
                    result.From60ToBelow90DistanceMeters += distanceMeters;
                }
                else
                {
                    result.AtLeast90DistanceMeters += distanceMeters;
                }

                // Strictly above 140 km/h; this distance is counted on top of its speed band.
                if (speedKilometersPerHour > SpeedLimitKilometersPerHour)
                {
                    result.Over140DistanceMeters += distanceMeters;
                }
            }

            return result;
        }

        private static void CalculateDrivingStyleShares(IReadOnlyList<DistanceAccelerationSample> samples, EvaluationMetrics metrics)
        {
            int urbanCount = 0;
            int highwayCount = 0;
            int regionalCount = 0;
            int totalCount = 0;

            // With one sample per meter, a window needs 20 km of resampled travel; below that the
            // shares are not assigned.
            if (samples.Count < SegmentLengthMeters)
            {
                return;
            }

            // Running sums of values and squares let each window's deviation come from the sums
            // alone instead of rereading 20,000 samples.
            double longitudinalSum = 0d;
            double longitudinalSquareSum = 0d;
            double lateralSum = 0d;
            double lateralSquareSum = 0d;
            for (int index = 0; index < SegmentLengthMeters; index++)
            {
                AddToSums(samples[index], ref longitudinalSum, ref longitudinalSquareSum, ref lateralSum, ref lateralSquareSum);
            }

            // Window starts step by 1,000 while a full window fits; with 45,000 samples they run
            // 0, 1,000 … 25,000, giving 26 windows.
            for (int windowStart = 0; windowStart + SegmentLengthMeters <= samples.Count; windowStart += SegmentStepMeters)
            {
                if (windowStart > 0)
                {
                    // Moving from start s − 1,000 to s removes samples s − 1,000 to s − 1 and adds
                    // s + 19,000 to s + 19,999, so the sums always cover exactly the current
                    // window.
                    int removeStart = windowStart - SegmentStepMeters;
                    for (int index = removeStart; index < windowStart; index++)
                    {
                        RemoveFromSums(samples[index], ref longitudinalSum, ref longitudinalSquareSum, ref lateralSum, ref lateralSquareSum);
                    }

                    int addStart = removeStart + SegmentLengthMeters;
                    int addEnd = windowStart + SegmentLengthMeters;
                    for (int index = addStart; index < addEnd; index++)
                    {
                        AddToSums(samples[index], ref longitudinalSum, ref longitudinalSquareSum, ref lateralSum, ref lateralSquareSum);
                    }
                }

                double longitudinalStandardDeviation = StandardDeviationFromSums(
                    longitudinalSum,
                    longitudinalSquareSum,
                    SegmentLengthMeters);
                double lateralStandardDeviation = StandardDeviationFromSums(
                    lateralSum,
                    lateralSquareSum,
                    SegmentLengthMeters);

                // Urban is tested first, so a window fitting both urban and highway ranges, such
                // as a longitudinal deviation of exactly 0.45, counts as urban; a window matching
                // neither is regional.
                if (IsWithin(longitudinalStandardDeviation, LongitudinalLimit, 0.9d)
                    && IsWithin(lateralStandardDeviation, 0.4d, 1.2d))
                {
                    urbanCount++;
                }
                else if (IsWithin(longitudinalStandardDeviation, 0.1d, LongitudinalLimit)
                    && IsWithin(lateralStandardDeviation, 0.15d, 1.0d))
                {
                    highwayCount++;
                }
                else
                {
                    regionalCount++;
                }

                totalCount++;
            }

            // The three shares are fractions of the same window count and together make 100 %.
            if (totalCount > 0)
            {
                metrics.UrbanSharePercent = Percentage(urbanCount, totalCount);
                metrics.HighwaySharePercent = Percentage(highwayCount, totalCount);
                metrics.RegionalSharePercent = Percentage(regionalCount, totalCount);
            }
        }

        private static void AddToSums(
            DistanceAccelerationSample sample,
            ref double longitudinalSum,
            ref double longitudinalSquareSum,
            ref double lateralSum,
            ref double lateralSquareSum)
        {
            longitudinalSum += sample.Longitudinal;
            longitudinalSquareSum += sample.Longitudinal * sample.Longitudinal;
            lateralSum += sample.Lateral;
            lateralSquareSum += sample.Lateral * sample.Lateral;
        }

        private static void RemoveFromSums(
            DistanceAccelerationSample sample,
            ref double longitudinalSum,
            ref double longitudinalSquareSum,
            ref double lateralSum,
            ref double lateralSquareSum)
        {
            longitudinalSum -= sample.Longitudinal;
            longitudinalSquareSum -= sample.Longitudinal * sample.Longitudinal;
            lateralSum -= sample.Lateral;
            lateralSquareSum -= sample.Lateral * sample.Lateral;
        }

        /// <summary>
        /// Sample deviation with divisor n − 1 from sums: values 1, 2, 3 give sum 6 and square sum
        /// 14, so (14 − 36/3) / 2 = 1 and the result is 1.
        /// </summary>
        private static double StandardDeviationFromSums(double sum, double squareSum, int count)
        {
            if (count < 2)
            {
                return 0d;
            }

            double variance = ((squareSum - ((sum * sum) / count)) / (count - 1));
            // Repeated subtraction in the sliding window can leave a tiny negative variance from
            // rounding, so it is clamped to zero before the square root.
            return Math.Sqrt(Math.Max(0d, variance));
        }

        /// <summary>
        /// Two-pass version with the same n − 1 divisor, used for whole-source deviations; fewer
        /// than two values give 0.
        /// </summary>
        private static double SampleStandardDeviation(IEnumerable<double> values)
        {
            List<double> array = values.ToList();
            if (array.Count < 2)
            {
                return 0d;
            }

            double mean = array.Average();
            double sumSquared = array.Sum(value => (value - mean) * (value - mean));
            return Math.Sqrt(sumSquared / (array.Count - 1));
        }

        /// <summary>
        /// Frequency in Hz from the mean spacing of consecutive timestamps, with the factor 1000
        /// treating them as milliseconds: spacings of 100, 100, 100 give 10 Hz.
        /// </summary>
        private static double EstimateSampleFrequency(IReadOnlyList<GPSpos> positions)
        {
            List<double> intervals = new List<double>();
            for (int index = 1; index < positions.Count; index++)
            {
                // Skipping equal or decreasing timestamps keeps the unsigned subtraction below
                // from wrapping around.
                if (positions[index].timestamp <= positions[index - 1].timestamp)
                {
                    continue;
                }

                ulong interval = positions[index].timestamp - positions[index - 1].timestamp;
                // Gaps of 1000 or more are left out so pauses do not lower the estimate; if none
                // remain the result is 0, and CalculateSpeedDistance then returns an empty
                // summary.
                if (interval < 1000ul)
                {
                    intervals.Add(interval);
                }
            }

            if (intervals.Count == 0)
            {
                return 0d;
            }

            return 1000d / intervals.Average();
        }

        private static bool TryReadSpeed(string pubxSentence, out double speedKilometersPerHour)
        {
            speedKilometersPerHour = 0d;
            // Trailing line breaks are removed before splitting; a null sentence becomes a single
            // empty field and fails the count check.
            string[] parts = (pubxSentence ?? string.Empty).TrimEnd('\r', '\n').Split(',');
            // The sentence needs exactly 21 comma-separated fields, $PUBX and message id 00 in
            // front, and no NF at index 8; the speed is then read from index 11 as km/h, and
            // negative values are rejected.
            if (parts.Length != 21
                || !string.Equals(parts[0], "$PUBX", StringComparison.Ordinal)
                || !string.Equals(parts[1], "00", StringComparison.Ordinal)
                || string.Equals(parts[8], "NF", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return double.TryParse(parts[11], NumberStyles.Float, CultureInfo.InvariantCulture, out speedKilometersPerHour)
                && speedKilometersPerHour >= 0d;
        }

        private static bool IsWithin(double value, double minimum, double maximum)
        {
            return value >= minimum && value <= maximum;
        }

        /// <summary>
        /// Relative deviation check: with target 0.93 and 10 %, values from 0.837 to 1.023 pass.
        /// </summary>
        private static bool IsWithinTolerance(double? value, double target, double tolerancePercent)
        {
            return value.HasValue && Math.Abs((value.Value / target - 1d) * 100d) <= tolerancePercent;
        }

        private static bool IsBelow(double? value, double limit)
        {
            return value.HasValue && value.Value < limit;
        }

        /// <summary>
        /// Strict by default; the inclusive form is used only for the speed-band rows.
        /// </summary>
        private static bool IsAtLeast(double? value, double limit, bool inclusive = false)
        {
            return value.HasValue && (inclusive ? value.Value >= limit : value.Value > limit);
        }

        private static double Lerp(double from, double to, double fraction)
        {
            return from + (to - from) * fraction;
        }

        /// <summary>
        /// Zero or negative denominators give 0 % instead of infinity or NaN.
        /// </summary>
        private static double Percentage(double numerator, double denominator)
        {
            return denominator <= 0d ? 0d : numerator * 100d / denominator;
        }

        private static string FormatAcceleration(double? value, int decimals)
        {
            return value.HasValue
                ? value.Value.ToString("F" + decimals, CultureInfo.InvariantCulture) + " m/s²"
                : "n/a";
        }

        private static string FormatSpeed(double? value)
        {
            return value.HasValue
                ? value.Value.ToString("F0", CultureInfo.InvariantCulture) + " km/h"
                : "n/a";
        }

        private static string FormatPercent(double? value, int decimals = 1)
        {
            return value.HasValue
                ? value.Value.ToString("F" + decimals, CultureInfo.InvariantCulture) + " %"
                : "n/a";
        }

        /// <summary>
        /// Signed relative deviation, positive above the limit: 0.4 against 0.45 prints −11.1 %.
        /// </summary>
        private static string FormatDeviation(double? value, double limit)
        {
            if (!value.HasValue)
            {
                return "n/a";
            }

            return ((value.Value / limit - 1d) * 100d).ToString("F1", CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>
        /// Paths are shortened to their file name; blank names show the fallback label, and the
        /// total label is kept as it is.
        /// </summary>
        private static string GetDisplaySourceName(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return "Current data set";
            }

            return string.Equals(sourceName, "Total (recalculated)", StringComparison.OrdinalIgnoreCase)
                ? sourceName
                : Path.GetFileName(sourceName);
        }
    }
}
