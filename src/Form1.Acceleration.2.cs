/*
 * Fills the acceleration views of the main form from two shared lists: GnssAccelerationList, the
 * accelerations derived from positions, and gnssVectorDisplayList, a time-aligned copy of it.
 * PlotDSNList draws the sensor vector magnitude next to the satellite vector, and computes either
 * list itself when it is still empty. PlotAccelerationComparisonCharts always recomputes both
 * lists file by file. It then feeds the heatmap, the evaluation table and the longitudinal and
 * lateral charts in that order. The Initialize methods attach the tab pages and controls, and the
 * update methods do nothing while those controls are null.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using GMap.NET.MapProviders;

namespace PelvaNix {
    [DesignerCategory("Form")]
    public partial class Form1 : Form {
        /// <summary>
        /// Multiplies sensor values given in g so they share the m/s² axis with the satellite
        /// values.
        /// </summary>
        private const double StandardGravityMetersPerSecondSquared = 9.80665d;
        /// <summary>
        /// Written through the out argument of each acceleration calculation, then read for the
        /// alignment, the chart titles and the display delays.
        /// </summary>
        private double gnssAccelerationSampleFrequencyHz;
        private TabPage graphTabAccelerationLongitudinal;
        private TabPage graphTabAccelerationLateral;
        private Chart chartAccelerationLongitudinal;
        private Chart chartAccelerationLateral;
        private AccelerationHeatmapControl accelerationHeatmapControl;
        private EvaluationTableControl evaluationTableControl;
        /// <summary>
        /// Limits for the point target of each comparison series, which is twice the chart width in
        /// pixels: 1000 pixels give 2000 points, and 300 pixels are raised to 800.
        /// </summary>
        private const int MinVelocityDisplayPoints = 800;
        private const int MaxVelocityDisplayPoints = 4000;
        public TextBox FileToOpen;
        private Label selectedfile;
        private TabControl GraphTab;
        private Chart ChartDSN;
        private TabPage GraphTabHeatmap;
        private TabPage GraphTabEval;
        /// <summary>
        /// PlotDSNList calls Any on this list without a null check, so it has to be set before that
        /// method runs.
        /// </summary>
        public List<GPSpos> GPSposList;
        /// <summary>
        /// A null or empty list makes PlotDSNList compute the accelerations itself from GPSposList.
        /// </summary>
        public List<GnssAccelerationEntry> GnssAccelerationList;
        /// <summary>
        /// Built only while empty and then reused, so it has to be cleared together with
        /// GnssAccelerationList when new data arrives.
        /// </summary>
        private List<GnssAccelerationEntry> gnssVectorDisplayList;

        private void PlotDSNList() {
            // The return comes before the try, so neither ResumeLayout nor the zoom selector
            // refresh runs for a missing or disposed chart.
            if (ChartDSN == null || ChartDSN.IsDisposed) { return; }
            // The finally block resumes layout and refreshes the date zoom selectors even after
            // the early return below.
            ChartDSN.SuspendLayout();
            try {
            ChartDSN.Titles.Clear();
            ChartDSN.Legends.Clear();

            // Reuses the first chart area so repeated calls do not stack areas. ChartArea1 is
            // created only when the chart has none.
            var chartArea = ChartDSN.ChartAreas.FirstOrDefault();
            if (chartArea == null) {
                chartArea = new ChartArea("ChartArea1");
                ChartDSN.ChartAreas.Add(chartArea);
            }

            ApplyAxisLabelFont(ChartDSN, chartArea);

            chartArea.AxisX.Title = "Time (HH:mm)";
            chartArea.AxisY.Title = "Acceleration vector (m/s²)";
            chartArea.AxisX.LabelStyle.Format = "HH:mm";
            ApplyAxisLineStyles(chartArea);

            var axisColor = Color.FromArgb(191, 191, 191);
            chartArea.AxisX.LineColor = Color.Black;
            chartArea.AxisY.LineColor = Color.Black;
            chartArea.AxisX.MajorGrid.LineColor = axisColor;
            chartArea.AxisY.MajorGrid.LineColor = axisColor;
            chartArea.AxisX.MinorGrid.LineColor = axisColor;
            chartArea.AxisY.MinorGrid.LineColor = axisColor;
            chartArea.AxisX.MajorTickMark.LineColor = axisColor;
            chartArea.AxisY.MajorTickMark.LineColor = axisColor;
            chartArea.AxisX.MinorTickMark.LineColor = axisColor;
            chartArea.AxisY.MinorTickMark.LineColor = axisColor;

            // Only the time axis can be selected and zoomed, so zooming narrows the time span
            // while the value scale stays fixed.
            chartArea.CursorX.IsUserEnabled = true;
            chartArea.CursorX.IsUserSelectionEnabled = true;
            chartArea.CursorX.Interval = 0;
            chartArea.AxisX.ScaleView.Zoomable = true;
            chartArea.AxisX.ScrollBar.Enabled = true;
            chartArea.AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

            chartArea.CursorY.IsUserEnabled = false;
            chartArea.CursorY.IsUserSelectionEnabled = false;
            // Provisional 0 to 10 scale; it remains for the empty case and is replaced once the
            // data maximum is known.
            chartArea.AxisY.Minimum = 0;
            chartArea.AxisY.Maximum = 10;
            chartArea.AxisY.Interval = 1;

            // Series are rebuilt on each call so no old points carry over; the blue sensor series
            // comes first, the orange satellite series second.
            ChartDSN.Series.Clear();
            ChartDSN.Legends.Add(new Legend("VectorLegend"));
            ChartDSN.Series.Add(CreateAccelerationSeries("IMU Vector", Color.RoyalBlue, chartArea.Name));
            ChartDSN.Series.Add(CreateAccelerationSeries("GNSS Vector filtered/smoothed", Color.DarkOrange, chartArea.Name));

            List<DSNEntry> orderedSamples = GetOrderedDsnSamples();
            // The calculation runs on the UI thread, and the sample rate it detects is stored for
            // the alignment step below.
            if (GnssAccelerationList == null || GnssAccelerationList.Count == 0) {
                if (GPSposList.Any()) {
                    GnssAccelerationList = GnssAccelerationCalculator.Calculate(GPSposList, out gnssAccelerationSampleFrequencyHz);
                }
            }
            // Keeps the list non-null even when there were no positions to calculate from.
            GnssAccelerationList = GnssAccelerationList ?? new List<GnssAccelerationEntry>();

            // Aligned from the stored sample rate, so a rate of 0 left by an earlier calculation
            // affects what this list holds.
            if (gnssVectorDisplayList == null || gnssVectorDisplayList.Count == 0) {
                if (GnssAccelerationList.Any()) {
                    gnssVectorDisplayList = BuildTimeAlignedGnssVectorSamples(GnssAccelerationList, gnssAccelerationSampleFrequencyHz);
                }
            }

            // With no samples of either kind, the frame keeps the shared time bounds when
            // ApplySharedChartTimeAxisBounds accepts them, or a placeholder 0 to 10 range
            // otherwise.
            if (!orderedSamples.Any() && !GnssAccelerationList.Any()) {
                if (!ApplySharedChartTimeAxisBounds(chartArea)) {
                    chartArea.AxisX.Minimum = 0;
                    chartArea.AxisX.Maximum = 10;
                    chartArea.AxisX.Interval = 1;
                }

                chartArea.AxisY.Minimum = 0;
                chartArea.AxisY.Maximum = 10;
                ChartDSN.Invalidate();
                return;
            }

            // First and Last serve as the earliest and latest values, which relies on
            // GetOrderedDsnSamples returning sorted samples; satellite timestamps are scanned only
            // when there are no sensor samples.
            ulong firstTimestamp = orderedSamples.Any()
                ? orderedSamples.First().timestamp
                : GnssAccelerationList.Min(sample => sample.Timestamp);
            ulong lastTimestamp = orderedSamples.Any()
                ? orderedSamples.Last().timestamp
                : GnssAccelerationList.Max(sample => sample.Timestamp);
            // Timestamps are Unix milliseconds shown in local time, the clock used by the HH:mm
            // labels.
            var firstSampleStart = DateTimeOffset.FromUnixTimeMilliseconds((long)firstTimestamp).LocalDateTime;
            var timeRangeEnd = DateTimeOffset.FromUnixTimeMilliseconds((long)lastTimestamp).LocalDateTime;
            DateTime sharedViewStart;
            DateTime sharedViewEnd;
            // Shared bounds take priority over this chart's own span; without them the data span
            // is used and may be widened by EnsureNonZeroChartTimeRange.
            if (!TryGetSharedChartTimeBounds(out sharedViewStart, out sharedViewEnd)) {
                sharedViewStart = firstSampleStart;
                sharedViewEnd = timeRangeEnd;
                EnsureNonZeroChartTimeRange(ref sharedViewStart, ref sharedViewEnd);
            }
            ChartDSN.Titles.Add(String.Format("Acceleration vectors over time ({0:dd.MM.yyyy})", firstSampleStart));

            // Axis limits are given in OLE Automation date units, the numeric form the chart uses
            // for DateTime values.
            chartArea.AxisX.Minimum = sharedViewStart.ToOADate();
            chartArea.AxisX.Maximum = sharedViewEnd.ToOADate();
            chartArea.AxisX.IntervalType = DateTimeIntervalType.Auto;
            chartArea.AxisY.Minimum = 0;
            // The upper limit is the larger maximum rounded up, at least 1, and the interval is a
            // tenth of it rounded up: 12.3 gives 0 to 13 in steps of 2, and 0.4 gives 0 to 1 in
            // steps of 1.
            double maxRawAcceleration = orderedSamples.Any()
                ? orderedSamples.Max(sample => sample.DSNvalue * StandardGravityMetersPerSecondSquared)
                : 0.0;
            double maxGnssAcceleration = gnssVectorDisplayList != null && gnssVectorDisplayList.Any()
                ? gnssVectorDisplayList.Max(GetGnssAccelerationVector)
                : 0.0;
            double maxAcceleration = Math.Max(maxRawAcceleration, maxGnssAcceleration);
            chartArea.AxisY.Maximum = Math.Max(1.0, Math.Ceiling(maxAcceleration));
            chartArea.AxisY.Interval = Math.Max(0.5, Math.Ceiling(chartArea.AxisY.Maximum / 10.0));

            // Points are added only after both axes are final, and the two sync calls run last so
            // they see this chart's finished limits.
            UpdateDsnChartSeries(orderedSamples);
            SyncDsnChartToVelocityBounds();
            SyncTemperatureChartToVelocityBounds();
            ChartDSN.Invalidate();
            } finally {
                ChartDSN.ResumeLayout();
                UpdateChartDateZoomSelectors();
            }
        }

        /// <summary>
        /// No guard checks for existing charts, so each call appends another pair of tabs and
        /// repoints the chart fields.
        /// </summary>
        private void InitializeAccelerationComparisonCharts() {
            if (GraphTab == null) { return; }

            graphTabAccelerationLongitudinal = new TabPage("Acceleration Long") {
                Padding = new Padding(3),
                UseVisualStyleBackColor = true
            };
            chartAccelerationLongitudinal = CreateAccelerationComparisonChart();
            graphTabAccelerationLongitudinal.Controls.Add(chartAccelerationLongitudinal);
            GraphTab.TabPages.Add(graphTabAccelerationLongitudinal);

            graphTabAccelerationLateral = new TabPage("Acceleration Lat") {
                Padding = new Padding(3),
                UseVisualStyleBackColor = true
            };
            chartAccelerationLateral = CreateAccelerationComparisonChart();
            graphTabAccelerationLateral.Controls.Add(chartAccelerationLateral);
            GraphTab.TabPages.Add(graphTabAccelerationLateral);
        }

        private void InitializeAccelerationHeatmap() {
            // The control field doubles as the guard, so the control is created and docked only
            // once.
            if (GraphTabHeatmap == null || accelerationHeatmapControl != null) { return; }

            accelerationHeatmapControl = new AccelerationHeatmapControl { Dock = DockStyle.Fill };
            GraphTabHeatmap.Controls.Add(accelerationHeatmapControl);
        }

        private void InitializeEvaluationTable() {
            // UpdateEvaluationTable and UpdateEvaluationSummary do nothing while this control is
            // null.
            if (GraphTabEval == null || evaluationTableControl != null) { return; }

            evaluationTableControl = new EvaluationTableControl { Dock = DockStyle.Fill };
            GraphTabEval.Controls.Add(evaluationTableControl);
        }

        private void UpdateEvaluationTable() {
            if (evaluationTableControl == null) { return; }
            // Without positions the summary and the file rows are reset to placeholders rather
            // than left showing old results.
            if (GPSposList == null || GPSposList.Count == 0) {
                evaluationTableControl.SetSummary("-/-", "-/-", "-/-", null);
                evaluationTableControl.SetFileResults(Array.Empty<EvaluationFileResult>(), null);
                return;
            }

            // Blank text and the -/- placeholder both count as no file, and both fall back to a
            // generic label for the report.
            string fileName = FileToOpen != null
                && !String.IsNullOrWhiteSpace(FileToOpen.Text)
                && !String.Equals(FileToOpen.Text, "-/-", StringComparison.Ordinal)
                ? FileToOpen.Text
                : "Current data set";
            EvaluationReport report = EvaluationCalculator.Calculate(GPSposList, fileName);
            evaluationTableControl.SetFileResults(
                report.Files.Select(EvaluationCalculator.ToTableResult),
                EvaluationCalculator.ToTableResult(report.Total));
            UpdateEvaluationSummary();
        }

        private void UpdateEvaluationSummary() {
            if (evaluationTableControl == null) { return; }

            // Source files are the distinct non-blank position names, compared without case, so
            // a.csv and A.CSV count once.
            List<string> availableFiles = (GPSposList ?? new List<GPSpos>())
                .Select(position => position.name)
                .Where(path => !String.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Falls back to the opened path only when it exists on disk and no position carries a
            // name.
            if (availableFiles.Count == 0 && FileToOpen != null && File.Exists(FileToOpen.Text)) {
                availableFiles.Add(FileToOpen.Text);
            }

            // Paths for which CreateGridEntryFromFilePath returns null are dropped before the
            // totals are summed.
            var entries = availableFiles
                .Select(CreateGridEntryFromFilePath)
                .Where(entry => entry != null)
                .ToList();

            var summaryValues = CalculateDataSetSummary(entries);
            var totalDistanceText = summaryValues.DistanceValueCount > 0
                ? String.Format(CultureInfo.CurrentCulture, "{0:N1} km", summaryValues.TotalDistanceKm)
                : "-/-";
            // Average speed needs both a positive distance and a positive duration; otherwise it
            // shows -/-.
            var averageSpeedText = summaryValues.VMeanDurationHours > 0 && summaryValues.VMeanDistanceKm > 0
                ? String.Format(CultureInfo.CurrentCulture, "{0:N1} km/h", summaryValues.VMeanDistanceKm / summaryValues.VMeanDurationHours)
                : "-/-";
            // The rate is weighted by recording hours. The flag is true above 9.9 Hz and null when
            // no hours were counted, so 10.0 Hz gives true and 9.9 Hz gives false.
            double? gpsAverageHz = summaryValues.GpsWeightHours > 0
                ? summaryValues.GpsWeightedSum / summaryValues.GpsWeightHours
                : (double?)null;
            string gpsHzText = gpsAverageHz.HasValue
                ? String.Format(CultureInfo.CurrentCulture, "{0:N1} Hz", gpsAverageHz.Value)
                : "-/-";

            evaluationTableControl.SetSummary(
                totalDistanceText,
                averageSpeedText,
                gpsHzText,
                gpsAverageHz.HasValue ? (bool?)(gpsAverageHz.Value > 9.9d) : null);
        }

        /// <summary>
        /// Builds a chart with a zoomable, scrollable time axis and a legend but no series; the
        /// plot step adds them.
        /// </summary>
        private Chart CreateAccelerationComparisonChart() {
            var chart = new Chart {
                Dock = DockStyle.Fill,
                BorderlineColor = Color.LightGray
            };

            var chartArea = new ChartArea("AccelerationArea");
            chartArea.AxisX.Title = "Time (HH:mm)";
            chartArea.AxisX.LabelStyle.Format = "HH:mm";
            chartArea.AxisX.ScaleView.Zoomable = true;
            chartArea.AxisX.ScrollBar.Enabled = true;
            chartArea.CursorX.IsUserEnabled = true;
            chartArea.CursorX.IsUserSelectionEnabled = true;
            chartArea.AxisY.Title = "Acceleration (m/s²)";
            chart.ChartAreas.Add(chartArea);
            chart.Legends.Add(new Legend("AccelerationLegend"));
            ApplyAxisLabelFont(chart, chartArea);
            ApplyAxisLineStyles(chartArea);
            return chart;
        }

        private void PlotAccelerationComparisonCharts() {
            // Always recomputes file by file and overwrites both shared lists, so PlotDSNList
            // reuses these results afterwards.
            GnssAccelerationList = CalculateGnssAccelerationsPerSourceFile(GPSposList, out gnssAccelerationSampleFrequencyHz);
            gnssVectorDisplayList = BuildTimeAlignedGnssVectorSamples(GnssAccelerationList, gnssAccelerationSampleFrequencyHz);
            // The heatmap gets the unaligned samples, while only the vector chart uses the aligned
            // copy.
            accelerationHeatmapControl?.SetSamples(GnssAccelerationList, GetAccelerationHeatmapCaption());
            UpdateEvaluationTable();
            PlotAccelerationComparisonChart(
                chartAccelerationLongitudinal,
                "Longitudinal acceleration",
                sample => ConvertImuDigitalToG(sample.ValueX, allowNegativeAccelerationMeasurements: false) * StandardGravityMetersPerSecondSquared,
                sample => sample.LongitudinalMetersPerSecondSquared,
                gnssAccelerationSampleFrequencyHz,
                GnssAccelerationCalculator.GetLongitudinalDisplayDelaySeconds(gnssAccelerationSampleFrequencyHz));
            PlotAccelerationComparisonChart(
                chartAccelerationLateral,
                "Lateral acceleration",
                sample => ConvertImuDigitalToG(sample.ValueY, allowNegativeAccelerationMeasurements: false) * StandardGravityMetersPerSecondSquared,
                sample => sample.LateralMetersPerSecondSquared,
                gnssAccelerationSampleFrequencyHz,
                GnssAccelerationCalculator.GetLateralDisplayDelaySeconds(gnssAccelerationSampleFrequencyHz));
        }

        private static List<GnssAccelerationEntry> CalculateGnssAccelerationsPerSourceFile(
            IEnumerable<GPSpos> positions,
            out double representativeSampleFrequencyHz) {
            var result = new List<GnssAccelerationEntry>();
            double weightedFrequencySum = 0;
            int totalSamples = 0;

            // Groups by exact name with null mapped to an empty string, so unnamed positions form
            // one group; null input gives an empty result and a rate of 0.
            foreach (var sourceFilePositions in (positions ?? Enumerable.Empty<GPSpos>()).GroupBy(position => position.name ?? String.Empty)) {
                double sourceFileFrequencyHz;
                var sourceAccelerations = GnssAccelerationCalculator.Calculate(sourceFilePositions, out sourceFileFrequencyHz);
                result.AddRange(sourceAccelerations);

                // Files without samples or without a positive rate are left out of the weighted
                // mean: 10 Hz over 600 samples and 5 Hz over 200 give 7000 / 800 = 8.75 Hz.
                if (sourceFileFrequencyHz > 0 && sourceAccelerations.Count > 0) {
                    weightedFrequencySum += sourceFileFrequencyHz * sourceAccelerations.Count;
                    totalSamples += sourceAccelerations.Count;
                }
            }

            representativeSampleFrequencyHz = totalSamples > 0
                ? weightedFrequencySum / totalSamples
                : 0;
            return result;
        }

        private string GetAccelerationHeatmapCaption() {
            string selectedFilePath = selectedfile?.Text ?? String.Empty;
            // The prefix is removed without regard to case, and the rest is split at semicolons
            // into trimmed paths.
            if (selectedFilePath.StartsWith("Selected file:", StringComparison.OrdinalIgnoreCase)) {
                selectedFilePath = selectedFilePath.Substring("Selected file:".Length).Trim();
            }

            var filePaths = selectedFilePath
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => path.Trim())
                .Where(path => path.Length > 0)
                .ToList();

            // One path gives its file name and several give a count such as 3 combined files; with
            // none, the FileToOpen name is used unless it is blank or -/-.
            if (filePaths.Count == 1) {
                return Path.GetFileName(filePaths[0]);
            }
            if (filePaths.Count > 1) {
                return String.Format(CultureInfo.CurrentCulture, "{0:N0} combined files", filePaths.Count);
            }

            string currentFile = FileToOpen?.Text;
            if (!String.IsNullOrWhiteSpace(currentFile) && currentFile != "-/-") {
                return Path.GetFileName(currentFile);
            }

            return String.Empty;
        }
    }
}
