/*
 * Rebuilds the map, chart and GPS-calibration views after log files are imported, on the UI
 * thread. GenerateMapsAndGraphsForFilePathsAsync drives the whole run: it locks the action buttons
 * and clears old output. It then calls AnalyzeDataForFilePaths to reset the shared sample lists
 * and import the files, and draws the map and each chart in stages with progress updates and
 * cancellation checkpoints. The GPS helpers derive metre offsets from a fixed reference point.
 * UpdateGpsCalibrationChart writes those offsets back into GPSposList before the time-based charts
 * read them. BuildDsnDisplaySamples thins long DSN series so they can be drawn quickly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Thins a timestamp-ordered DSN series by min/max decimation: the time span is cut into
        /// targetPointCount/2 equal windows, and each window contributes its first, minimum,
        /// maximum and last sample in index order, so peaks survive. For example, 10,000 samples
        /// over 0..9999 ms with a target of 1000 give 500 windows of 20 ms, and up to 2000 output
        /// points. The input must be sorted ascending by timestamp, because both inner loops only
        /// walk forward.
        /// </summary>
        private List<DSNEntry> BuildDsnDisplaySamples(IReadOnlyList<DSNEntry> orderedSamples, int targetPointCount)
        {
            // Null and empty input both produce a new empty list rather than null.
            if (orderedSamples == null || orderedSamples.Count == 0)
            {
                return new List<DSNEntry>();
            }

            // Short series are copied unchanged, so callers always receive a list they own.
            if (orderedSamples.Count <= targetPointCount)
            {
                return orderedSamples.ToList();
            }

            ulong firstTimestamp = orderedSamples[0].timestamp;
            ulong lastTimestamp = orderedSamples[orderedSamples.Count - 1].timestamp;
            // When all timestamps are equal, or the last one is smaller than the first, time
            // windows cannot be built. The method falls back to keeping every n-th sample, with n
            // = Count / target and at least 1; for example 10,000 samples with a target of 1000
            // keep every 10th.
            if (lastTimestamp <= firstTimestamp)
            {
                return orderedSamples
                    .Where((sample, sampleIndex) => sampleIndex % Math.Max(1, orderedSamples.Count / targetPointCount) == 0)
                    .ToList();
            }

            int windowCount = Math.Max(1, targetPointCount / 2);
            // The +1 makes the span inclusive of the last timestamp. The 1 ms floor stops windows
            // from collapsing to zero width when there are more windows than milliseconds.
            double windowDurationMilliseconds = Math.Max(1d, (double)(lastTimestamp - firstTimestamp + 1UL) / windowCount);
            List<DSNEntry> displaySamples = new List<DSNEntry>(targetPointCount + 2);
            int sourceIndex = 0;

            for (int windowIndex = 0; windowIndex < windowCount && sourceIndex < orderedSamples.Count; windowIndex++)
            {
                // Window bounds are truncated to whole milliseconds, so one window's end equals
                // the next window's start and together the windows tile the span without gaps.
                ulong windowStart = firstTimestamp + (ulong)(windowIndex * windowDurationMilliseconds);
                // The final window ends one past lastTimestamp, so the last sample is always
                // inside it despite rounding in windowDurationMilliseconds.
                ulong windowEnd = windowIndex == windowCount - 1
                    ? lastTimestamp + 1UL
                    : firstTimestamp + (ulong)((windowIndex + 1) * windowDurationMilliseconds);

                // Moves past samples that lie before this window; sourceIndex carries over between
                // windows, so the whole pass is linear.
                while (sourceIndex < orderedSamples.Count && orderedSamples[sourceIndex].timestamp < windowStart)
                {
                    sourceIndex++;
                }

                if (sourceIndex >= orderedSamples.Count)
                {
                    break;
                }

                if (orderedSamples[sourceIndex].timestamp >= windowEnd)
                {
                    continue;
                }

                // Minimum and maximum start at the window's first sample, so a window holding a
                // single sample emits just that one point.
                int firstIndex = sourceIndex;
                double minimum = orderedSamples[sourceIndex].DSNvalue;
                double maximum = orderedSamples[sourceIndex].DSNvalue;
                int minimumIndex = sourceIndex;
                int maximumIndex = sourceIndex;

                // The end bound is exclusive, so a sample sitting exactly on a boundary belongs to
                // the later window.
                while (sourceIndex < orderedSamples.Count && orderedSamples[sourceIndex].timestamp < windowEnd)
                {
                    double value = orderedSamples[sourceIndex].DSNvalue;
                    if (value < minimum)
                    {
                        minimum = value;
                        minimumIndex = sourceIndex;
                    }

                    if (value > maximum)
                    {
                        maximum = value;
                        maximumIndex = sourceIndex;
                    }

                    sourceIndex++;
                }

                // sourceIndex now points one past the window, so sourceIndex - 1 is its last
                // sample. Distinct removes repeats when first, min, max and last coincide, and
                // OrderBy keeps the output in time order.
                int lastIndex = Math.Max(firstIndex, sourceIndex - 1);
                foreach (int sampleIndex in new[] { firstIndex, minimumIndex, maximumIndex, lastIndex }
                    .Distinct()
                    .OrderBy(value => value))
                {
                    displaySamples.Add(orderedSamples[sampleIndex]);
                }
            }

            // If no window produced a point, the full series is returned instead of an empty
            // chart.
            return displaySamples.Count == 0 ? orderedSamples.ToList() : displaySamples;
        }

        /// <summary>
        /// Resets every per-analysis collection and histogram, then hands the files to
        /// ImportHelper, which refills them. Pass manageFastImportState as false when the caller
        /// has already called BeginFastGraphImport and will end it itself.
        /// </summary>
        private void AnalyzeDataForFilePaths(List<string> filePaths, bool manageFastImportState = true, bool includeSmallFiles = false)
        {
            if (manageFastImportState)
            {
                BeginFastGraphImport();
            }

            try
            {
                SetReportDataSetFilePaths(filePaths);

                // Checked before anything is reset, so a stop request leaves the previous analysis
                // data untouched.
                if (ShouldStopDataScan())
                {
                    throw new OperationCanceledException("Export cancelled.");
                }

                ResetExportProgressBar();
                // New list instances are created instead of clearing the old ones, so any earlier
                // references still see the previous data.
                GPSposList = new List<GPSpos>();
                PowerOnMarkers = new List<PowerOnMarkerEntry>();
                SetMarkers = new List<SetMarkerEntry>();
                PT1xposList = new List<PT1xpos>();
                AnalogSamples = new List<AnalogSample>();
                VxPosList = new List<VxPos>();
                DSNlist = new List<DSNEntry>();
                GnssAccelerationList = new List<GnssAccelerationEntry>();
                gnssVectorDisplayList = new List<GnssAccelerationEntry>();
                gnssAccelerationSampleFrequencyHz = 0d;
                currentAnalysisVehicleIds.Clear();

                // Histogram arrays are zeroed in place, keeping their lengths, because the import
                // only increments their buckets.
                if (IMUlatHisto != null)
                {
                    Array.Clear(IMUlatHisto, 0, IMUlatHisto.Length);
                }

                if (IMUlongHisto != null)
                {
                    Array.Clear(IMUlongHisto, 0, IMUlongHisto.Length);
                }

                if (SpeedHistogram != null)
                {
                    Array.Clear(SpeedHistogram, 0, SpeedHistogram.Length);
                }

                if (NumOfSat != null)
                {
                    Array.Clear(NumOfSat, 0, NumOfSat.Length);
                }

                ImportHelper.HandleCreateMapForFilePaths(this, filePaths, includeSmallFiles);
            }
            finally
            {
                // The finally block ends fast import even when the import throws or is cancelled.
                if (manageFastImportState)
                {
                    EndFastGraphImport();
                }
            }
        }

        /// <summary>
        /// Runs the full import-and-draw pipeline for the given files. The awaits between stages
        /// return to the UI message loop, so the progress label repaints and a Stop click can set
        /// stopDataScanRequested. That flag is only acted on at the
        /// ThrowIfMapGraphGenerationCancelled checkpoints. Every exit path goes through the finally
        /// block, which restores the button state.
        /// </summary>
        private async System.Threading.Tasks.Task GenerateMapsAndGraphsForFilePathsAsync(List<string> filePaths)
        {
            // Re-entry guard: a second click while a run is active, or an empty file list, returns
            // at once without touching any state.
            if (isMapGraphGenerationRunning || filePaths == null || filePaths.Count == 0)
            {
                return;
            }

            isMapGraphGenerationRunning = true;
            stopDataScanRequested = false;
            // Remembers the Create Map button state so the finally block can restore it exactly.
            bool createMapWasEnabled = createMap?.Enabled ?? false;
            BeginFastGraphImport();

            if (createMap != null)
            {
                createMap.Enabled = false;
            }

            if (createDataSetMapButton != null)
            {
                createDataSetMapButton.Enabled = false;
            }

            if (exportDataSetButton != null)
            {
                exportDataSetButton.Enabled = false;
            }

            StopScanButton.Enabled = true;
            StopScanButton.Visible = true;
            BeginAnalysisImport(filePaths);

            // Old overlays and chart points are cleared before the import starts, so a failed or
            // cancelled run does not leave stale graphics next to new data.
            ClearPreviousMapGraphPresentation();

            try
            {
                // manageFastImportState is false because this method already called
                // BeginFastGraphImport and ends it in its own finally block.
                AnalyzeDataForFilePaths(filePaths, manageFastImportState: false, includeSmallFiles: false);
                ThrowIfMapGraphGenerationCancelled();

                SetAnalysisProgress(40d, "Import abgeschlossen · Karte wird aufgebaut · 40%");
                // Task.Yield posts the rest of the method back to the UI message loop, letting the
                // new progress text paint before the next blocking draw step.
                await System.Threading.Tasks.Task.Yield();
                InitializeMap();
                AddRoute();
                ThrowIfMapGraphGenerationCancelled();

                SetAnalysisProgress(46d, "Karte abgeschlossen · Basisdiagramme werden erstellt · 46%");
                await System.Threading.Tasks.Task.Yield();
                PlotPT1xposList();
                PlotAnalogSamples();
                SetAnalysisProgress(49d, "Temperaturdiagramm abgeschlossen · 49%");
                await System.Threading.Tasks.Task.Yield();
                PlotVxPosList();
                SetAnalysisProgress(52d, "Geschwindigkeitsdiagramm abgeschlossen · 52%");
                await System.Threading.Tasks.Task.Yield();
                PlotSpeedHistogram();
                SetAnalysisProgress(55d, "Evaluation wird gestartet · 55%");
                await System.Threading.Tasks.Task.Yield();

                // A false result ends the run early, without the DSN, IMU or GPS steps; the
                // finally block still resets the flags and buttons.
                if (!await PlotAccelerationComparisonChartsAsync(displayStartPercent: 55d, displayEndPercent: 95d))
                {
                    return;
                }

                ThrowIfMapGraphGenerationCancelled();

                PlotDSNList();
                SetAnalysisProgress(97d, "IMU-Diagramme werden abgeschlossen · 97%");
                await System.Threading.Tasks.Task.Yield();

                // Both IMU histograms share one Y scale, taken from the second-largest bin across
                // both, so the single largest bin does not set the scale.
                double highestHistogramValue = 0d;
                int[] allHistogramValues = (IMUlatHisto ?? Array.Empty<int>())
                    .Concat(IMUlongHisto ?? Array.Empty<int>())
                    .ToArray();
                if (allHistogramValues.Length > 0)
                {
                    int[] descendingValues = allHistogramValues.OrderByDescending(x => x).ToArray();
                    highestHistogramValue = descendingValues.Length > 1
                        ? descendingValues[1]
                        : descendingValues[0];
                }

                // The scale is that bin plus 10 %, rounded up, with a floor of 100. For example, a
                // second-largest bin of 120 gives ceil(132.0) = 132; a value of 50 gives 100.
                double imuHistogramYMax = Math.Max(100d, Math.Ceiling(highestHistogramValue * 1.10d));
                PlotIMUlatHistogram(imuHistogramYMax);
                PlotIMUlongHistogram(imuHistogramYMax);

                SetAnalysisProgress(99d, "Qualitätsprüfung wird abgeschlossen · 99%");
                await System.Threading.Tasks.Task.Yield();

                // Runs after all charts are drawn, as the last step before the route map tab is
                // brought to the front.
                CompareGPSPositions(GPSposList, ref gpsCoordinates, 500d);

                // The tab is found by its caption text, so renaming the tab stops it from being
                // selected automatically.
                foreach (TabPage tabPage in MainTabs.TabPages)
                {
                    if (tabPage.Text == "Route map")
                    {
                        MainTabs.SelectedTab = tabPage;
                        tabPage.Show();
                        break;
                    }
                }

                SetAnalysisProgress(100d, string.Format(CultureInfo.CurrentCulture,
                    "Analyse abgeschlossen · {0}/{0} Dateien · 100%",
                    filePaths.Count));
            }
            catch (OperationCanceledException)
            {
                // The progress bar value is divided by 10 for display, so a value of 523 reads as
                // 52 %.
                CurrentScanFileLabel.Text = string.Format(CultureInfo.CurrentCulture,
                    "Analyse abgebrochen · {0:F0}%",
                    progressBar1.Value / 10d);
            }
            catch (Exception exception)
            {
                StartupDiagnostics.Write("MapGraphGeneration.Exception", exception.ToString());
                CurrentScanFileLabel.Text = "Analyse fehlgeschlagen";
                MessageBox.Show(
                    "The map and graphs could not be completed:\r\n" + exception.Message,
                    "Create Map & Graphs",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // The field is copied into a local before cancelling, so the same instance is
                // cancelled and then released even if the field changes during the call.
                if (evaluationCancellationTokenSource != null)
                {
                    CancellationTokenSource evaluationCancellation = evaluationCancellationTokenSource;
                    evaluationCancellation.Cancel();
                    ReleaseEvaluationCancellation(evaluationCancellation);
                }

                // Pairs with the BeginFastGraphImport at the top of the method and runs on
                // success, cancellation and error alike.
                EndFastGraphImport();
                isMapGraphGenerationRunning = false;
                stopDataScanRequested = false;
                StopScanButton.Enabled = false;
                if (createMap != null)
                {
                    createMap.Enabled = createMapWasEnabled;
                }

                // The data-set create and export buttons, which are disabled above, are not
                // restored here; their state is left to UpdateDataSetActionButtonState.
                UpdateDataSetActionButtonState();
            }
        }

        /// <summary>
        /// Cancellation check used between pipeline stages; a stop request raised during a stage
        /// takes effect only at the next call.
        /// </summary>
        private void ThrowIfMapGraphGenerationCancelled()
        {
            if (stopDataScanRequested)
            {
                throw new OperationCanceledException("Map and graph generation cancelled.");
            }
        }

        /// <summary>
        /// Empties the tooltip lookup lists, map overlays and chart points. Series, axes and
        /// styling are left in place, so the plot methods only have to add new points.
        /// </summary>
        private void ClearPreviousMapGraphPresentation()
        {
            mapTooltipPositions = new List<GPSpos>();
            mapTooltipVelocitySamples = new List<VxPos>();
            mapTooltipDsnSamples = new List<DSNEntry>();
            mapTooltipTemperatureSamples = new List<PT1xpos>();
            PreviousroutesOverlay = null;

            if (gmap != null)
            {
                gmap.Overlays.Clear();
            }

            // Only these charts are cleared; the GPS calibration charts rebuild their series
            // themselves when they are redrawn.
            ClearChartPoints(ChartPT1list);
            ClearChartPoints(ChartAnalog);
            ClearChartPoints(ChartVlist);
            ClearChartPoints(ChartDSN);
            ClearChartPoints(ChartVhisto);
            ClearChartPoints(ChartIMUlat);
            ClearChartPoints(ChartIMUlong);
            ClearChartPoints(chartAccelerationLongitudinal);
            ClearChartPoints(chartAccelerationLateral);
        }

        /// <summary>
        /// Null or disposed charts are skipped, so this can run during form teardown.
        /// </summary>
        private static void ClearChartPoints(Chart chart)
        {
            if (chart == null || chart.IsDisposed)
            {
                return;
            }

            foreach (Series series in chart.Series)
            {
                series.Points.Clear();
            }
        }

        /// <summary>
        /// Plots every GPS fix as an east/north offset in metres from a fixed reference coordinate.
        /// It draws two reference circles, fills the 0.5 m distance histogram and the summary
        /// labels, then refreshes the dependent GPS charts. The devX/devY values it stores in
        /// GPSposList are read by UpdateGpsCalibrationOverTimeChart, which is called at the end.
        /// </summary>
        private void UpdateGpsCalibrationChart()
        {
            void AddCirclePoints(Series targetSeries, double radiusMeters, double centerX, double centerY)
            {
                // Steps from 0 to 360 degrees inclusive in 5-degree steps, giving 73 points; the
                // last point repeats the first, so the line closes the circle.
                for (int angle = 0; angle <= 360; angle += 5)
                {
                    double radians = angle * Math.PI / 180.0;
                    double y = centerY + radiusMeters * Math.Sin(radians);
                    double x = centerX + radiusMeters * Math.Cos(radians);
                    targetSeries.Points.AddXY(x, y);
                }
            }

            if (ChartGPSCal.ChartAreas.Count == 0)
            {
                return;
            }

            ChartArea chartArea = ChartGPSCal.ChartAreas[0];
            ApplyAxisLabelFont(ChartGPSCal, chartArea);
            chartArea.AxisX.Title = "Deviation Longitude (m)";
            chartArea.AxisY.Title = "Deviation Latitude (m)";
            chartArea.AxisX.LabelStyle.Format = "F1";
            chartArea.AxisY.LabelStyle.Format = "F1";
            ApplyAxisLineStyles(chartArea);

            ChartGPSCal.Series.Clear();
            ChartGPSCal.Legends.Clear();

            double centerLatitude = 52.40506;   // Reference point
            double centerLongitude = 9.73835;

            // Longitude metres shrink with the cosine of the reference latitude, about 0.61 here,
            // so one value serves every point in this small area.
            double latitudeDiffRad = centerLatitude * Math.PI / 180.0;  // Reference latitude
            double referenceCenterX = 0.0;
            double referenceCenterY = 0.0;

            int withinCount = 0;
            int outsideCount = 0;

            // When both text boxes parse in the current culture, the inner circle moves to that
            // user-entered centre. If either fails, it stays at the origin.
            if (double.TryParse(centerLAT.Text, System.Globalization.NumberStyles.Float,
                    CultureInfo.CurrentCulture, out double centerLat) &&
                double.TryParse(centerLON.Text, System.Globalization.NumberStyles.Float,
                    CultureInfo.CurrentCulture, out double centerLon))
            {
                // Degrees are turned into metres on a sphere of radius 6378137 m. An offset of
                // 0.0001° gives about 11.13 m north, or about 6.79 m east after the 0.61 cosine
                // factor.
                double centerDevY = (centerLat - centerLatitude) * (Math.PI / 180.0) * 6378137.0;
                double centerDevX = (centerLon - centerLongitude) * (Math.PI / 180.0) * 6378137.0 * Math.Cos(latitudeDiffRad);
                referenceCenterX = centerDevX;
                referenceCenterY = centerDevY;
            }

            Series positionSeries = new Series("GPS Positionen")
            {
                ChartType = SeriesChartType.Point,
                ChartArea = chartArea.Name,
                MarkerStyle = MarkerStyle.Circle,
                MarkerSize = 6,
                IsVisibleInLegend = false
            };

            Series referenceCircle3mSeries = new Series("Referenzkreis 3 m")
            {
                ChartType = SeriesChartType.Line,
                ChartArea = chartArea.Name,
                BorderDashStyle = ChartDashStyle.Solid,
                BorderWidth = 4,
                Color = System.Drawing.Color.Green,
                IsVisibleInLegend = false
            };

            Series referenceCircle05mSeries = new Series("Referenzkreis 1 m")
            {
                ChartType = SeriesChartType.Line,
                ChartArea = chartArea.Name,
                BorderDashStyle = ChartDashStyle.Dash,
                BorderWidth = 4,
                Color = System.Drawing.Color.Red,
                IsVisibleInLegend = false
            };

            // The outer circle is always centred on the fixed reference point; only the inner one
            // follows the entered centre.
            AddCirclePoints(referenceCircle3mSeries, 5.0, 0.0, 0.0);
            AddCirclePoints(referenceCircle05mSeries, 0.5, referenceCenterX, referenceCenterY);

            double maxDeviationMeters = 0;
            double sumDeviationMeters = 0;

            // The histogram is cleared even when there are no positions, so an empty dataset shows
            // no old counts.
            bool hasGpsPositions = GPSposList.Any();

            // Clear histogram array before filling
            Array.Clear(HistoDist, 0, HistoDist.Length);

            if (hasGpsPositions)
            {
                for (int i = 0; i < GPSposList.Count; i++)
                {
                    var pos = GPSposList[i];

                    // Same flat projection as the entered centre, so the points and the inner
                    // circle share one coordinate frame.
                    double devY = (pos.latpos - centerLatitude) * (Math.PI / 180.0) * 6378137.0;
                    double devX = (pos.lonpos - centerLongitude) * (Math.PI / 180.0) * 6378137.0 * Math.Cos(latitudeDiffRad);

                    // Store calculated deviations in the GPS position object
                    pos.devX = devX;
                    pos.devY = devY;

                    // Write the updated struct back to the List
                    GPSposList[i] = pos;

                    // Add point to the chart series
                    positionSeries.Points.AddXY(pos.devX, pos.devY);

                    // The distance used for the statistics and the histogram comes from
                    // CalculateDistance, not from the projected devX/devY.
                    double deviationMeters = CalculateDistance(centerLatitude, centerLongitude, pos.latpos, pos.lonpos);
                    sumDeviationMeters += deviationMeters;
                    if (deviationMeters > maxDeviationMeters)
                    {
                        maxDeviationMeters = deviationMeters;
                    }

                    // Buckets are 0.5 m wide; for example 2.3 m gives floor(4.6) = 4. Anything
                    // past the last bucket is counted in the last one.
                    int bucket = (int)Math.Floor(deviationMeters / 0.5);
                    if (bucket >= HistoDist.Length)
                    {
                        bucket = HistoDist.Length - 1;
                    }
                    if (bucket < 0)
                    {
                        bucket = 0;
                    }
                    HistoDist[bucket]++;
                }

                // Buckets 0 to 9 cover distances below 5 m (10 × 0.5 m) and count as within range;
                // all higher buckets count as outside.
                for (int i = 0; i < HistoDist.Length; i++)
                {
                    if (i < 10)
                    {
                        withinCount += HistoDist[i];
                    }
                    else
                    {
                        outsideCount += HistoDist[i];
                    }
                }
            }

            double avgDeviationMeters = hasGpsPositions
                ? sumDeviationMeters / GPSposList.Count
                : 0.0;

            // The axes are fixed at ±10 m, so the scale stays the same from one dataset to the
            // next.
            chartArea.AxisX.Minimum = -10.0;
            chartArea.AxisX.Maximum = 10.0;
            chartArea.AxisY.Minimum = -10.0;
            chartArea.AxisY.Maximum = 10.0;

            ChartGPSCal.Series.Add(positionSeries);
            ChartGPSCal.Series.Add(referenceCircle3mSeries);
            ChartGPSCal.Series.Add(referenceCircle05mSeries);

            // Labels are reset first and only filled in when static calibration is checked, so
            // they show "-/-" otherwise.
            MaxDevfromHome.Text = "-/-";
            AverDevfromHome.Text = "-/-";
            Withinrange.Text = "-/-";

            if (staticcal.Checked)
            {
                MaxDevfromHome.Text = hasGpsPositions
                    ? $"{maxDeviationMeters:F2} m"
                    : "-/-";
                AverDevfromHome.Text = hasGpsPositions
                    ? $"{avgDeviationMeters:F2} m"
                    : "-/-";
                if (hasGpsPositions)
                {
                    // Integer division truncates the percentage: 7 of 9 positions within range
                    // gives 700 / 9 = 77 %. The divisor equals GPSposList.Count, which is non-zero
                    // inside this branch.
                    Withinrange.Text = ((withinCount * 100 / (withinCount + outsideCount))).ToString() + " %";
                }
            }

            // These refreshes run after devX/devY have been written back, which the
            // deviation-over-time chart depends on.
            UpdateGpsCalibrationOverTimeChart();
            UpdateGpsDistanceOverTimeChart();
            UpdateNumOfSatOverTimeChart();
            UpdateNumOfSatHistogram();
            UpdateGpsPositionChart();
        }

        /// <summary>
        /// Plots each fix's straight-line offset in metres from the reference point against local
        /// clock time. It uses the devX/devY values stored by UpdateGpsCalibrationChart; positions
        /// not yet processed there plot at their old or default offsets.
        /// </summary>
        private void UpdateGpsCalibrationOverTimeChart()
        {
            if (chart1 == null || chart1.IsDisposed)
            {
                return;
            }

            // Layout is suspended while the chart is rebuilt and always resumed in the finally
            // block, including on the early return.
            chart1.SuspendLayout();
            try
            {
                chart1.Titles.Clear();
                chart1.Legends.Clear();

                // Reuses the first existing chart area, or creates one if the designer left none,
                // so the axis settings below always have a target.
                ChartArea chartArea = chart1.ChartAreas.FirstOrDefault();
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
                {
                    chart1.Series.Clear();
                }

                Series series = new Series("Deviation")
                {
                    ChartType = SeriesChartType.Line,
                    XValueType = ChartValueType.DateTime,
                    YValueType = ChartValueType.Double,
                    ChartArea = chartArea.Name,
                    IsVisibleInLegend = false,
                    BorderWidth = 3
                };
                chart1.Series.Add(series);

                // Sorting a copy orders the line by time without reordering the shared GPSposList.
                List<GPSpos> positions = GPSposList
                    .OrderBy(pos => pos.timestamp)
                    .ToList();

                // With no positions the chart is still invalidated, so the cleared series repaints
                // as empty.
                if (!positions.Any())
                {
                    chart1.Invalidate();
                    return;
                }

                foreach (var pos in positions)
                {
                    // Timestamps are treated as Unix milliseconds and shown in the machine's local
                    // time zone.
                    DateTime time = DateTimeOffset.FromUnixTimeMilliseconds((long)pos.timestamp).LocalDateTime;
                    // Euclidean length of the east/north offset, so the plotted value is never
                    // negative.
                    double devY = Math.Sqrt(pos.devX * pos.devX + pos.devY * pos.devY);
                    series.Points.AddXY(time, devY);
                }

                // A fixed 0 to 10 m range keeps runs comparable.
                chartArea.AxisY.Minimum = 0.0;
                chartArea.AxisY.Maximum = 10.0;
                chart1.Invalidate();
            }
            finally
            {
                chart1.ResumeLayout();
            }
        }

        /// <summary>
        /// Plots the satellite count of each GPS fix against local clock time, sorted by timestamp,
        /// on a fixed 0 to 25 axis.
        /// </summary>
        private void UpdateNumOfSatOverTimeChart()
        {
            if (chart3 == null || chart3.IsDisposed)
            {
                return;
            }

            chart3.SuspendLayout();
            try
            {
                chart3.Titles.Clear();
                chart3.Legends.Clear();

                ChartArea chartArea = chart3.ChartAreas.FirstOrDefault();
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

                Series series = new Series("NumOfSat")
                {
                    ChartType = SeriesChartType.Line,
                    XValueType = ChartValueType.DateTime,
                    YValueType = ChartValueType.Int32,
                    ChartArea = chartArea.Name,
                    IsVisibleInLegend = false,
                    BorderWidth = 3
                };
                chart3.Series.Add(series);

                List<GPSpos> positions = GPSposList
                    .OrderBy(pos => pos.timestamp)
                    .ToList();

                if (!positions.Any())
                {
                    chart3.Invalidate();
                    return;
                }

                foreach (var pos in positions)
                {
                    // Uses the same Unix-millisecond to local-time conversion as the deviation
                    // chart, so both time axes line up.
                    DateTime time = DateTimeOffset.FromUnixTimeMilliseconds((long)pos.timestamp).LocalDateTime;
                    series.Points.AddXY(time, pos.numSats);
                }

                chartArea.AxisY.Minimum = 0.0;
                chartArea.AxisY.Maximum = 25.0;
                chart3.Invalidate();
            }
            finally
            {
                chart3.ResumeLayout();
            }
        }

        /// <summary>
        /// Plots the fixes of GPSposList as longitude against latitude, so the shape of the
        /// recorded positions can be seen beside the offset charts.
        /// </summary>
        private void UpdateGpsPositionChart()
        {
            if (chart5 == null || chart5.IsDisposed)
            {
                return;
            }

            chart5.Series.Clear();
            ChartArea chartArea = chart5.ChartAreas.FirstOrDefault();
            if (chartArea == null)
            {
                chartArea = new ChartArea("ChartArea1");
                chart5.ChartAreas.Add(chartArea);
            }

            ApplyAxisLabelFont(chart5, chartArea);
            chartArea.AxisX.Title = "Longitude (°)";
            chartArea.AxisY.Title = "Latitude (°)";
            chartArea.AxisX.LabelStyle.Format = "F5";
            chartArea.AxisY.LabelStyle.Format = "F5";
            // The automatic range hugs the positions instead of starting at zero.
            chartArea.AxisX.IsStartedFromZero = false;
            chartArea.AxisY.IsStartedFromZero = false;
            ApplyAxisLineStyles(chartArea);

            Series series = new Series("Positions")
            {
                ChartType = SeriesChartType.Point,
                ChartArea = chartArea.Name,
                IsVisibleInLegend = false,
                MarkerSize = 3
            };
            chart5.Series.Add(series);
            foreach (GPSpos pos in GPSposList.Where(IsValidMapPosition))
            {
                series.Points.AddXY(pos.lonpos, pos.latpos);
            }

            chart5.Invalidate();
        }

        /// <summary>
        /// Plots disttohome for each entry of GPSposRef over time. It reads GPSposRef rather than
        /// GPSposList, so it shows whatever that collection currently holds.
        /// </summary>
        private void UpdateGpsDistanceOverTimeChart()
        {
            if (chart4 == null || chart4.IsDisposed)
            {
                return;
            }

            chart4.SuspendLayout();
            try
            {
                chart4.Titles.Clear();
                chart4.Legends.Clear();

                ChartArea chartArea = chart4.ChartAreas.FirstOrDefault();
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    chart4.ChartAreas.Add(chartArea);
                }

                ApplyAxisLabelFont(chart4, chartArea);
                chartArea.AxisX.Title = "Uhrzeit (HH:mm)";
                chartArea.AxisX.LabelStyle.Format = "HH:mm";
                chartArea.AxisY.Title = "Distanz zur Referenzstrecke (m)";
                chartArea.AxisY.LabelStyle.Format = "F2";
                ApplyAxisLineStyles(chartArea);
                // The Y range is set before the empty check, so even an empty chart shows the 0 to
                // 25 m scale.
                chartArea.AxisY.Minimum = 0.0;
                chartArea.AxisY.Maximum = 25.0;

                if (chart4.Series.Count > 0)
                {
                    chart4.Series.Clear();
                }

                Series series = new Series("Distance")
                {
                    ChartType = SeriesChartType.Line,
                    XValueType = ChartValueType.DateTime,
                    YValueType = ChartValueType.Double,
                    ChartArea = chartArea.Name,
                    IsVisibleInLegend = false,
                    BorderWidth = 3
                };
                chart4.Series.Add(series);

                // Sorted into a new list, so GPSposRef itself keeps its order.
                List<GPSpos> positions = GPSposRef
                    .OrderBy(pos => pos.timestamp)
                    .ToList();

                if (!positions.Any())
                {
                    chart4.Invalidate();
                    return;
                }

                foreach (var pos in positions)
                {
                    DateTime time = DateTimeOffset.FromUnixTimeMilliseconds((long)pos.timestamp).LocalDateTime;
                    series.Points.AddXY(time, pos.disttohome);
                }

                chart4.Invalidate();
            }
            finally
            {
                chart4.ResumeLayout();
            }
        }

        /// <summary>
        /// Draws NumOfSat as a column chart, where the array index is the satellite count and the
        /// element is how many fixes had it.
        /// </summary>
        private void UpdateNumOfSatHistogram()
        {
            // If NumOfSat is null the method returns before clearing, so the chart keeps its
            // previous contents.
            if (chart2 == null || chart2.IsDisposed || NumOfSat == null)
            {
                return;
            }

            chart2.SuspendLayout();
            try
            {
                chart2.Titles.Clear();
                chart2.Legends.Clear();

                ChartArea chartArea = chart2.ChartAreas.FirstOrDefault();
                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea2");
                    chart2.ChartAreas.Add(chartArea);
                }

                ApplyAxisLabelFont(chart2, chartArea);
                chartArea.AxisX.Title = "Num of Sat";
                chartArea.AxisY.Title = "Count";
                ApplyAxisLineStyles(chartArea);
                chartArea.AxisY.Minimum = 0.0;
                // The Y axis is fixed at 0 to 3000.
                chartArea.AxisY.Maximum = 3000.0;

                chart2.Series.Clear();

                Series series = new Series("NumOfSatHistogram")
                {
                    ChartType = SeriesChartType.Column,
                    XValueType = ChartValueType.Int32,
                    YValueType = ChartValueType.Int32,
                    ChartArea = chartArea.Name,
                    IsVisibleInLegend = false
                };

                // One column per array slot, including slots with zero count, so the X axis always
                // runs from 0 to NumOfSat.Length - 1.
                for (int i = 0; i < NumOfSat.Length; i++)
                {
                    series.Points.AddXY(i, NumOfSat[i]);
                }

                chart2.Series.Add(series);
                chart2.Invalidate();
            }
            finally
            {
                chart2.ResumeLayout();
            }
        }
    }
}
