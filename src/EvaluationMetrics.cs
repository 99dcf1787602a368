/*
 * Holds evaluation metrics for one named data source, plus a report that groups per-file metrics
 * with a combined total. Every metric is a nullable double, so any single value can be left unset.
 */
using System.Collections.Generic;

namespace PelvaNix
{
    public sealed class EvaluationMetrics
    {
        public string SourceName { get; set; }
        public double? LongitudinalStandardDeviation { get; set; }
        public double? LateralStandardDeviation { get; set; }
        public double? MaximumLongitudinalAcceleration { get; set; }
        public double? MaximumLateralAcceleration { get; set; }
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

    /// <summary>
    /// Pairs the per-file metric sets with one aggregate set, which is stored separately from the
    /// Files list.
    /// </summary>
    public sealed class EvaluationReport
    {
        public IReadOnlyList<EvaluationMetrics> Files { get; set; }
        public EvaluationMetrics Total { get; set; }
    }
}
