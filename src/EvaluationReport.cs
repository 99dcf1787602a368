/*
 * Plain data carriers with no behaviour of their own. EvaluationMetrics holds the measures of one
 * file or of the total; its fields are nullable, so a measure that was not computed stays null.
 * EvaluationReport groups the per-file metrics, the total, the acceleration samples and the
 * per-section statistics. AccelerationSectionStatistics gives one section's standard deviations
 * and kind. EvaluationProgress carries the state of a run while files are processed.
 */
using System.Collections.Generic;

namespace PelvaNix
{
    public sealed class EvaluationMetrics
    {
        public double? TotalDistanceKilometers { get; set; }
        public double? MeanSpeedKilometersPerHour { get; set; }
        public double? SampleFrequencyHz { get; set; }
        public string SourceName { get; set; }
        public double? LongitudinalStandardDeviation { get; set; }
        public double? LateralStandardDeviation { get; set; }
        public double? MaximumLongitudinalAcceleration { get; set; }
        public double? MaximumLateralAcceleration { get; set; }
        public double? MaximumLeftAcceleration { get; set; }
        public double? MaximumRightAcceleration { get; set; }
        public double? MaximumBrakeAcceleration { get; set; }
        public double? MaximumForwardAcceleration { get; set; }
        public double? UrbanSharePercent { get; set; }
        public double? HighwaySharePercent { get; set; }
        public double? RegionalSharePercent { get; set; }
        public double? MaximumSpeedKilometersPerHour { get; set; }
        public double? Below60SharePercent { get; set; }
        public double? From60ToBelow90SharePercent { get; set; }
        public double? AtLeast90SharePercent { get; set; }
        public double? LongitudinalOver5SharePercent { get; set; }
        public double? LateralOver5SharePercent { get; set; }
        public double? SpeedOver140SharePercent { get; set; }
    }

    public sealed class EvaluationReport
    {
        /// <summary>
        /// One entry per evaluated file; Total holds the combined measures in the same shape.
        /// </summary>
        public IReadOnlyList<EvaluationMetrics> Files { get; set; }
        public EvaluationMetrics Total { get; set; }
        public IReadOnlyList<GnssAccelerationEntry> AccelerationSamples { get; set; }
        public IReadOnlyList<AccelerationSectionStatistics> AccelerationSections { get; set; }
        /// <summary>
        /// Unlike SampleFrequencyHz in EvaluationMetrics, this is not nullable and always holds a
        /// number.
        /// </summary>
        public double RepresentativeSampleFrequencyHz { get; set; }
    }

    public sealed class AccelerationSectionStatistics
    {
        public double LongitudinalStandardDeviation { get; set; }
        public double LateralStandardDeviation { get; set; }
        public AccelerationSectionKind Kind { get; set; }
    }

    public sealed class EvaluationProgress
    {
        public int CompletedFiles { get; set; }
        public int TotalFiles { get; set; }
        public int CurrentFile { get; set; }
        public string SourceName { get; set; }
        public string Phase { get; set; }
        public double OverallPercent { get; set; }
        /// <summary>
        /// Can carry the metrics of a file at the point progress is reported.
        /// </summary>
        public EvaluationMetrics FileMetrics { get; set; }
    }
}
