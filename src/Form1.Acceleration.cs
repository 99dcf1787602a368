/*
 * Builds and fills the acceleration views of the main form: the vector chart comparing the onboard
 * sensor magnitude with the satellite-derived vector, the longitudinal and lateral comparison
 * tabs, the heatmap, the section plot and the evaluation table. The Initialize methods create the
 * tab pages and controls once and keep them in form fields, which the plot and update methods
 * check for null. PlotAccelerationComparisonChartsAsync snapshots the positions and runs
 * EvaluationCalculator on a worker task with a cancellation token and a progress reporter. It then
 * stores the returned samples in GnssAccelerationList and gnssVectorDisplayList and refreshes the
 * table, heatmap, sections and both charts in that order. PlotDSNList reads the same shared lists
 * and computes them itself when they are still empty. Only the newest evaluation's token source is
 * kept in evaluationCancellationTokenSource, and ReleaseEvaluationCancellation clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        #region Formen
        /// <summary>
        /// Redraws ChartDSN with the sensor vector magnitude and the filtered satellite vector over
        /// local clock time. Axes, grid colors, cursor and zoom settings are reapplied on every
        /// call, so the method can run again after new data is loaded without recreating the chart.
        /// </summary>
        private void PlotDSNList()
        {
            // The return here comes before the try, so neither ResumeLayout nor the zoom selector
            // refresh in the finally block runs for a missing or disposed chart.
            if (ChartDSN == null || ChartDSN.IsDisposed)
            {
                return;
            }

            // Layout is suspended across all changes. The finally block resumes it and refreshes
            // the date zoom selectors even when a later step returns early or throws.
            ChartDSN.SuspendLayout();
            try
            {
                ChartDSN.Titles.Clear();
                ChartDSN.Legends.Clear();
                // Reuses the first existing chart area so repeated calls do not stack areas; an
                // area named ChartArea1 is created only when the chart has none.
                ChartArea chartArea = ChartDSN.ChartAreas.FirstOrDefault();
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    ChartDSN.ChartAreas.Add(chartArea);
                }

                ApplyAxisLabelFont(ChartDSN, chartArea);
                chartArea.AxisX.Title = "Time (HH:mm)";
                chartArea.AxisY.Title = "Acceleration vector (m/s²)";
                chartArea.AxisX.LabelStyle.Format = "HH:mm";
                ApplyAxisLineStyles(chartArea);
                Color gridColor = Color.FromArgb(191, 191, 191);
                chartArea.AxisX.LineColor = Color.Black;
                chartArea.AxisY.LineColor = Color.Black;
                chartArea.AxisX.MajorGrid.LineColor = gridColor;
                chartArea.AxisY.MajorGrid.LineColor = gridColor;
                chartArea.AxisX.MinorGrid.LineColor = gridColor;
                chartArea.AxisY.MinorGrid.LineColor = gridColor;
                chartArea.AxisX.MajorTickMark.LineColor = gridColor;
                chartArea.AxisY.MajorTickMark.LineColor = gridColor;
                chartArea.AxisX.MinorTickMark.LineColor = gridColor;
                chartArea.AxisY.MinorTickMark.LineColor = gridColor;
                // Only the horizontal axis can be selected and zoomed with the mouse. The vertical
                // cursor stays off, so zooming narrows the time range while the value scale stays
                // as set.
                chartArea.CursorX.IsUserEnabled = true;
                chartArea.CursorX.IsUserSelectionEnabled = true;
                chartArea.CursorX.Interval = 0;
                chartArea.AxisX.ScaleView.Zoomable = true;
                chartArea.AxisX.ScrollBar.Enabled = true;
                chartArea.AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;
                chartArea.CursorY.IsUserEnabled = false;
                chartArea.CursorY.IsUserSelectionEnabled = false;

                // Provisional 0 to 10 scale that stays in place for the empty case; it is replaced
                // further down once the data maximum is known.
                chartArea.AxisY.Minimum = 0;
                chartArea.AxisY.Maximum = 10;
                chartArea.AxisY.Interval = 1;

                // Series are removed and re-added on each call, so old points are never carried
                // over. The blue sensor series comes first and the orange satellite series second,
                // and UpdateDsnChartSeries fills them afterwards.
                ChartDSN.Series.Clear();
                ChartDSN.Legends.Add(new Legend("VectorLegend"));
                ChartDSN.Series.Add(CreateAccelerationSeries(
                    "IMU Vector",
                    Color.RoyalBlue,
                    chartArea.Name));
                ChartDSN.Series.Add(CreateAccelerationSeries("GNSS Vector filtered/smoothed",
                    Color.DarkOrange,
                    chartArea.Name));

                List<DSNEntry> dsnSamples = GetOrderedDsnSamples();
                // Acceleration is computed from positions here only when no evaluation has filled
                // GnssAccelerationList yet and positions exist. activeCalculationVersion is set to
                // the same version so the later display alignment matches the samples.
                if (GnssAccelerationList == null || GnssAccelerationList.Count == 0)
                {
                    if (GPSposList.Any())
                    {
                        activeCalculationVersion = SelectedCalculationVersion;
                        // Runs synchronously on the UI thread with CancellationToken.None, so it
                        // cannot be stopped. The sample rate it detects is written into
                        // gnssAccelerationSampleFrequencyHz for the alignment step below.
                        GnssAccelerationList = GnssAccelerationCalculator.Calculate(
                            GPSposList,
                            out gnssAccelerationSampleFrequencyHz,
                            CancellationToken.None,
                            null,
                            SelectedCalculationVersion);
                    }
                }

                // The time-aligned display list is likewise built only once and then reused. It is
                // derived from GnssAccelerationList with the stored sample rate and version, so
                // both lists have to be reset together when new data is loaded.
                if (gnssVectorDisplayList == null || gnssVectorDisplayList.Count == 0)
                {
                    if (GnssAccelerationList.Any())
                    {
                        gnssVectorDisplayList = BuildTimeAlignedGnssVectorSamples(
                            GnssAccelerationList,
                            gnssAccelerationSampleFrequencyHz,
                            activeCalculationVersion);
                    }
                }

                // With neither sensor samples nor satellite samples the chart keeps an empty
                // frame. It uses the shared time bounds when ApplySharedChartTimeAxisBounds
                // returns true, and a placeholder 0 to 10 range otherwise.
                if (!dsnSamples.Any() && !GnssAccelerationList.Any())
                {
                    if (!ApplySharedChartTimeAxisBounds(chartArea))
                    {
                        chartArea.AxisX.Minimum = 0d;
                        chartArea.AxisX.Maximum = 10d;
                        chartArea.AxisX.Interval = 1d;
                    }
                    chartArea.AxisY.Minimum = 0;
                    chartArea.AxisY.Maximum = 10;
                    ChartDSN.Invalidate();
                    return;
                }

                // Sensor timestamps take precedence for the plotted span. First and Last are used
                // as the earliest and latest values, which relies on GetOrderedDsnSamples
                // returning them sorted. Satellite timestamps are scanned with Min and Max only
                // when there are no sensor samples.
                ulong firstTimestamp = dsnSamples.Any()
                    ? dsnSamples.First().timestamp
                    : GnssAccelerationList.Min(sample => sample.Timestamp);
                ulong lastTimestamp = dsnSamples.Any()
                    ? dsnSamples.Last().timestamp
                    : GnssAccelerationList.Max(sample => sample.Timestamp);
                // Timestamps are read as Unix milliseconds and converted to the local time zone,
                // the same clock the HH:mm axis labels show.
                DateTime plotStart = DateTimeOffset.FromUnixTimeMilliseconds((long)firstTimestamp).LocalDateTime;
                DateTime plotEnd = DateTimeOffset.FromUnixTimeMilliseconds((long)lastTimestamp).LocalDateTime;
                DateTime chartStart;
                DateTime chartEnd;
                // Shared bounds from TryGetSharedChartTimeBounds take priority over this chart's
                // own data span. Without them the data span is used and passed by reference
                // through EnsureNonZeroChartTimeRange, which may adjust both ends.
                if (!TryGetSharedChartTimeBounds(out chartStart, out chartEnd))
                {
                    chartStart = plotStart;
                    chartEnd = plotEnd;
                    EnsureNonZeroChartTimeRange(ref chartStart, ref chartEnd);
                }

                // The title joins the first sample's date with the orientation summary.
                // BuildImuOrientationSummary also returns sign descriptions for the sensor and
                // satellite vectors, which StoreDetectedDeviceOrientation keeps right after.
                ChartDSN.Titles.Add(string.Concat(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        "Acceleration vectors over time ({0:dd.MM.yyyy})",
                        plotStart),
                    " | ",
                    BuildImuOrientationSummary(
                        dsnSamples,
                        gnssVectorDisplayList,
                        out string imuOrientationSignDescription,
                        out string gnssOrientationSignDescription)));
                StoreDetectedDeviceOrientation(
                    imuOrientationSignDescription,
                    gnssOrientationSignDescription);

                // Axis limits are given in OLE Automation date units, the numeric form the chart
                // uses for DateTime values.
                chartArea.AxisX.Minimum = chartStart.ToOADate();
                chartArea.AxisX.Maximum = chartEnd.ToOADate();
                chartArea.AxisX.IntervalType = DateTimeIntervalType.Auto;
                chartArea.AxisY.Minimum = 0;
                // Sensor DSNvalue is multiplied by StandardGravityMetersPerSecondSquared so it
                // shares the m/s² axis with the satellite vector. The upper limit is the larger
                // maximum rounded up, with a minimum of 1, and the interval is a tenth of it
                // rounded up. A maximum of 12.3 gives a 0 to 13 axis with steps of 2; a maximum of
                // 0.4 gives 0 to 1 with steps of 1.
                double dsnMaximum = dsnSamples.Any()
                    ? dsnSamples.Max(sample => sample.DSNvalue * StandardGravityMetersPerSecondSquared)
                    : 0d;
                double gnssMaximum = gnssVectorDisplayList.Any()
                    ? gnssVectorDisplayList.Max(GetGnssAccelerationVector)
                    : 0d;
                double dataMaximum = Math.Max(dsnMaximum, gnssMaximum);
                chartArea.AxisY.Maximum = Math.Max(1, Math.Ceiling(dataMaximum));
                chartArea.AxisY.Interval = Math.Max(0.5, Math.Ceiling(chartArea.AxisY.Maximum / 10.0));

                // Points are added only after both axes are final, and the two sync calls run
                // afterwards so they see this chart's finished limits.
                UpdateDsnChartSeries(dsnSamples);
                SyncDsnChartToVelocityBounds();
                SyncTemperatureChartToVelocityBounds();
                ChartDSN.Invalidate();
            }
            finally
            {
                ChartDSN.ResumeLayout();
                UpdateChartDateZoomSelectors();
            }
        }

        /// <summary>
        /// Appends a longitudinal and a lateral tab page to GraphTab, each holding a fresh
        /// comparison chart. No check guards against existing charts, so each call appends another
        /// pair of tabs and repoints the chart fields; it must therefore run only once.
        /// </summary>
        private void InitializeAccelerationComparisonCharts()
        {
            if (GraphTab == null)
            {
                return;
            }

            graphTabAccelerationLongitudinal = new TabPage("Acceleration Long")
            {
                Padding = new Padding(3),
                UseVisualStyleBackColor = true
            };
            chartAccelerationLongitudinal = CreateAccelerationComparisonChart();
            graphTabAccelerationLongitudinal.Controls.Add(chartAccelerationLongitudinal);
            GraphTab.TabPages.Add(graphTabAccelerationLongitudinal);

            graphTabAccelerationLateral = new TabPage("Acceleration Lat")
            {
                Padding = new Padding(3),
                UseVisualStyleBackColor = true
            };
            chartAccelerationLateral = CreateAccelerationComparisonChart();
            graphTabAccelerationLateral.Controls.Add(chartAccelerationLateral);
            GraphTab.TabPages.Add(graphTabAccelerationLateral);
        }

        /// <summary>
        /// Creates the heatmap control once and docks it to fill the heatmap tab. The field doubles
        /// as the guard, so later calls do nothing.
        /// </summary>
        private void InitializeAccelerationHeatmap()
        {
            if (GraphTabHeatmap == null || accelerationHeatmapControl != null)
            {
                return;
            }

            accelerationHeatmapControl = new AccelerationHeatmapControl
            {
                Dock = DockStyle.Fill
            };
            GraphTabHeatmap.Controls.Add(accelerationHeatmapControl);
        }

        /// <summary>
        /// Creates the section tab once and places it right after the heatmap tab: with the heatmap
        /// at index 3, the new tab goes to index 4. When the heatmap tab is null or not in GraphTab
        /// the index is -1, and the tab is appended at the end.
        /// </summary>
        private void InitializeAccelerationSectionPlot()
        {
            if (GraphTab == null || accelerationSectionPlotControl != null)
            {
                return;
            }

            graphTabAccelerationSections = new TabPage("20 km StdDev")
            {
                Padding = new Padding(0),
                UseVisualStyleBackColor = true
            };
            accelerationSectionPlotControl = new AccelerationSectionPlotControl
            {
                Dock = DockStyle.Fill
            };
            graphTabAccelerationSections.Controls.Add(accelerationSectionPlotControl);

            int heatmapIndex = GraphTabHeatmap == null ? -1 : GraphTab.TabPages.IndexOf(GraphTabHeatmap);
            if (heatmapIndex >= 0)
            {
                GraphTab.TabPages.Insert(heatmapIndex + 1, graphTabAccelerationSections);
            }
            else
            {
                GraphTab.TabPages.Add(graphTabAccelerationSections);
            }
        }

        /// <summary>
        /// Creates the evaluation table once inside the evaluation tab. UpdateEvaluationTable and
        /// UpdateEvaluationSummary do nothing while it is null.
        /// </summary>
        private void InitializeEvaluationTable()
        {
            if (GraphTabEval == null || evaluationTableControl != null)
            {
                return;
            }

            evaluationTableControl = new EvaluationTableControl
            {
                Dock = DockStyle.Fill
            };
            GraphTabEval.Controls.Add(evaluationTableControl);
        }

        /// <summary>
        /// Pushes a finished report into the table: one row per file plus a total row, both
        /// converted by EvaluationCalculator.ToTableResult, then the summary from the total
        /// metrics. A null report is shown as a failed calculation.
        /// </summary>
        private void UpdateEvaluationTable(EvaluationReport report)
        {
            if (evaluationTableControl == null)
            {
                return;
            }

            if (report == null)
            {
                evaluationTableControl.ReportCalculationError("Evaluation failed");
                return;
            }

            evaluationTableControl.SetFileResults(
                report.Files.Select(EvaluationCalculator.ToTableResult),
                EvaluationCalculator.ToTableResult(report.Total));
            UpdateEvaluationSummary(report.Total);
            // Only during a single-file analysis are the distance and speed labels filled and the
            // calculation version written to the system log. Missing values appear as -/-, and N1
            // keeps one decimal, so 12.345 km shows as 12.3.
            if (isSingleFileAnalysisRunning)
            {
                GNSSdistance.Text = report.Total.TotalDistanceKilometers?.ToString("N1") ?? "-/-";
                SpeedVMean.Text = report.Total.MeanSpeedKilometersPerHour?.ToString("N1") ?? "-/-";
                SpeedVMax.Text = report.Total.MaximumSpeedKilometersPerHour?.ToString("N1") ?? "-/-";
                SysLog.AppendText(Environment.NewLine + (activeCalculationVersion == CalculationVersion.EceNovember2026
                    ? "Calc Version 11/2026 (UNECE)"
                    : "Calc Version 10/2026 (Garlera)"));
            }
        }

        /// <summary>
        /// Name used for positions that carry no file name. The -/- placeholder in FileToOpen
        /// counts as no file, so both it and empty text fall back to a generic label.
        /// </summary>
        private string GetEvaluationFallbackSourceName()
        {
            if (FileToOpen == null || string.IsNullOrWhiteSpace(FileToOpen.Text) || string.Equals(FileToOpen.Text, "-/-", StringComparison.Ordinal))
            {
                return "Current data set";
            }

            return FileToOpen.Text;
        }

        /// <summary>
        /// Formats the total metrics for the summary row; a null metrics object or a missing value
        /// each give -/-. The frequency flag is true above 9.9 Hz, false at or below it, and null
        /// when the rate is unknown: 10.0 Hz gives true and 9.9 Hz gives false.
        /// </summary>
        private void UpdateEvaluationSummary(EvaluationMetrics evaluationMetrics)
        {
            if (evaluationTableControl == null)
            {
                return;
            }

            string distanceText = evaluationMetrics?.TotalDistanceKilometers == null
                ? "-/-"
                : string.Format(CultureInfo.CurrentCulture, "{0:N1} km", evaluationMetrics.TotalDistanceKilometers.Value);
            string speedText = evaluationMetrics?.MeanSpeedKilometersPerHour == null
                ? "-/-"
                : string.Format(CultureInfo.CurrentCulture, "{0:N1} km/h", evaluationMetrics.MeanSpeedKilometersPerHour.Value);
            double? sampleFrequencyHz = evaluationMetrics?.SampleFrequencyHz;
            string sampleFrequencyText = sampleFrequencyHz.HasValue
                ? string.Format(CultureInfo.CurrentCulture, "{0:N1} Hz", sampleFrequencyHz.Value)
                : "-/-";

            evaluationTableControl.SetSummary(
                distanceText,
                speedText,
                sampleFrequencyText,
                sampleFrequencyHz.HasValue ? sampleFrequencyHz.Value > 9.9 : (bool?)null,
                FormatEvaluationAcceleration(evaluationMetrics?.MaximumLeftAcceleration),
                FormatEvaluationAcceleration(evaluationMetrics?.MaximumRightAcceleration),
                FormatEvaluationAcceleration(evaluationMetrics?.MaximumBrakeAcceleration),
                FormatEvaluationAcceleration(evaluationMetrics?.MaximumForwardAcceleration));
        }

        /// <summary>
        /// Gives two decimals with the unit, or -/- when there is no value. 3.456 becomes 3.46
        /// m/s², with the decimal separator of the current culture.
        /// </summary>
        private static string FormatEvaluationAcceleration(double? value)
        {
            return value.HasValue
                ? string.Format(CultureInfo.CurrentCulture, "{0:F2} m/s²", value.Value)
                : "-/-";
        }

        /// <summary>
        /// Builds one comparison chart with a zoomable, scrollable time axis and a legend. The
        /// chart starts without any series.
        /// </summary>
        private Chart CreateAccelerationComparisonChart()
        {
            Chart chart = new Chart
            {
                Dock = DockStyle.Fill,
                BorderlineColor = Color.LightGray
            };

            ChartArea chartArea = new ChartArea("AccelerationArea");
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

        /// <summary>
        /// Runs a full evaluation of the loaded positions and refreshes every dependent view. It
        /// returns true only when all steps finished, and false on cancellation, on being
        /// superseded by a newer run, or on an error. The percent arguments place this work on a
        /// slice of the shared progress bar, clamped to 0 to 100 with the end never below the
        /// start.
        /// </summary>
        private async Task<bool> PlotAccelerationComparisonChartsAsync(
            double displayStartPercent = 0d,
            double displayEndPercent = 100d)
        {
            // Starting a new run cancels and disposes any previous one and makes the new source
            // current. The earlier run later sees that it was replaced and leaves the UI alone.
            evaluationCancellationTokenSource?.Cancel();
            evaluationCancellationTokenSource?.Dispose();
            CancellationTokenSource currentEvaluation = new CancellationTokenSource();
            evaluationCancellationTokenSource = currentEvaluation;
            CancellationToken cancellationToken = currentEvaluation.Token;
            // The worker gets a copy of the position list, so later changes to GPSposList on the
            // UI thread do not alter the list being evaluated. The version is also captured once
            // for the whole run.
            List<GPSpos> positionsSnapshot = GPSposList.ToList();
            CalculationVersion calculationVersion = SelectedCalculationVersion;
            activeCalculationVersion = calculationVersion;
            string fallbackSourceName = GetEvaluationFallbackSourceName();
            // The file count is the number of distinct source names compared without case, with
            // unnamed positions counted under the fallback name. Names a.csv, A.CSV and one empty
            // name give 2.
            int fileCount = positionsSnapshot
                .Select(position => string.IsNullOrWhiteSpace(position.name) ? fallbackSourceName : position.name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            evaluationTableControl?.BeginCalculation(fileCount);
            double progressStart = Math.Max(0d, Math.Min(100d, displayStartPercent));
            double progressEnd = Math.Max(progressStart, Math.Min(100d, displayEndPercent));
            double progressRange = progressEnd - progressStart;
            SetAnalysisProgress(
                progressStart,
                string.Format(
                    CultureInfo.CurrentCulture,
                    "Evaluation · 0/{0} Dateien · {1:F0}%",
                    fileCount,
                    progressStart));

            StopScanButton.Enabled = true;
            StopScanButton.Visible = true;

            Stopwatch progressStopwatch = Stopwatch.StartNew();
            // Starting at -1000 ms lets the first progress report pass the 100 ms throttle. A
            // negative smoothedRemainingSeconds means no estimate has been made yet.
            long lastProgressUpdateMilliseconds = -1000;
            double smoothedRemainingSeconds = -1d;
            // Progress<T> posts each report to the synchronization context it captures here on the
            // UI thread, so the handler can touch controls directly. Reports from a cancelled run
            // and null reports are ignored.
            IProgress<EvaluationProgress> progress = new Progress<EvaluationProgress>(item =>
            {
                if (cancellationToken.IsCancellationRequested || item == null)
                {
                    return;
                }

                // Per-file results always reach the table, even when the label update below is
                // throttled.
                if (item.FileMetrics != null)
                {
                    evaluationTableControl?.ReportFileResult(
                        EvaluationCalculator.ToTableResult(item.FileMetrics),
                        item.CompletedFiles,
                        item.TotalFiles);
                }

                long elapsedMilliseconds = progressStopwatch.ElapsedMilliseconds;
                // Plain percentage reports are dropped when less than 100 ms have passed since the
                // last one shown. File results and the 100% report always get through.
                if (item.FileMetrics == null && item.OverallPercent < 100d && elapsedMilliseconds - lastProgressUpdateMilliseconds < 100)
                {
                    return;
                }
                lastProgressUpdateMilliseconds = elapsedMilliseconds;

                // The calculation fills 95% of this call's slice; the rest is kept for the table
                // and chart steps that follow. The bar counts in tenths of a percent: with a 0 to
                // 100 slice, 50% gives 47.5 and a bar value of 475, clamped to the bar's own
                // limits.
                double percent = Math.Max(0d, Math.Min(100d, item.OverallPercent));
                double displayPercent = progressStart + progressRange * 0.95 * percent / 100d;
                progressBar1.Value = Math.Max(
                    progressBar1.Minimum,
                    Math.Min(progressBar1.Maximum, (int)Math.Round(displayPercent * 10d)));

                string forecast = string.Empty;
                double completedFraction = percent / 100d;
                // Remaining time is estimated only between 1% and 100% and after the first second.
                // It extrapolates linearly and then smooths with a 0.75/0.25 weighting. For
                // example, 30 s at 25% gives 90 s; a next raw value of 80 s gives 87.5 s, shown as
                // 1:27.
                if (completedFraction >= 0.01d && completedFraction < 1d && elapsedMilliseconds >= 1000)
                {
                    double rawRemainingSeconds = progressStopwatch.Elapsed.TotalSeconds * (1d - completedFraction) / completedFraction;
                    smoothedRemainingSeconds = smoothedRemainingSeconds < 0d
                        ? rawRemainingSeconds
                        : smoothedRemainingSeconds * 0.75 + rawRemainingSeconds * 0.25;
                    TimeSpan remaining = TimeSpan.FromSeconds(Math.Max(0d, smoothedRemainingSeconds));
                    forecast = string.Format(CultureInfo.CurrentCulture, " · Rest ca. {0}:{1:00}", (int)remaining.TotalMinutes, remaining.Seconds);
                }

                // The file index shown is at least 1, so the label never reads file 0 before the
                // first file starts.
                CurrentScanFileLabel.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    "Evaluation · Datei {0}/{1} · {2} · {3:F0}%{4}",
                    Math.Max(1, item.CurrentFile),
                    item.TotalFiles,
                    item.Phase,
                    displayPercent,
                    forecast);
            });

            // Time and managed memory are recorded around the run for the diagnostic entry written
            // on success. The memory figure is the change in GC.GetTotalMemory, taken without
            // forcing a collection.
            Stopwatch evaluationStopwatch = Stopwatch.StartNew();
            long evaluationMemoryBefore = GC.GetTotalMemory(false);
            UseWaitCursor = true;
            EvaluationReport report;
            try
            {
                // The calculation runs on a thread-pool task. Passing the token to Task.Run also
                // cancels the task if cancellation comes before it starts.
                report = await Task.Run(
                    () => EvaluationCalculator.Calculate(
                        positionsSnapshot,
                        fallbackSourceName,
                        cancellationToken,
                        progress,
                        calculationVersion),
                    cancellationToken);
                SetAnalysisProgress(
                    progressStart + progressRange * 0.96,
                    "Evaluation · Tabelle und Diagramme werden aktualisiert");
                // The stop button is disabled once the calculation has returned, since the
                // remaining UI updates do not check the token.
                StopScanButton.Enabled = false;
                // Task.Yield hands control back to the message loop so the new progress text can
                // be handled before the next step continues.
                await Task.Yield();
                evaluationStopwatch.Stop();
                StartupDiagnostics.Write(
                    "Evaluation.Completed",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Files={0}; GPS={1}; acceleration={2}; elapsedMs={3:F0}; retainedBytes={4}",
                        report.Files.Count,
                        positionsSnapshot.Count,
                        report.AccelerationSamples?.Count ?? 0,
                        evaluationStopwatch.Elapsed.TotalMilliseconds,
                        GC.GetTotalMemory(false) - evaluationMemoryBefore));
            }
            catch (OperationCanceledException)
            {
                // Each handler first checks that this run is still current. A run replaced by a
                // newer call returns false without writing to the table or labels, because those
                // now belong to the newer run.
                if (evaluationCancellationTokenSource != currentEvaluation)
                {
                    return false;
                }
                evaluationTableControl?.ReportCalculationError("Evaluation cancelled");
                // The cancelled percentage is read back from the bar, which holds tenths of a
                // percent.
                CurrentScanFileLabel.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    "Evaluation abgebrochen · {0:F0}%",
                    progressBar1.Value / 10d);
                ReleaseEvaluationCancellation(currentEvaluation);
                return false;
            }
            catch (OutOfMemoryException exception)
            {
                // This catch has to stay before the general Exception catch. The failure is logged
                // before the current-run check, so even a superseded run leaves a diagnostic
                // entry.
                StartupDiagnostics.Write("Evaluation.OutOfMemory", exception.ToString());
                if (evaluationCancellationTokenSource != currentEvaluation)
                {
                    return false;
                }
                evaluationTableControl?.ReportCalculationError("Not enough memory");
                CurrentScanFileLabel.Text = "Evaluation fehlgeschlagen: nicht genügend Speicher";
                ReleaseEvaluationCancellation(currentEvaluation);
                MessageBox.Show(
                    "The evaluation could not be completed because there was not enough memory.",
                    "Evaluation",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
            catch (Exception exception)
            {
                StartupDiagnostics.Write("Evaluation.Exception", exception.ToString());
                if (evaluationCancellationTokenSource != currentEvaluation)
                {
                    return false;
                }
                evaluationTableControl?.ReportCalculationError("Evaluation failed");
                CurrentScanFileLabel.Text = "Evaluation fehlgeschlagen";
                ReleaseEvaluationCancellation(currentEvaluation);
                MessageBox.Show(
                    "The evaluation could not be completed:\r\n" + exception.Message,
                    "Evaluation",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                // The wait cursor is cleared on every exit path, including the early returns from
                // the catch blocks.
                UseWaitCursor = false;
            }

            // The returned samples are reused as they are when already a List, copied otherwise,
            // and replaced by an empty list when absent, so GnssAccelerationList is never null
            // after a completed run.
            GnssAccelerationList = report.AccelerationSamples as List<GnssAccelerationEntry>
                ?? report.AccelerationSamples?.ToList()
                ?? new List<GnssAccelerationEntry>();
            gnssAccelerationSampleFrequencyHz = report.RepresentativeSampleFrequencyHz;
            // The display list is rebuilt from the new samples and rate, so PlotDSNList does not
            // keep an earlier alignment.
            gnssVectorDisplayList = BuildTimeAlignedGnssVectorSamples(
                GnssAccelerationList,
                gnssAccelerationSampleFrequencyHz,
                activeCalculationVersion);
            // The heatmap and the section plot get the same caption, taken from the current file
            // selection.
            accelerationHeatmapControl?.SetSamples(
                GnssAccelerationList,
                GetAccelerationHeatmapCaption());
            accelerationSectionPlotControl?.SetSections(
                report.AccelerationSections,
                GetAccelerationHeatmapCaption());
            // The remaining 5% of the slice is split into fixed steps at 96, 97.5, 98.5 and 99.5%.
            // Each step is followed by a yield so the label change can be handled before the next
            // step.
            SetAnalysisProgress(
                progressStart + progressRange * 0.975,
                "Evaluation · Tabelle wird aktualisiert");
            await Task.Yield();
            UpdateEvaluationTable(report);

            SetAnalysisProgress(
                progressStart + progressRange * 0.985,
                "Evaluation · Längsdiagramm wird aktualisiert");
            await Task.Yield();
            // Sensor X values are converted from raw digits to g and then to m/s² to match the
            // satellite longitudinal values. For one calculation version the calculator supplies a
            // display delay based on the sample rate; the other version plots with no delay.
            PlotAccelerationComparisonChart(
                chartAccelerationLongitudinal,
                "Longitudinal acceleration",
                sample => ConvertImuDigitalToG(sample.ValueX) * StandardGravityMetersPerSecondSquared,
                sample => sample.LongitudinalMetersPerSecondSquared,
                gnssAccelerationSampleFrequencyHz,
                activeCalculationVersion == CalculationVersion.EceNovember2026
                    ? 0d
                    : GnssAccelerationCalculator.GetLongitudinalDisplayDelaySeconds(
                        gnssAccelerationSampleFrequencyHz));

            SetAnalysisProgress(
                progressStart + progressRange * 0.995,
                "Evaluation · Querdiagramm wird aktualisiert");
            await Task.Yield();
            // Works like the longitudinal chart, but uses the sensor's Y values, the lateral
            // satellite value and the lateral delay.
            PlotAccelerationComparisonChart(
                chartAccelerationLateral,
                "Lateral acceleration",
                sample => ConvertImuDigitalToG(sample.ValueY) * StandardGravityMetersPerSecondSquared,
                sample => sample.LateralMetersPerSecondSquared,
                gnssAccelerationSampleFrequencyHz,
                activeCalculationVersion == CalculationVersion.EceNovember2026
                    ? 0d
                    : GnssAccelerationCalculator.GetLateralDisplayDelaySeconds(
                        gnssAccelerationSampleFrequencyHz));

            progressStopwatch.Stop();
            SetAnalysisProgress(
                progressEnd,
                string.Format(
                    CultureInfo.CurrentCulture,
                    "Evaluation abgeschlossen · {0}/{0} Dateien · {1:mm\\:ss}",
                    fileCount,
                    progressStopwatch.Elapsed));
            // Runs only after every view has been updated; the final label above already shows the
            // elapsed time as minutes and seconds.
            ReleaseEvaluationCancellation(currentEvaluation);
            return true;
        }

        /// <summary>
        /// Disposes and clears the token source only if it still belongs to the given run, so a
        /// superseded run's call leaves the newer source intact. The stop button stays enabled
        /// while a data scan or map graph generation is still running.
        /// </summary>
        private void ReleaseEvaluationCancellation(CancellationTokenSource evaluation)
        {
            if (evaluationCancellationTokenSource != evaluation)
            {
                return;
            }
            evaluationCancellationTokenSource.Dispose();
            evaluationCancellationTokenSource = null;
            if (!isDataScanRunning && !isMapGraphGenerationRunning)
            {
                StopScanButton.Enabled = false;
            }
        }


        #endregion Formen

        #region Hilfsmethoden

        /// <summary>
        /// Computes satellite accelerations file by file, so each call to
        /// GnssAccelerationCalculator.Calculate sees only one file's positions. The results are
        /// returned concatenated in group order.
        /// </summary>
        private static List<GnssAccelerationEntry> CalculateGnssAccelerationsPerSourceFile(
            IEnumerable<GPSpos> positions,
            out double representativeSampleFrequencyHz)
        {
            // Positions are grouped by exact name with null mapped to an empty string, so all
            // unnamed positions form one group. A null input gives no groups, an empty result and
            // a rate of 0.
            List<IGrouping<string, GPSpos>> fileGroups = (positions ?? Enumerable.Empty<GPSpos>())
                .ToList()
                .GroupBy(position => position.name ?? string.Empty)
                .ToList();
            List<GnssAccelerationEntry> allSamples = new List<GnssAccelerationEntry>();
            double weightedFrequencySum = 0d;
            int frequencySampleCount = 0;

            foreach (IGrouping<string, GPSpos> fileGroup in fileGroups)
            {
                List<GnssAccelerationEntry> fileSamples = GnssAccelerationCalculator.Calculate(
                    fileGroup,
                    out double fileSampleFrequencyHz);
                allSamples.AddRange(fileSamples);

                // The representative rate is a mean of the per-file rates weighted by sample
                // count, leaving out files with no samples or no positive rate. For example, 10 Hz
                // with 600 samples and 5 Hz with 200 give (6000 + 1000) / 800 = 8.75 Hz.
                if (fileSampleFrequencyHz > 0d && fileSamples.Count > 0)
                {
                    weightedFrequencySum += fileSampleFrequencyHz * fileSamples.Count;
                    frequencySampleCount += fileSamples.Count;
                }
            }

            representativeSampleFrequencyHz = frequencySampleCount > 0
                ? weightedFrequencySum / frequencySampleCount
                : 0d;
            return allSamples;
        }

        /// <summary>
        /// Builds the caption for the heatmap and section plot from the selected-file label, with
        /// the prefix stripped and the text split at semicolons.
        /// </summary>
        private string GetAccelerationHeatmapCaption()
        {
            string selectedText = selectedfile?.Text ?? string.Empty;
            if (selectedText.StartsWith("Selected file:", StringComparison.OrdinalIgnoreCase))
            {
                selectedText = selectedText.Substring("Selected file:".Length).Trim();
            }

            List<string> selectedPaths = selectedText
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => path.Trim())
                .Where(path => path.Length > 0)
                .ToList();
            // One path gives its file name, and several give a count such as 3 combined files.
            // With no paths the FileToOpen file name is used, unless it is empty or the -/-
            // placeholder; otherwise the caption is empty.
            if (selectedPaths.Count == 1)
            {
                return Path.GetFileName(selectedPaths[0]);
            }

            if (selectedPaths.Count > 1)
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    "{0:N0} combined files",
                    selectedPaths.Count);
            }

            string pointSource = FileToOpen?.Text;
            if (!string.IsNullOrWhiteSpace(pointSource) && pointSource != "-/-")
            {
                return Path.GetFileName(pointSource);
            }

            return string.Empty;
        }
        #endregion Hilfsmethoden

        private void PlotAccelerationComparisonChart(
            Chart chart,
            string title,
            Func<DSNEntry, double> imuValueSelector,
            Func<GnssAccelerationEntry, double> gnssValueSelector,
            double sampleFrequencyHz,
            double gnssDisplayDelaySeconds) {
            if (chart == null || chart.IsDisposed) { return; }

            chart.SuspendLayout();
            try {
                chart.Series.Clear();
                chart.Titles.Clear();
                chart.Titles.Add(sampleFrequencyHz > 0
                    ? String.Format(CultureInfo.CurrentCulture, "{0} (GNSS: {1:F1} Hz)", title, sampleFrequencyHz)
                    : title);

                var chartArea = chart.ChartAreas.First();
                DateTime sharedViewStart;
                DateTime sharedViewEnd;
                if (TryGetSharedChartTimeBounds(out sharedViewStart, out sharedViewEnd)) {
                    chartArea.AxisX.Minimum = sharedViewStart.ToOADate();
                    chartArea.AxisX.Maximum = sharedViewEnd.ToOADate();
                }

                var gnssSeries = CreateAccelerationSeries("GNSS filtered/smoothed", Color.DarkOrange, chartArea.Name);
                var imuSeries = CreateAccelerationSeries("IMU", Color.RoyalBlue, chartArea.Name);

                chart.Series.Add(gnssSeries);
                chart.Series.Add(imuSeries);

                int displayTargetPointCount = Math.Max(
                    MinVelocityDisplayPoints,
                    Math.Min(MaxVelocityDisplayPoints, Math.Max(1, chart.ClientSize.Width) * 2));
                var displayedSourceSamples = BuildTimeSeriesDisplaySamples(
                    GetOrderedDsnSamples(),
                    imuValueSelector,
                    displayTargetPointCount);
                var displayedGnssSamples = BuildTimeSeriesDisplaySamples(
                    GnssAccelerationList.OrderBy(sample => sample.Timestamp).ToList(),
                    gnssValueSelector,
                    displayTargetPointCount);

                foreach (var sample in displayedSourceSamples) {
                    imuSeries.Points.AddXY(
                        DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime,
                        imuValueSelector(sample));
                }

                foreach (var sample in displayedGnssSamples) {
                    gnssSeries.Points.AddXY(
                        DateTimeOffset.FromUnixTimeMilliseconds((long)GetDisplayTimestamp(sample.Timestamp, gnssDisplayDelaySeconds)).LocalDateTime,
                        gnssValueSelector(sample));
                }

                chartArea.RecalculateAxesScale();
                chart.Invalidate();
            } finally {
                chart.ResumeLayout();
            }
        }

        private static Series CreateAccelerationSeries(string name, Color color, string chartAreaName) {
            return new Series(name) {
                ChartType = SeriesChartType.Line,
                XValueType = ChartValueType.DateTime,
                YValueType = ChartValueType.Double,
                ChartArea = chartAreaName,
                Color = color,
                BorderWidth = 2,
                IsVisibleInLegend = true
            };
        }

        private static double GetGnssAccelerationVector(GnssAccelerationEntry sample) {
            return Math.Sqrt(
                sample.LongitudinalMetersPerSecondSquared * sample.LongitudinalMetersPerSecondSquared
                + sample.LateralMetersPerSecondSquared * sample.LateralMetersPerSecondSquared);
        }

        private static ulong GetDisplayTimestamp(ulong timestamp, double delaySeconds) {
            ulong delayMilliseconds = delaySeconds > 0
                ? (ulong)Math.Round(delaySeconds * 1000.0)
                : 0;
            if (timestamp <= delayMilliseconds) {
                return 0;
            }
            return timestamp - delayMilliseconds;
        }

        /// <summary>
        /// Finds the sensor axes that follow the satellite accelerations. Each satellite sample is
        /// paired with the mean of the sensor samples within half a sample period of it; the axis
        /// whose values correlate most strongly with the longitudinal acceleration becomes the
        /// longitudinal axis, and the strongest of the others the lateral one. The signs follow
        /// the correlations, in the "-X" form that DeviceOrientationAxisTransform reads. With too
        /// few pairs both axes stay null and the summary says so.
        /// </summary>
        private static string BuildImuOrientationSummary(
            IReadOnlyList<DSNEntry> sensorSamples,
            IReadOnlyList<GnssAccelerationEntry> satelliteSamples,
            out string longitudinalAxis,
            out string lateralAxis)
        {
            longitudinalAxis = null;
            lateralAxis = null;
            var sensor = (sensorSamples ?? new List<DSNEntry>()).OrderBy(sample => sample.timestamp).ToList();
            var satellite = (satelliteSamples ?? new List<GnssAccelerationEntry>()).OrderBy(sample => sample.Timestamp).ToList();
            var pairs = new List<(double x, double y, double z, double longitudinal, double lateral)>();
            int first = 0;
            for (int index = 1; index < satellite.Count; index++)
            {
                ulong halfPeriod = Math.Max(1UL, (satellite[index].Timestamp - satellite[index - 1].Timestamp) / 2);
                ulong from = satellite[index].Timestamp - Math.Min(halfPeriod, satellite[index].Timestamp);
                while (first < sensor.Count && sensor[first].timestamp < from)
                {
                    first++;
                }
                double sumX = 0, sumY = 0, sumZ = 0;
                int count = 0;
                for (int next = first; next < sensor.Count && sensor[next].timestamp <= satellite[index].Timestamp + halfPeriod; next++)
                {
                    sumX += sensor[next].ValueX;
                    sumY += sensor[next].ValueY;
                    sumZ += sensor[next].ValueZ;
                    count++;
                }
                if (count > 0)
                {
                    pairs.Add((sumX / count, sumY / count, sumZ / count,
                        satellite[index].LongitudinalMetersPerSecondSquared, satellite[index].LateralMetersPerSecondSquared));
                }
            }
            if (pairs.Count < 10)
            {
                return "orientation: too few samples";
            }

            double Correlation(Func<(double x, double y, double z, double longitudinal, double lateral), double> a,
                Func<(double x, double y, double z, double longitudinal, double lateral), double> b)
            {
                double meanA = pairs.Average(a), meanB = pairs.Average(b);
                double covariance = pairs.Sum(pair => (a(pair) - meanA) * (b(pair) - meanB));
                double spread = Math.Sqrt(pairs.Sum(pair => Math.Pow(a(pair) - meanA, 2)) * pairs.Sum(pair => Math.Pow(b(pair) - meanB, 2)));
                return spread > 0 ? covariance / spread : 0;
            }
            var axes = new[] { ('X', (Func<(double x, double y, double z, double longitudinal, double lateral), double>)(pair => pair.x)),
                ('Y', pair => pair.y), ('Z', pair => pair.z) };
            var longitudinal = axes.Select(axis => (axis.Item1, r: Correlation(axis.Item2, pair => pair.longitudinal)))
                .OrderByDescending(axis => Math.Abs(axis.r)).First();
            var lateral = axes.Where(axis => axis.Item1 != longitudinal.Item1)
                .Select(axis => (axis.Item1, r: Correlation(axis.Item2, pair => pair.lateral)))
                .OrderByDescending(axis => Math.Abs(axis.r)).First();
            longitudinalAxis = (longitudinal.r < 0 ? "-" : string.Empty) + longitudinal.Item1;
            // The satellite lateral value follows the course, which turns clockwise, so it is
            // positive to the right, while the mapped lateral axis counts left as positive.
            lateralAxis = (lateral.r > 0 ? "-" : string.Empty) + lateral.Item1;
            return string.Format(CultureInfo.InvariantCulture, "orientation: longitudinal {0} (r={1:F2}), lateral {2} (r={3:F2})",
                longitudinalAxis, longitudinal.r, lateralAxis, lateral.r);
        }

        private static List<GnssAccelerationEntry> BuildTimeAlignedGnssVectorSamples(
            IReadOnlyList<GnssAccelerationEntry> samples,
            double sampleFrequencyHz,
            CalculationVersion calculationVersion) {
            var orderedSamples = (samples ?? new List<GnssAccelerationEntry>())
                .OrderBy(sample => sample.Timestamp)
                .ToList();
            var aligned = new List<GnssAccelerationEntry>(orderedSamples.Count);
            if (orderedSamples.Count < 2 || sampleFrequencyHz <= 0) {
                return aligned;
            }

            // The ECE variant filters with zero phase, so its samples carry no display delay.
            bool zeroPhase = calculationVersion == CalculationVersion.EceNovember2026;
            double longitudinalDelaySeconds = zeroPhase ? 0 : GnssAccelerationCalculator.GetLongitudinalDisplayDelaySeconds(sampleFrequencyHz);
            double lateralDelaySeconds = zeroPhase ? 0 : GnssAccelerationCalculator.GetLateralDisplayDelaySeconds(sampleFrequencyHz);
            long longitudinalDelayMilliseconds = (long)Math.Round(longitudinalDelaySeconds * 1000.0);
            long lateralDelayMilliseconds = (long)Math.Round(lateralDelaySeconds * 1000.0);
            double maximumGapMilliseconds = 2500.0 / sampleFrequencyHz;
            int lowerIndex = 0;

            foreach (var displaySample in orderedSamples) {
                long sourceTimestamp = (long)displaySample.Timestamp - lateralDelayMilliseconds;
                long longitudinalDisplayTimestamp = sourceTimestamp + longitudinalDelayMilliseconds;
                if (sourceTimestamp < 0) {
                    continue;
                }

                if (longitudinalDisplayTimestamp < 0) {
                    continue;
                }

                while (lowerIndex + 1 < orderedSamples.Count
                    && orderedSamples[lowerIndex + 1].Timestamp < (ulong)longitudinalDisplayTimestamp) {
                    lowerIndex++;
                }

                if (lowerIndex + 1 >= orderedSamples.Count) { break; }

                var lower = orderedSamples[lowerIndex];
                var upper = orderedSamples[lowerIndex + 1];
                long timestampSpan = (long)(upper.Timestamp - lower.Timestamp);
                if (timestampSpan <= 0
                    || timestampSpan > maximumGapMilliseconds
                    || longitudinalDisplayTimestamp < (long)lower.Timestamp
                    || longitudinalDisplayTimestamp > (long)upper.Timestamp) {
                    continue;
                }

                double ratio = (longitudinalDisplayTimestamp - (long)lower.Timestamp) / (double)timestampSpan;
                double interpolatedLongitudinal = lower.LongitudinalMetersPerSecondSquared
                    + (ratio * (upper.LongitudinalMetersPerSecondSquared - lower.LongitudinalMetersPerSecondSquared));

                aligned.Add(new GnssAccelerationEntry {
                    Timestamp = (ulong)sourceTimestamp,
                    SpeedMetersPerSecond = displaySample.SpeedMetersPerSecond,
                    CourseRadians = displaySample.CourseRadians,
                    LongitudinalMetersPerSecondSquared = interpolatedLongitudinal,
                    LateralMetersPerSecondSquared = displaySample.LateralMetersPerSecondSquared
                });
            }

            return aligned;
        }

        private static List<TSample> BuildTimeSeriesDisplaySamples<TSample>(
            IReadOnlyList<TSample> orderedSamples,
            Func<TSample, double> valueSelector,
            int targetPointCount) {
            if (orderedSamples == null || orderedSamples.Count == 0) {
                return new List<TSample>();
            }
            if (orderedSamples.Count <= targetPointCount) {
                return orderedSamples.ToList();
            }

            int bucketCount = Math.Max(1, targetPointCount / 4);
            int bucketSize = Math.Max(1, (int)Math.Ceiling(orderedSamples.Count / (double)bucketCount));
            var result = new List<TSample>(targetPointCount + 2);

            for (int bucketStart = 0; bucketStart < orderedSamples.Count; bucketStart += bucketSize) {
                int bucketEnd = Math.Min(orderedSamples.Count - 1, bucketStart + bucketSize - 1);
                int minimumIndex = bucketStart;
                int maximumIndex = bucketStart;
                double minimumValue = valueSelector(orderedSamples[bucketStart]);
                double maximumValue = minimumValue;

                for (int index = bucketStart + 1; index <= bucketEnd; index++) {
                    double value = valueSelector(orderedSamples[index]);
                    if (value < minimumValue) {
                        minimumValue = value;
                        minimumIndex = index;
                    }
                    if (value > maximumValue) {
                        maximumValue = value;
                        maximumIndex = index;
                    }
                }

                foreach (int index in new[] { bucketStart, minimumIndex, maximumIndex, bucketEnd }.Distinct().OrderBy(index => index)) {
                    result.Add(orderedSamples[index]);
                }
            }

            return result;
        }
    }
}
