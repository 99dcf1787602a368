/*
 * Turns drive logs into compliance figures. Positions are grouped into files by name. For each
 * file, GnssAccelerationCalculator produces acceleration samples, which are resampled to one value
 * per travelled metre and fed both to the file's own DistanceMetricsAccumulator and to one shared
 * across all files. Speed-band distances come either from the positions' speeds or, for the ECE
 * version, from the acceleration samples, and are summed into a shared total. BuildMetrics turns
 * each accumulator and speed summary into EvaluationMetrics, and ToTableResult formats these and
 * checks them against fixed limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace PelvaNix
{
    /// <summary>
    /// All state lives in locals and in per-call accumulators, so separate calls share nothing.
    /// </summary>
    public static class EvaluationCalculator
    {
        /// <summary>
        /// Target longitudinal standard deviation in m/s². A file passes within ±10 % of it. It is
        /// also the lower urban bound and the upper highway bound when 20 km windows are
        /// classified.
        /// </summary>
        private const double LongitudinalLimit = 0.45;
        /// <summary>
        /// Target lateral standard deviation. ToTableResult accepts values within ±10 %, that is
        /// from about 0.837 to 1.023.
        /// </summary>
        private const double LateralLimit = 0.93;
        /// <summary>
        /// A per-metre or per-sample acceleration must strictly exceed this magnitude, in either
        /// direction, to count towards the over-5 shares.
        /// </summary>
        private const double AccelerationLimit = 5.0;
        /// <summary>
        /// Speeds strictly above this add to the over-140 distance, on top of the at-least-90 band
        /// they also fall into.
        /// </summary>
        private const double SpeedLimitKilometersPerHour = 140.0;
        /// <summary>
        /// Window size in per-metre samples, so 20 km of distance rather than of time. It is also
        /// the initial queue capacity.
        /// </summary>
        private const int SegmentLengthMeters = 20000;
        /// <summary>
        /// After the first full window, a new section is classified every 1000 further metres.
        /// </summary>
        private const int SegmentStepMeters = 1000;

        /// <summary>
        /// Uses no cancellation, no progress reporting and the GarleraOctober2026 version.
        /// </summary>
        public static EvaluationReport Calculate(IEnumerable<GPSpos> positions, string fallbackSourceName)
            => Calculate(
                positions,
                fallbackSourceName,
                CancellationToken.None,
                null,
                CalculationVersion.GarleraOctober2026);

        /// <summary>
        /// Files are processed one after another, and each feeds the shared totals through
        /// BuildFileMetrics. As a result, the total's 20 km windows run on across file boundaries
        /// in name order. Cancellation surfaces as OperationCanceledException from any of the
        /// checks, and progress reports are made from inside this call.
        /// </summary>
        public static EvaluationReport Calculate(
            IEnumerable<GPSpos> positions,
            string fallbackSourceName,
            CancellationToken cancellationToken,
            IProgress<EvaluationProgress>? progress,
            CalculationVersion version = CalculationVersion.GarleraOctober2026)
        {
            // An IList passed in is used as it is rather than copied. Null input becomes an empty
            // list, which gives no groups and a total without values.
            IList<GPSpos> positionList = positions as IList<GPSpos> ?? (positions ?? Enumerable.Empty<GPSpos>()).ToList();
            string fallback = string.IsNullOrWhiteSpace(fallbackSourceName) ? "Current data set" : fallbackSourceName;
            // Grouping uses the default case-sensitive key comparison, so names differing only by
            // case become separate files. All blank names fall into the fallback group, and the
            // groups are then ordered case-insensitively.
            var groups = positionList.GroupBy(position => string.IsNullOrWhiteSpace(position.name) ? fallback : position.name)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Progress weights each file by its position count, clamped to at least 1. The same
            // sizes later weight the total frequency.
            int[] groupSizes = groups.Select(group => Math.Max(1, group.Count())).ToArray();
            // At least 1, so the percentage calculation never divides by zero.
            long totalGroupSize = Math.Max(1, groupSizes.Sum(size => (long)size));
            long completedGroupSize = 0;
            var fileMetrics = new List<EvaluationMetrics>(groups.Count);
            // Collects every file's acceleration samples; these are sorted by timestamp once all
            // files are done.
            var combinedAccelerationSamples = new List<GnssAccelerationEntry>();
            var totalDistance = new DistanceMetricsAccumulator();
            var totalSpeed = new SpeedDistanceSummary();
            // Left and forward grow from 0 via Math.Max, while right and brake shrink from 0 via
            // Math.Min. Right and brake therefore hold the most negative value and stay 0 if
            // nothing is negative.
            double totalMaximumLongitudinalAcceleration = 0;
            double totalMaximumLateralAcceleration = 0;
            double totalMaximumLeftAcceleration = 0;
            double totalMaximumRightAcceleration = 0;
            double totalMaximumBrakeAcceleration = 0;
            double totalMaximumForwardAcceleration = 0;
            // When this stays 0, the total receives null maxima instead of these zero starting
            // values.
            int totalAccelerationSampleCount = 0;
            // Frequency times sample count, summed and divided by the count, gives the
            // sample-weighted arithmetic mean used for RepresentativeSampleFrequencyHz.
            double weightedFrequencySum = 0;
            int weightedSampleCount = 0;

            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                // Checked before each file; the inner loops check again while a file is being
                // processed.
                cancellationToken.ThrowIfCancellationRequested();
                var group = groups[groupIndex];
                int currentGroupSize = groupSizes[groupIndex];

                // Maps a phase's own 0..1 progress onto the overall percentage. The phases take
                // 0–0.45, 0.45–0.85, 0.85–0.95 and 0.95–1.0 of the file's slice, and any other
                // name, such as Statistik, falls into the last range. Example with files of 3000
                // and 1000 positions: Meterinterpolation at 0.5 in the second file gives a share
                // of 0.65, so (3000 + 650) / 4000 = 91.25 %.
                void ReportPhase(string phase, double phaseProgress)
                {
                    // Clamping keeps a callback value outside 0..1 from pushing the percentage
                    // past this file's slice.
                    double bounded = Math.Max(0.0, Math.Min(1.0, phaseProgress));
                    double phaseShare = phase switch
                    {
                        "GNSS-Daten" => LongitudinalLimit * bounded,
                        "Meterinterpolation" => LongitudinalLimit + 0.4 * bounded,
                        "Geschwindigkeit" => 0.85 + 0.1 * bounded,
                        _ => 0.95 + 0.05 * bounded
                    };
                    // completedGroupSize is captured, and during this file it still holds only the
                    // sizes of earlier files.
                    double overall = 100.0 * (completedGroupSize + currentGroupSize * phaseShare) / totalGroupSize;
                    // CompletedFiles is the zero-based index, which equals the number of files
                    // already finished.
                    progress?.Report(new EvaluationProgress
                    {
                        CompletedFiles = groupIndex,
                        TotalFiles = groups.Count,
                        CurrentFile = groupIndex + 1,
                        SourceName = group.Key,
                        Phase = phase,
                        OverallPercent = overall
                    });
                }

                // The totals are passed by reference and the shared collections are mutated, so
                // one pass over the file updates both its own metrics and the totals.
                EvaluationMetrics metrics = BuildFileMetrics(
                    group.Key,
                    group.ToList(),
                    totalDistance,
                    totalSpeed,
                    combinedAccelerationSamples,
                    ref totalMaximumLongitudinalAcceleration,
                    ref totalMaximumLateralAcceleration,
                    ref totalMaximumLeftAcceleration,
                    ref totalMaximumRightAcceleration,
                    ref totalMaximumBrakeAcceleration,
                    ref totalMaximumForwardAcceleration,
                    ref totalAccelerationSampleCount,
                    ref weightedFrequencySum,
                    ref weightedSampleCount,
                    cancellationToken,
                    ReportPhase,
                    version);
                fileMetrics.Add(metrics);
                // Advanced only after the file completes, so the next file's phases start at the
                // end of this slice.
                completedGroupSize += currentGroupSize;
                // Carries the finished metrics and the exact cumulative percentage, for example 75
                // % after the first of files sized 3000 and 1000.
                progress?.Report(new EvaluationProgress
                {
                    CompletedFiles = groupIndex + 1,
                    TotalFiles = groups.Count,
                    CurrentFile = groupIndex + 1,
                    SourceName = group.Key,
                    Phase = "Datei abgeschlossen",
                    OverallPercent = 100.0 * completedGroupSize / totalGroupSize,
                    FileMetrics = metrics
                });
            }

            // Built from the accumulators filled across all files. The maxima are null when no
            // file yielded acceleration samples, so BuildMetrics leaves them unset.
            EvaluationMetrics total = BuildMetrics(
                sourceName: "Total (recalculated)",
                distanceMetrics: totalDistance,
                maximumLongitudinalAcceleration: totalAccelerationSampleCount > 0 ? totalMaximumLongitudinalAcceleration : null,
                maximumLateralAcceleration: totalAccelerationSampleCount > 0 ? totalMaximumLateralAcceleration : null,
                maximumLeftAcceleration: totalAccelerationSampleCount > 0 ? totalMaximumLeftAcceleration : null,
                maximumRightAcceleration: totalAccelerationSampleCount > 0 ? totalMaximumRightAcceleration : null,
                maximumBrakeAcceleration: totalAccelerationSampleCount > 0 ? totalMaximumBrakeAcceleration : null,
                maximumForwardAcceleration: totalAccelerationSampleCount > 0 ? totalMaximumForwardAcceleration : null,
                speed: totalSpeed);

            total.SourceName = "Total (recalculated)";

            // Each file has its own evaluated GNSS frequency; the total uses
            // the sample-weighted harmonic mean of the per-file frequencies.
            double evaluatedSampleCount = 0;
            double frequencyDuration = 0;
            for (int index = 0; index < fileMetrics.Count; index++)
            {
                // Files without a positive frequency are left out of both sums and do not dilute
                // the result.
                if (fileMetrics[index].SampleFrequencyHz is > 0)
                {
                    evaluatedSampleCount += groupSizes[index];
                    // Weights are position counts. Files of 1000 positions at 10 Hz and 20 Hz give
                    // 100 + 50 = 150, so 2000 / 150 ≈ 13.3 Hz rather than the arithmetic 15 Hz.
                    frequencyDuration +=
                        groupSizes[index] / fileMetrics[index].SampleFrequencyHz!.Value;
                }
            }
            // If no file has a frequency, the total frequency stays null.
            total.SampleFrequencyHz = frequencyDuration > 0
                ? evaluatedSampleCount / frequencyDuration
                : null;
            // Sorting after all files merges samples from different files into one timeline.
            combinedAccelerationSamples.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));
            // RepresentativeSampleFrequencyHz falls back to 0 when there are no samples, whereas
            // the total's SampleFrequencyHz uses null.
            return new EvaluationReport
            {
                Files = fileMetrics,
                Total = total,
                AccelerationSamples = combinedAccelerationSamples,
                AccelerationSections = totalDistance.Sections.ToList(),
                RepresentativeSampleFrequencyHz =
                    weightedSampleCount > 0 ? weightedFrequencySum / weightedSampleCount : 0
            };
        }

        /// <summary>
        /// Returns three arrays aligned row by row across the eleven rows below: formatted value,
        /// tolerance text and pass status. A null metrics yields an empty name, empty arrays and a
        /// null status.
        /// </summary>
        public static EvaluationFileResult ToTableResult(EvaluationMetrics metrics)
        {
            if (metrics is null)
            {
                return new EvaluationFileResult(string.Empty, Array.Empty<string>(), Array.Empty<string>(), null);
            }

            // Standard deviations show three decimals and maxima two; any null value prints as
            // n/a.
            var values = new[]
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

            // Standard deviations show their signed percentage off target, for example 0.40
            // against 0.45 gives -11.1 %. Exceedance shares use three decimals, and rows whose
            // check needs no extra figure are blank.
            var tolerances = new[]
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

            // A null value always fails. Standard deviations pass within ±10 %: 0.48 is 6.7 %
            // above 0.45 and passes, while 0.50 is 11.1 % above and fails. Exceedance shares must
            // be strictly below their limit, and urban and highway must strictly exceed theirs.
            // Speed bands may equal their limit, and the regional row only needs a value.
            var status = new bool?[]
            {
                IsWithinTolerance(metrics.LongitudinalStandardDeviation, LongitudinalLimit, 10.0),
                IsWithinTolerance(metrics.LateralStandardDeviation, LateralLimit, 10.0),
                IsBelow(metrics.LongitudinalOver5SharePercent, 0.02),
                IsBelow(metrics.LateralOver5SharePercent, 0.1),
                IsAtLeast(metrics.UrbanSharePercent, 25.0, inclusive: false),
                IsAtLeast(metrics.HighwaySharePercent, 35.0, inclusive: false),
                metrics.RegionalSharePercent.HasValue,
                IsBelow(metrics.SpeedOver140SharePercent, 0.5),
                IsAtLeast(metrics.Below60SharePercent, 10.0, inclusive: true),
                IsAtLeast(metrics.From60ToBelow90SharePercent, 25.0, inclusive: true),
                IsAtLeast(metrics.AtLeast90SharePercent, 35.0, inclusive: true)
            };

            return new EvaluationFileResult(GetDisplaySourceName(metrics.SourceName), values, tolerances, status);
        }

        /// <summary>
        /// Runs the phases for one file in order: acceleration samples, per-metre interpolation,
        /// speed bands, extremes. Every later phase builds on the samples from the first, and each
        /// result goes into the passed totals as well as the file's metrics.
        /// </summary>
        private static EvaluationMetrics BuildFileMetrics(
            string sourceName,
            List<GPSpos> positions,
            DistanceMetricsAccumulator totalDistance,
            SpeedDistanceSummary totalSpeed,
            ICollection<GnssAccelerationEntry> combinedAccelerationSamples,
            ref double totalMaximumLongitudinalAcceleration,
            ref double totalMaximumLateralAcceleration,
            ref double totalMaximumLeftAcceleration,
            ref double totalMaximumRightAcceleration,
            ref double totalMaximumBrakeAcceleration,
            ref double totalMaximumForwardAcceleration,
            ref int totalAccelerationSampleCount,
            ref double weightedFrequencySum,
            ref int weightedSampleCount,
            CancellationToken cancellationToken,
            Action<string, double>? reportPhase,
            CalculationVersion version)
        {
            reportPhase?.Invoke("GNSS-Daten", 0.0);
            double accelerationFrequency;
            // Returns the samples and the frequency they are spaced at. Interpolation and the ECE
            // speed summary divide by that frequency, so a non-positive value disables both and
            // leaves SampleFrequencyHz null.
            List<GnssAccelerationEntry> fileAccelerationSamples = GnssAccelerationCalculator.Calculate(
                positions,
                out accelerationFrequency,
                cancellationToken,
                phaseProgress => reportPhase?.Invoke("GNSS-Daten", phaseProgress),
                version);
            cancellationToken.ThrowIfCancellationRequested();
            reportPhase?.Invoke("GNSS-Daten", 1.0);
            var fileDistance = new DistanceMetricsAccumulator();
            // Counts emitted metres, used only for progress.
            long interpolatedMeterCount = 0;
            // Sum of speed / frequency per sample, used only to scale progress. For example, 600
            // samples at 20 m/s and 10 Hz give about 1200 m.
            double estimatedMeterCount = accelerationFrequency > 0
                ? fileAccelerationSamples.Sum(sample => Math.Max(0.0, sample.SpeedMetersPerSecond / accelerationFrequency))
                : 0.0;
            reportPhase?.Invoke("Meterinterpolation", 0.0);
            InterpolatePerMeter(
                fileAccelerationSamples,
                accelerationFrequency,
                sample =>
                {
                    // Every metre goes to both the file's and the total accumulator, so the total
                    // sees metres in file order.
                    fileDistance.Add(sample);
                    totalDistance.Add(sample);
                    // Reports only every 4096 metres. The cap at 0.99 means the phase reaches 1.0
                    // only after interpolation has returned.
                    if ((++interpolatedMeterCount & 0x0FFF) == 0 && estimatedMeterCount > 0)
                    {
                        reportPhase?.Invoke("Meterinterpolation", Math.Min(0.99, interpolatedMeterCount / estimatedMeterCount));
                    }
                },
                cancellationToken,
                version);
            reportPhase?.Invoke("Meterinterpolation", 1.0);
            reportPhase?.Invoke("Geschwindigkeit", 0.0);
            // ECE derives speed bands and distance-weighted exceedances from the acceleration
            // samples. The other version reads speeds from the raw positions.
            SpeedDistanceSummary fileSpeed = version == CalculationVersion.EceNovember2026
                ? CalculateEceSpeedDistance(fileAccelerationSamples, accelerationFrequency, cancellationToken)
                : CalculateSpeedDistance(positions, cancellationToken, phase => reportPhase?.Invoke("Geschwindigkeit", phase));
            // The totals are plain sums plus a maximum, so the order in which files are added does
            // not change them.
            AddSpeedSummary(totalSpeed, fileSpeed);
            reportPhase?.Invoke("Statistik", 0.0);
            double? maximumLongitudinalAcceleration = null;
            double? maximumLateralAcceleration = null;
            double? maximumLeftAcceleration = null;
            double? maximumRightAcceleration = null;
            double? maximumBrakeAcceleration = null;
            double? maximumForwardAcceleration = null;
            // Without samples, all file maxima stay null and the shared maxima, counts and
            // weighted frequency are left unchanged.
            if (fileAccelerationSamples.Count > 0)
            {
                double fileMaximumLongitudinalAcceleration = 0.0;
                double fileMaximumLateralAcceleration = 0.0;
                double fileMaximumLeftAcceleration = 0.0;
                double fileMaximumRightAcceleration = 0.0;
                double fileMaximumBrakeAcceleration = 0.0;
                double fileMaximumForwardAcceleration = 0.0;
                for (int index = 0; index < fileAccelerationSamples.Count; index++)
                {
                    // Checks cancellation and reports progress every 4096 samples to keep the loop
                    // cheap.
                    if ((index & 0x0FFF) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        reportPhase?.Invoke("Statistik", index / (double)fileAccelerationSamples.Count);
                    }
                    GnssAccelerationEntry sample = fileAccelerationSamples[index];
                    // Longitudinal and lateral track absolute magnitudes, left and forward the
                    // largest positive values, and right and brake the most negative values. All
                    // start at 0, so a file with only positive lateral values ends with right = 0.
                    fileMaximumLongitudinalAcceleration = Math.Max(fileMaximumLongitudinalAcceleration, Math.Abs(sample.LongitudinalMetersPerSecondSquared));
                    fileMaximumLateralAcceleration = Math.Max(fileMaximumLateralAcceleration, Math.Abs(sample.LateralMetersPerSecondSquared));
                    fileMaximumLeftAcceleration = Math.Max(fileMaximumLeftAcceleration, sample.LateralMetersPerSecondSquared);
                    fileMaximumRightAcceleration = Math.Min(fileMaximumRightAcceleration, sample.LateralMetersPerSecondSquared);
                    fileMaximumBrakeAcceleration = Math.Min(fileMaximumBrakeAcceleration, sample.LongitudinalMetersPerSecondSquared);
                    fileMaximumForwardAcceleration = Math.Max(fileMaximumForwardAcceleration, sample.LongitudinalMetersPerSecondSquared);
                    // Appended only here, so combinedAccelerationSamples grows only for files that
                    // have samples.
                    combinedAccelerationSamples.Add(sample);
                }

                maximumLongitudinalAcceleration = fileMaximumLongitudinalAcceleration;
                maximumLateralAcceleration = fileMaximumLateralAcceleration;
                maximumLeftAcceleration = fileMaximumLeftAcceleration;
                maximumRightAcceleration = fileMaximumRightAcceleration;
                maximumBrakeAcceleration = fileMaximumBrakeAcceleration;
                maximumForwardAcceleration = fileMaximumForwardAcceleration;
                // Merges this file's extremes using the same Max or Min direction applied per
                // sample.
                totalMaximumLongitudinalAcceleration = Math.Max(
                    totalMaximumLongitudinalAcceleration,
                    maximumLongitudinalAcceleration.Value);
                totalMaximumLateralAcceleration = Math.Max(
                    totalMaximumLateralAcceleration,
                    maximumLateralAcceleration.Value);
                totalMaximumLeftAcceleration = Math.Max(
                    totalMaximumLeftAcceleration,
                    maximumLeftAcceleration.Value);
                totalMaximumRightAcceleration = Math.Min(
                    totalMaximumRightAcceleration,
                    maximumRightAcceleration.Value);
                totalMaximumBrakeAcceleration = Math.Min(
                    totalMaximumBrakeAcceleration,
                    maximumBrakeAcceleration.Value);
                totalMaximumForwardAcceleration = Math.Max(
                    totalMaximumForwardAcceleration,
                    maximumForwardAcceleration.Value);
                totalAccelerationSampleCount += fileAccelerationSamples.Count;
                // Weighting by sample count lets files with more samples count more in the
                // representative frequency.
                weightedFrequencySum += accelerationFrequency * fileAccelerationSamples.Count;
                weightedSampleCount += fileAccelerationSamples.Count;
            }

            reportPhase?.Invoke("Statistik", 1.0);
            EvaluationMetrics metrics = BuildMetrics(
                sourceName,
                fileDistance,
                maximumLongitudinalAcceleration,
                maximumLateralAcceleration,
                maximumLeftAcceleration,
                maximumRightAcceleration,
                maximumBrakeAcceleration,
                maximumForwardAcceleration,
                fileSpeed);
            // The file keeps its own frequency; Calculate combines these into the total's harmonic
            // mean.
            metrics.SampleFrequencyHz = accelerationFrequency > 0 ? accelerationFrequency : null;
            return metrics;
        }

        /// <summary>
        /// Each group of figures is set only when its source has enough data. Otherwise it stays
        /// null, later prints as n/a and fails its check.
        /// </summary>
        private static EvaluationMetrics BuildMetrics(
            string sourceName,
            DistanceMetricsAccumulator distanceMetrics,
            double? maximumLongitudinalAcceleration,
            double? maximumLateralAcceleration,
            double? maximumLeftAcceleration,
            double? maximumRightAcceleration,
            double? maximumBrakeAcceleration,
            double? maximumForwardAcceleration,
            SpeedDistanceSummary speed)
        {
            // Distance and mean speed exclude OriginDistanceMeters, which only the ECE summary
            // sets. Under ECE, three samples at 10 m/s and 10 Hz give 3 m total, 1 m origin and
            // 0.2 s duration, so 2 m over 0.2 s is 36 km/h. With no duration the mean is null.
            var report = new EvaluationMetrics
            {
                SourceName = sourceName,
                TotalDistanceKilometers =
                    (speed.TotalDistanceMeters - speed.OriginDistanceMeters) / 1000.0,
                MeanSpeedKilometersPerHour = speed.DurationSeconds > 0
                    ? (speed.TotalDistanceMeters - speed.OriginDistanceMeters)
                      / speed.DurationSeconds * 3.6
                    : null
            };

            // A sample standard deviation needs at least two metres. Driving-style shares are
            // added only if at least one 20 km section exists.
            if (distanceMetrics.Count >= 2)
            {
                report.LongitudinalStandardDeviation = distanceMetrics.LongitudinalStandardDeviation;
                report.LateralStandardDeviation = distanceMetrics.LateralStandardDeviation;
                report.LongitudinalOver5SharePercent = Percentage(distanceMetrics.LongitudinalOverLimitCount, distanceMetrics.Count);
                report.LateralOver5SharePercent = Percentage(distanceMetrics.LateralOverLimitCount, distanceMetrics.Count);
                distanceMetrics.ApplyDrivingStyleShares(report);
            }

            // The maxima are either all null or all known, so checking the longitudinal one
            // decides for all.
            if (maximumLongitudinalAcceleration.HasValue)
            {
                report.MaximumLongitudinalAcceleration = maximumLongitudinalAcceleration;
                report.MaximumLateralAcceleration = maximumLateralAcceleration;
                report.MaximumLeftAcceleration = maximumLeftAcceleration;
                report.MaximumRightAcceleration = maximumRightAcceleration;
                report.MaximumBrakeAcceleration = maximumBrakeAcceleration;
                report.MaximumForwardAcceleration = maximumForwardAcceleration;
            }

            // Band shares divide by the full TotalDistanceMeters, origin included, and the
            // over-140 share overlaps the at-least-90 band.
            if (speed.TotalDistanceMeters > 0)
            {
                report.MaximumSpeedKilometersPerHour = speed.MaximumSpeedKilometersPerHour;
                report.Below60SharePercent = Percentage(speed.Below60DistanceMeters, speed.TotalDistanceMeters);
                report.From60ToBelow90SharePercent = Percentage(speed.From60ToBelow90DistanceMeters, speed.TotalDistanceMeters);
                report.AtLeast90SharePercent = Percentage(speed.AtLeast90DistanceMeters, speed.TotalDistanceMeters);
                report.SpeedOver140SharePercent = Percentage(speed.Over140DistanceMeters, speed.TotalDistanceMeters);
            }

            // Under ECE, the per-metre over-5 shares set above are replaced by distance-weighted
            // shares from the GNSS samples.
            if (speed.IsEce && speed.TotalDistanceMeters > 0)
            {
                report.LongitudinalOver5SharePercent =
                    Percentage(speed.LongitudinalOver5DistanceMeters, speed.TotalDistanceMeters);
                report.LateralOver5SharePercent =
                    Percentage(speed.LateralOver5DistanceMeters, speed.TotalDistanceMeters);
            }

            return report;
        }

        /// <summary>
        /// Sums every distance and the duration, keeps the larger maximum, and marks the target as
        /// ECE if any source is.
        /// </summary>
        private static void AddSpeedSummary(SpeedDistanceSummary target, SpeedDistanceSummary source)
        {
            target.IsEce |= source.IsEce;
            target.OriginDistanceMeters += source.OriginDistanceMeters;
            target.DurationSeconds += source.DurationSeconds;
            target.LongitudinalOver5DistanceMeters += source.LongitudinalOver5DistanceMeters;
            target.LateralOver5DistanceMeters += source.LateralOver5DistanceMeters;
            target.TotalDistanceMeters += source.TotalDistanceMeters;
            target.Below60DistanceMeters += source.Below60DistanceMeters;
            target.From60ToBelow90DistanceMeters += source.From60ToBelow90DistanceMeters;
            target.AtLeast90DistanceMeters += source.AtLeast90DistanceMeters;
            target.Over140DistanceMeters += source.Over140DistanceMeters;
            target.MaximumSpeedKilometersPerHour =
                Math.Max(target.MaximumSpeedKilometersPerHour, source.MaximumSpeedKilometersPerHour);
        }

        /// <summary>
        /// Emits one acceleration pair per whole travelled metre, interpolated linearly between the
        /// two GNSS samples around it. Fewer than two samples or a non-positive frequency emit
        /// nothing.
        /// </summary>
        private static void InterpolatePerMeter(
            IReadOnlyList<GnssAccelerationEntry> samples,
            double sampleFrequencyHz,
            Action<DistanceAccelerationSample> emit,
            CancellationToken cancellationToken,
            CalculationVersion version = CalculationVersion.GarleraOctober2026)
        {
            if (samples == null || samples.Count < 2 || sampleFrequencyHz <= 0)
            {
                return;
            }

            // ECE interpolates acceleration at every metre crossing
            // (0→1 m, 1→2 m, ...) over one continuous segment.
            if (version == CalculationVersion.EceNovember2026)
            {
                InterpolateContinuousSegment(
                    samples,
                    0,
                    samples.Count,
                    sampleFrequencyHz,
                    emit,
                    cancellationToken,
                    version);
                return;
            }

            // Start a new distance segment when the GNSS timestamp gap is
            // longer than ~2.5 sample intervals.
            double startGapLimitMilliseconds = 2500.0 / sampleFrequencyHz;
            int segmentStart = 0;
            // A single pass over the samples: cut a distance segment
            // whenever the next GNSS timestamp is not strictly greater than
            // its predecessor or the gap exceeds the limit. The final
            // index `samples.Count` closes the last segment.
            for (int i = 1; i <= samples.Count; i++)
            {
                if ((i & 0x3FFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                if (i == samples.Count || samples[i].Timestamp <= samples[i - 1].Timestamp ||
                    samples[i].Timestamp - samples[i - 1].Timestamp > startGapLimitMilliseconds)
                {
                    // Each segment restarts its distance at that segment's first sample, so no
                    // metre bridges a gap, and a one-sample segment emits nothing. Segments here
                    // always follow GarleraOctober2026 rules, counting the first sample's
                    // distance.
                    InterpolateContinuousSegment(
                        samples,
                        segmentStart,
                        i,
                        sampleFrequencyHz,
                        emit,
                        cancellationToken,
                        CalculationVersion.GarleraOctober2026);
                    // The sample that ended the previous segment opens the next one.
                    segmentStart = i;
                }
            }
        }

        /// <summary>
        /// Integrates speed / frequency into a cumulative position per sample, then walks whole
        /// metres from the first to the last position with one forward pointer. The work is
        /// therefore linear in samples plus metres.
        /// </summary>
        private static void InterpolateContinuousSegment(
            IReadOnlyList<GnssAccelerationEntry> samples,
            int startIndex,
            int endIndexExclusive,
            double sampleFrequencyHz,
            Action<DistanceAccelerationSample> emit,
            CancellationToken cancellationToken,
            CalculationVersion version = CalculationVersion.GarleraOctober2026)
        {
            int segmentSampleCount = endIndexExclusive - startIndex;
            if (segmentSampleCount < 2)
            {
                return;
            }

            // Cumulative metres travelled up to each sample of the segment.
            double[] positions = new double[segmentSampleCount];
            double traveledMeters = 0;
            for (int index = 0; index < segmentSampleCount; index++)
            {
                // ECE does not count the distance of the first sample;
                // it starts at 0 m.
                if (version != CalculationVersion.EceNovember2026 || index > 0)
                {
                    traveledMeters += samples[startIndex + index].SpeedMetersPerSecond
                        / sampleFrequencyHz;
                }
                positions[index] = traveledMeters;
            }

            // Without ECE, speeds 10, 12 and 14 m/s at 10 Hz give positions 1.0, 2.2 and 3.6, so
            // metres 1 to 3 are emitted. Metre 1 takes sample 0, metre 2 lies 0.83 of the way to
            // sample 1, and metre 3 lies 0.57 from sample 1 to 2. Under ECE the positions are 0,
            // 1.2 and 2.6, so metres 0 to 2 are emitted.
            int firstMeter = (int)Math.Ceiling(positions[0]);
            int lastMeter = (int)Math.Floor(positions[positions.Length - 1]);
            int interval = 1;
            for (int meter = firstMeter; meter <= lastMeter; meter++)
            {
                // Checks cancellation every 16384 metres.
                if ((meter & 0x3FFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                // Advances to the first sample at or beyond this metre. Metres only increase, so
                // the pointer never moves back.
                while (interval < positions.Length && positions[interval] < meter)
                {
                    interval++;
                }
                if (interval >= positions.Length)
                {
                    break;
                }

                int left = interval - 1;
                double span = positions[interval] - positions[left];
                // Guards against a zero or negative step between the two samples, which would
                // divide by zero or reverse the fraction.
                if (span <= 0)
                {
                    continue;
                }

                double fraction = (meter - positions[left]) / span;
                // Both axes use the same fraction, so the pair stays at one common distance.
                emit(new DistanceAccelerationSample
                {
                    Longitudinal = Lerp(
                        samples[startIndex + left].LongitudinalMetersPerSecondSquared,
                        samples[startIndex + interval].LongitudinalMetersPerSecondSquared,
                        fraction),
                    Lateral = Lerp(
                        samples[startIndex + left].LateralMetersPerSecondSquared,
                        samples[startIndex + interval].LateralMetersPerSecondSquared,
                        fraction)
                });
            }
        }

        /// <summary>
        /// Each usable position stands for one sample interval, so its distance is speed / 3.6 /
        /// frequency; for example, 72 km/h at 10 Hz is 2 m.
        /// </summary>
        private static SpeedDistanceSummary CalculateSpeedDistance(
            IReadOnlyList<GPSpos> positions,
            CancellationToken cancellationToken,
            Action<double>? progress)
        {
            var summary = new SpeedDistanceSummary();
            // Keeps positions with a positive timestamp and some speed source, ordered by
            // timestamp so the frequency estimate sees forward intervals.
            var timestampOrderedPositions = (positions ?? Array.Empty<GPSpos>())
                .Where(position => position.timestamp > 0
                    && (position.ReferenceSpeedKilometersPerHour.HasValue
                        || !string.IsNullOrWhiteSpace(position.pubxRaw)))
                .OrderBy(position => position.timestamp)
                .ToList();
            // An empty or single-position list gives frequency 0 and an empty summary.
            double sampleFrequency = EstimateSampleFrequency(timestampOrderedPositions);
            if (sampleFrequency <= 0)
            {
                return summary;
            }

            // Duration counts every kept position, including those whose sentence later fails to
            // parse and therefore adds no distance.
            summary.DurationSeconds =
                timestampOrderedPositions.Count / sampleFrequency;
            for (int index = 0; index < timestampOrderedPositions.Count; index++)
            {
                if ((index & 0x0FFF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Invoke(
                        timestampOrderedPositions.Count > 0
                            ? (double)index / timestampOrderedPositions.Count
                            : 1.0);
                }
                GPSpos position = timestampOrderedPositions[index];
                double speedKilometersPerHour;
                // A reference speed takes precedence; the raw sentence is read only when there is
                // none.
                if (position.ReferenceSpeedKilometersPerHour.HasValue)
                {
                    speedKilometersPerHour =
                        position.ReferenceSpeedKilometersPerHour.Value;
                }
                else if (!TryReadSpeed(
                    position.pubxRaw,
                    out speedKilometersPerHour))
                {
                    continue;
                }
                double distanceMeters =
                    speedKilometersPerHour / 3.6 / sampleFrequency;

                summary.TotalDistanceMeters += distanceMeters;
                summary.MaximumSpeedKilometersPerHour =
                    Math.Max(summary.MaximumSpeedKilometersPerHour, speedKilometersPerHour);
                // Bands are exclusive: below 60, 60 up to below 90, and 90 or more.
                if (speedKilometersPerHour < 60.0)
                {
                    summary.Below60DistanceMeters += distanceMeters;
                }
                else if (speedKilometersPerHour < 90.0)
                {
                    summary.From60ToBelow90DistanceMeters += distanceMeters;
                }
                else
                {
                    summary.AtLeast90DistanceMeters += distanceMeters;
                }

                // Counted in addition to the at-least-90 band, not instead of it.
                if (speedKilometersPerHour > SpeedLimitKilometersPerHour)
                {
                    summary.Over140DistanceMeters += distanceMeters;
                }
            }

            progress?.Invoke(1.0);
            return summary;
        }

        /// <summary>
        /// Running window sums let a window's standard deviation come from four numbers instead of
        /// a rescan of 20000 samples. RemoveFromSums must subtract exactly what this adds.
        /// </summary>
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
        /// Values 1, 2 and 3 give sum 6 and square sum 14, so (14 − 36/3) / 2 = 1. Rounding can
        /// make the difference slightly negative, hence the clamp at 0; fewer than two values give
        /// 0.
        /// </summary>
        private static double StandardDeviationFromSums(double sum, double squareSum, int count)
        {
            if (count < 2)
            {
                return 0.0;
            }

            double variance = (squareSum - (sum * sum / count)) / (count - 1);
            return Math.Sqrt(Math.Max(0.0, variance));
        }

        /// <summary>
        /// Averages the positive intervals below 1000 and inverts that as milliseconds: intervals
        /// 100, 100 and 200 average 133.3, giving 7.5 Hz. Repeated timestamps and gaps of 1000 or
        /// more are ignored, and with nothing left the result is 0.
        /// </summary>
        private static double EstimateSampleFrequency(IReadOnlyList<GPSpos> positions)
        {
            var intervals = new List<double>();
            for (int index = 1; index < positions.Count; index++)
            {
                if (positions[index].timestamp <= positions[index - 1].timestamp)
                {
                    continue;
                }

                ulong interval = positions[index].timestamp - positions[index - 1].timestamp;
                if (interval < 1000)
                {
                    intervals.Add(interval);
                }
            }

            return intervals.Count > 0 ? 1000.0 / intervals.Average() : 0;
        }

        /// <summary>
        /// Accepts only a line of exactly 21 comma fields whose first two are $PUBX and 00 and
        /// whose field 8 is not NF in any case. It then reads field 11 with invariant culture as a
        /// non-negative speed. Trailing CR and LF are trimmed first so they cannot end up in the
        /// last field.
        /// </summary>
        private static bool TryReadSpeed(string pubxSentence, out double speedKilometersPerHour)
        {
            speedKilometersPerHour = 0;
            string[] fields = (pubxSentence ?? string.Empty).TrimEnd('\r', '\n').Split(',');
            return fields.Length == 21
                && string.Equals(fields[0], "$PUBX", StringComparison.Ordinal)
                && string.Equals(fields[1], "00", StringComparison.Ordinal)
                && !string.Equals(fields[8], "NF", StringComparison.OrdinalIgnoreCase)
                && double.TryParse(fields[11], NumberStyles.Float, CultureInfo.InvariantCulture, out speedKilometersPerHour)
                && speedKilometersPerHour >= 0;
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static bool IsWithin(double value, double minimum, double maximum)
            => value >= minimum && value <= maximum;

        /// <summary>
        /// Relative deviation from the target, compared in percent; null fails.
        /// </summary>
        private static bool IsWithinTolerance(double? value, double target, double tolerancePercent)
            => value is { } actual && Math.Abs((actual / target) - 1.0) * 100.0 <= tolerancePercent;

        private static bool IsBelow(double? value, double limit)
            => value is { } actual && actual < limit;

        /// <summary>
        /// The inclusive flag decides whether a value equal to the limit passes.
        /// </summary>
        private static bool IsAtLeast(double? value, double limit, bool inclusive)
            => value is { } actual
                && (inclusive ? actual >= limit : actual > limit);

        /// <summary>
        /// Fraction 0 returns from and 1 returns to; halfway between 1 and 3 gives 2.
        /// </summary>
        private static double Lerp(double from, double to, double fraction)
            => from + (to - from) * fraction;

        /// <summary>
        /// A zero or negative denominator yields 0 instead of a division.
        /// </summary>
        private static double Percentage(double numerator, double denominator)
            => denominator <= 0 ? 0 : numerator * 100.0 / denominator;

        /// <summary>
        /// Invariant culture keeps a decimal point regardless of the system locale.
        /// </summary>
        private static string FormatAcceleration(double? value, int decimals)
            => value is { } actual
                ? actual.ToString("F" + decimals, CultureInfo.InvariantCulture) + " m/s²"
                : "n/a";

        private static string FormatSpeed(double? value)
            => value is { } actual
                ? actual.ToString("F0", CultureInfo.InvariantCulture) + " km/h"
                : "n/a";

        private static string FormatPercent(double? value, int decimals = 1)
            => value is { } actual
                ? actual.ToString("F" + decimals, CultureInfo.InvariantCulture) + " %"
                : "n/a";

        /// <summary>
        /// Signed: 1.00 against 0.93 prints 7.5 %, and a value at the limit prints 0.0 %.
        /// </summary>
        private static string FormatDeviation(double? value, double limit)
            => value is { } actual
                ? ((actual / limit - 1.0) * 100.0).ToString("F1", CultureInfo.InvariantCulture) + " %"
                : "n/a";

        /// <summary>
        /// Shows only the file-name part of a path, keeps the total label as it is, and maps blank
        /// names to the fallback text Calculate uses.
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

        /// <summary>
        /// Each sample covers speed / frequency metres, the first one included. That first share is
        /// stored as OriginDistanceMeters so BuildMetrics can subtract it from distance and mean
        /// speed. Exceedances are weighted by the same per-sample distance.
        /// </summary>
        private static SpeedDistanceSummary CalculateEceSpeedDistance(
            IReadOnlyList<GnssAccelerationEntry> samples,
            double frequency,
            CancellationToken cancellation)
        {
            var summary = new SpeedDistanceSummary { IsEce = true };
            if (samples.Count == 0 || frequency <= 0)
            {
                return summary;
            }

            summary.OriginDistanceMeters = samples[0].SpeedMetersPerSecond / frequency;
            // Counts intervals rather than samples: 3 samples at 10 Hz span 0.2 s.
            summary.DurationSeconds = Math.Max(0, samples.Count - 1) / frequency;
            for (int index = 0; index < samples.Count; index++)
            {
                if ((index & 0x0FFF) == 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                }

                GnssAccelerationEntry sample = samples[index];
                double speedKilometersPerHour = sample.SpeedMetersPerSecond * 3.6;
                // ECE distance deltas use the same nominal GNSS frequency
                // as the denominator and the 1/frequency origin.
                double distanceMeters = sample.SpeedMetersPerSecond / frequency;

                summary.TotalDistanceMeters += distanceMeters;
                summary.MaximumSpeedKilometersPerHour =
                    Math.Max(summary.MaximumSpeedKilometersPerHour, speedKilometersPerHour);
                if (speedKilometersPerHour < 60.0)
                {
                    summary.Below60DistanceMeters += distanceMeters;
                }
                else if (speedKilometersPerHour < 90.0)
                {
                    summary.From60ToBelow90DistanceMeters += distanceMeters;
                }
                else
                {
                    summary.AtLeast90DistanceMeters += distanceMeters;
                }

                if (speedKilometersPerHour > SpeedLimitKilometersPerHour)
                {
                    summary.Over140DistanceMeters += distanceMeters;
                }

                // Strictly above 5 m/s² in either direction, and one sample can add to both
                // exceedance totals.
                if (Math.Abs(sample.LongitudinalMetersPerSecondSquared) > AccelerationLimit)
                {
                    summary.LongitudinalOver5DistanceMeters += distanceMeters;
                }

                if (Math.Abs(sample.LateralMetersPerSecondSquared) > AccelerationLimit)
                {
                    summary.LateralOver5DistanceMeters += distanceMeters;
                }
            }

            return summary;
        }

        /// <summary>
        /// Consumes each per-metre sample once. It keeps overall standard deviations by Welford's
        /// method, counts exceedances, and classifies sliding 20 km windows that advance by 1 km. N
        /// metres give 0 sections below 20000, otherwise 1 + floor((N − 20000) / 1000). So 45,500 m
        /// give 26 sections, and the last 500 m stay pending unclassified.
        /// </summary>
        private sealed class DistanceMetricsAccumulator
        {
            /// <summary>
            /// window holds the current 20000 metres; pending buffers up to 1000 newer ones until
            /// the next step.
            /// </summary>
            private readonly Queue<DistanceAccelerationSample> window = new(SegmentLengthMeters);
            private readonly Queue<DistanceAccelerationSample> pending = new(SegmentStepMeters);
            /// <summary>
            /// One entry per classified window, in order, exposed read-only through Sections.
            /// </summary>
            private readonly List<AccelerationSectionStatistics> sections = new();

            // Streaming means and M2 values keep memory independent of
            // trip size.
            private double longitudinalMean;
            private double longitudinalM2;
            private double lateralMean;
            private double lateralM2;
            private double windowLongitudinalSum;
            private double windowLongitudinalSquareSum;
            private double windowLateralSum;
            private double windowLateralSquareSum;
            private int urbanCount;
            private int highwayCount;
            private int regionalCount;
            private int segmentCount;

            public long Count { get; private set; }
            public long LongitudinalOverLimitCount { get; private set; }
            public long LateralOverLimitCount { get; private set; }

            public double LongitudinalStandardDeviation =>
                Count >= 2
                    ? Math.Sqrt(Math.Max(0.0, longitudinalM2 / (Count - 1)))
                    : 0.0;

            public double LateralStandardDeviation =>
                Count >= 2
                    ? Math.Sqrt(Math.Max(0.0, lateralM2 / (Count - 1)))
                    : 0.0;

            public IReadOnlyList<AccelerationSectionStatistics> Sections => sections;

            public void Add(DistanceAccelerationSample sample)
            {
                Count++;
                // The delta is taken before moving the mean and multiplied by the difference after
                // it. Samples 1 then 3 give mean 2 and M2 = 2 × 1 = 2, so the standard deviation
                // is √2 ≈ 1.41.
                double longitudinalDelta = sample.Longitudinal - longitudinalMean;
                longitudinalMean += longitudinalDelta / Count;
                longitudinalM2 += longitudinalDelta * (sample.Longitudinal - longitudinalMean);

                double lateralDelta = sample.Lateral - lateralMean;
                lateralMean += lateralDelta / Count;
                lateralM2 += lateralDelta * (sample.Lateral - lateralMean);

                if (Math.Abs(sample.Longitudinal) > AccelerationLimit)
                {
                    LongitudinalOverLimitCount++;
                }

                if (Math.Abs(sample.Lateral) > AccelerationLimit)
                {
                    LateralOverLimitCount++;
                }

                // Initial fill: emit only 20 km after at least 20 km is known.
                if (window.Count < SegmentLengthMeters)
                {
                    window.Enqueue(sample);
                    AddToSums(
                        sample,
                        ref windowLongitudinalSum,
                        ref windowLongitudinalSquareSum,
                        ref windowLateralSum,
                        ref windowLateralSquareSum);
                    if (window.Count == SegmentLengthMeters)
                    {
                        ClassifyWindow();
                    }
                    return;
                }

                // After the initial 20 km, new samples are buffered and the
                // window advances in 1 km steps.
                pending.Enqueue(sample);
                // Waits until a full kilometre is buffered before moving the window.
                if (pending.Count < SegmentStepMeters)
                {
                    return;
                }

                // Drops the oldest 1000 metres and moves the 1000 pending ones in. This keeps the
                // window at exactly 20000, which ClassifyWindow relies on when it divides by
                // SegmentLengthMeters.
                for (int index = 0; index < SegmentStepMeters; index++)
                {
                    RemoveFromSums(
                        window.Dequeue(),
                        ref windowLongitudinalSum,
                        ref windowLongitudinalSquareSum,
                        ref windowLateralSum,
                        ref windowLateralSquareSum);
                }
                for (int index = 0; index < SegmentStepMeters; index++)
                {
                    DistanceAccelerationSample confirmed = pending.Dequeue();
                    window.Enqueue(confirmed);
                    AddToSums(
                        confirmed,
                        ref windowLongitudinalSum,
                        ref windowLongitudinalSquareSum,
                        ref windowLateralSum,
                        ref windowLateralSquareSum);
                }

                ClassifyWindow();
            }

            /// <summary>
            /// Shares are of section counts, not of distance. With no section the shares stay null
            /// and their checks fail.
            /// </summary>
            public void ApplyDrivingStyleShares(EvaluationMetrics metrics)
            {
                if (segmentCount == 0)
                {
                    return;
                }

                metrics.UrbanSharePercent = Percentage(urbanCount, segmentCount);
                metrics.HighwaySharePercent = Percentage(highwayCount, segmentCount);
                metrics.RegionalSharePercent = Percentage(regionalCount, segmentCount);
            }

            /// <summary>
            /// Urban is tested first, so a window on the shared 0.45 longitudinal boundary is urban
            /// if its lateral value also fits. Longitudinal 0.45 with lateral 0.5 is urban; 0.3
            /// with 0.5 is highway; 0.3 with 1.1 is other, which is counted as regional.
            /// </summary>
            private void ClassifyWindow()
            {
                double windowLongitudinalStandardDeviation =
                    StandardDeviationFromSums(
                        windowLongitudinalSum,
                        windowLongitudinalSquareSum,
                        SegmentLengthMeters);
                double windowLateralStandardDeviation =
                    StandardDeviationFromSums(
                        windowLateralSum,
                        windowLateralSquareSum,
                        SegmentLengthMeters);

                AccelerationSectionKind kind;
                if (IsWithin(windowLongitudinalStandardDeviation, LongitudinalLimit, 0.9)
                    && IsWithin(windowLateralStandardDeviation, 0.4, 1.2))
                {
                    urbanCount++;
                    kind = AccelerationSectionKind.Urban;
                }
                else if (IsWithin(windowLongitudinalStandardDeviation, 0.1, LongitudinalLimit)
                    && IsWithin(windowLateralStandardDeviation, 0.15, 1.0))
                {
                    highwayCount++;
                    kind = AccelerationSectionKind.Highway;
                }
                else
                {
                    regionalCount++;
                    kind = AccelerationSectionKind.Other;
                }
                sections.Add(new AccelerationSectionStatistics
                {
                    LongitudinalStandardDeviation =
                        windowLongitudinalStandardDeviation,
                    LateralStandardDeviation = windowLateralStandardDeviation,
                    Kind = kind
                });
                segmentCount++;
            }
        }

        /// <summary>
        /// One interpolated metre holding longitudinal and lateral acceleration in m/s².
        /// </summary>
        private struct DistanceAccelerationSample
        {
            public double Longitudinal { get; set; }
            public double Lateral { get; set; }
        }

        /// <summary>
        /// Distances are in metres per speed band. OriginDistanceMeters and the exceedance
        /// distances are filled only by the ECE calculation, and IsEce tells BuildMetrics to use
        /// them.
        /// </summary>
        private sealed class SpeedDistanceSummary
        {
            public bool IsEce { get; set; }
            public double OriginDistanceMeters { get; set; }
            public double DurationSeconds { get; set; }
            public double LongitudinalOver5DistanceMeters { get; set; }
            public double LateralOver5DistanceMeters { get; set; }
            public double TotalDistanceMeters { get; set; }
            public double Below60DistanceMeters { get; set; }
            public double From60ToBelow90DistanceMeters { get; set; }
            public double AtLeast90DistanceMeters { get; set; }
            public double Over140DistanceMeters { get; set; }
            public double MaximumSpeedKilometersPerHour { get; set; }
        }
    }
}
