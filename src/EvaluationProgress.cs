/*
 * Holds a snapshot of evaluation progress: file counts, current file and source, phase, overall
 * percentage and per-file metrics.
 */
namespace PelvaNix
{
	public sealed class EvaluationProgress
	{
		public int CompletedFiles { get; set; }

		public int TotalFiles { get; set; }

		public int CurrentFile { get; set; }

		public string SourceName { get; set; }

		public string Phase { get; set; }

		public double OverallPercent { get; set; }

		public EvaluationMetrics FileMetrics { get; set; }
	}
}
