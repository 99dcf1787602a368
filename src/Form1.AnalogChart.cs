/*
 * Builds and drives part of the main window: the calculation-version and license groups on the
 * settings tab, the analog voltage chart, and the IMU unit picker on the export tab, plus small
 * holder types for map routes, chart date filters and data-set grids and reports. The analog chart
 * always works on a timestamp-sorted copy of AnalogSamples. PlotAnalogSamples rebuilds the three
 * series and the axis range. UpdateAnalogChartSeries then fills them with thinned points for
 * either the full range or the zoomed view, and zoom changes and resets both call it. The
 * updatingAnalogChartView flag stays set while the code itself changes the view or rebinds points,
 * so the axis-view handler does not react to those changes.
 */
using PelvaNix.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;

namespace PelvaNix
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Index 1 selects the November UNECE version; any other index, or a combo box that is
        /// still null, falls back to the October version.
        /// </summary>
        private CalculationVersion SelectedCalculationVersion =>
            calculationVersionComboBox?.SelectedIndex == 1 ? CalculationVersion.EceNovember2026 : CalculationVersion.GarleraOctober2026;

        /// <summary>
        /// Must run before SelectedCalculationVersion is read, because it creates
        /// calculationVersionComboBox. The box starts from the saved setting and writes every
        /// change straight back to the settings.
        /// </summary>
        private void InitializeCalculationVersionSettings()
        {
            // The new groups are placed at fixed positions, so scrolling keeps them reachable when
            // the tab is smaller than its content.
            ToolSettings.AutoScroll = true;

            var calculationVersionSettingsGroup = new System.Windows.Forms.GroupBox
            {
                Name = "calculationVersionGroup",
                Text = "Calculation version",
                Location = new System.Drawing.Point(14, 152),
                Size = new System.Drawing.Size(550, 88),
                TabIndex = 93
            };

            calculationVersionComboBox = new System.Windows.Forms.ComboBox
            {
                Name = "calculationVersionComboBox",
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(12, 22),
                Size = new System.Drawing.Size(350, 24)
            };
            calculationVersionComboBox.Items.AddRange(new object[]
            {
                "Calc Version 10/2026 (Garlera)",
                "Calc Version 11/2026 (UNECE)"
            });
            // Only a saved value of exactly 1 selects the second entry; any other stored number
            // maps to 0, so an out-of-range setting cannot throw here.
            calculationVersionComboBox.SelectedIndex =
                PelvaNix.Properties.Settings.Default.CalculationVersionIndex == 1 ? 1 : 0;
            calculationVersionComboBox.SelectedIndexChanged += (sender, args) =>
            {
                // Setting SelectedIndex above happens before this handler is attached, so
                // initialising the box does not rewrite the setting.
                PelvaNix.Properties.Settings.Default.CalculationVersionIndex = calculationVersionComboBox.SelectedIndex;
                PelvaNix.Properties.Settings.Default.Save();
            };
            calculationVersionSettingsGroup.Controls.Add(calculationVersionComboBox);
            // The label tells the user that the choice only applies from the next analysis,
            // matching the fact that nothing is recalculated here.
            calculationVersionSettingsGroup.Controls.Add(new System.Windows.Forms.Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(12, 55),
                Text = "Die Auswahl gilt ab der nächsten Analyse."
            });
            ToolSettings.Controls.Add(calculationVersionSettingsGroup);

            var toolLicenseGroup = new System.Windows.Forms.GroupBox
            {
                Name = "toolLicenseGroup",
                Text = "Tool license",
                Location = new System.Drawing.Point(14, 348),
                Size = new System.Drawing.Size(550, 70),
                TabIndex = 95
            };
            // label5 is moved into the license group and positioned relative to it; label52 is
            // hidden, not removed.
            label5.Location = new System.Drawing.Point(12, 22);
            toolLicenseGroup.Controls.Add(label5);
            label52.Visible = false;
            ToolSettings.Controls.Add(toolLicenseGroup);
        }

        /// <summary>
        /// Zooming works by dragging an X cursor selection, which raises AxisViewChanged.
        /// Double-click and the Reset Zoom button both lead to ResetAnalogChartZoom.
        /// </summary>
        private void InitializeAnalogChart()
        {
            GraphTabAnalog.Text = "Analog";
            GraphTabAnalog.Name = "GraphTabAnalog";
            GraphTabAnalog.Padding = new System.Windows.Forms.Padding(3);
            GraphTabAnalog.UseVisualStyleBackColor = true;

            ChartAnalog = new System.Windows.Forms.DataVisualization.Charting.Chart
            {
                Name = "ChartAnalog",
                Dock = System.Windows.Forms.DockStyle.Fill
            };

            var chartArea = new System.Windows.Forms.DataVisualization.Charting.ChartArea("Analog");
            chartArea.AxisX.Title = "Time (HH:mm)";
            chartArea.AxisX.LabelStyle.Format = "HH:mm";
            chartArea.AxisY.Title = "Voltage (V)";
            // Voltages rarely start near zero, so the Y axis scales to the data range instead of
            // including 0.
            chartArea.AxisY.IsStartedFromZero = false;
            chartArea.AxisY.LabelStyle.Format = "0.###";
            chartArea.CursorX.IsUserEnabled = true;
            chartArea.CursorX.IsUserSelectionEnabled = true;
            // An interval of 0 lets the cursor and selection sit at any X position instead of
            // snapping to a grid.
            chartArea.CursorX.Interval = 0;
            chartArea.AxisX.ScaleView.Zoomable = true;
            chartArea.AxisX.ScrollBar.Enabled = true;
            ApplyAxisLineStyles(chartArea);
            ApplyAxisLabelFont(ChartAnalog, chartArea);
            ChartAnalog.ChartAreas.Add(chartArea);
            ChartAnalog.Titles.Add("Analog");
            ChartAnalog.Legends.Add(new System.Windows.Forms.DataVisualization.Charting.Legend("AnalogChannels")
            {
                Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Top
            });
            ChartAnalog.MouseDoubleClick += (sender, args) => ResetAnalogChartZoom();
            ChartAnalog.AxisViewChanged += ChartAnalog_AxisViewChanged;
            GraphTabAnalog.Controls.Add(ChartAnalog);

            // The X position is computed once from the tab's current width and kept at least 3
            // pixels from the left; the right anchor then keeps it at the right edge on resize.
            var resetButton = new System.Windows.Forms.Button
            {
                Name = "analogResetZoomButton",
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right,
                Location = new System.Drawing.Point(System.Math.Max(3, GraphTabAnalog.ClientSize.Width - 98), 6),
                Size = new System.Drawing.Size(92, 23),
                Text = "Reset Zoom",
                UseVisualStyleBackColor = true
            };
            resetButton.Click += (sender, args) => ResetAnalogChartZoom();
            GraphTabAnalog.Controls.Add(resetButton);
            // The chart is docked to fill the tab and was added first, so the button must be
            // brought in front or the chart would cover it.
            resetButton.BringToFront();
        }

        /// <summary>
        /// Does nothing if the chart is missing or disposed. Otherwise it clears the zoom and
        /// selection, then rebinds all channels at full-range density, because points thinned for a
        /// zoomed view would be too dense or too narrow once zoomed out.
        /// </summary>
        private void ResetAnalogChartZoom()
        {
            if (ChartAnalog == null || ChartAnalog.IsDisposed)
            {
                return;
            }

            var chartArea = ChartAnalog.ChartAreas[0];
            // ZoomReset changes the axis view, so the flag keeps ChartAnalog_AxisViewChanged from
            // rebinding a second time for that change.
            updatingAnalogChartView = true;
            try
            {
                chartArea.AxisX.ScaleView.ZoomReset(0);
                // NaN clears the drawn selection band so no old range stays highlighted after the
                // reset.
                chartArea.CursorX.SelectionStart = double.NaN;
                chartArea.CursorX.SelectionEnd = double.NaN;
                UpdateAnalogChartSeries(GetOrderedAnalogSamples(), null, null);
            }
            finally
            {
                updatingAnalogChartView = false;
            }
            ChartAnalog.Invalidate();
        }

        /// <summary>
        /// Replaces all series from scratch each time it runs. Old series are removed and disposed,
        /// the axis range is set from the first and last sample, and then one line series each is
        /// bound for channels 1, 2 and 4.
        /// </summary>
        private void PlotAnalogSamples()
        {
            if (ChartAnalog == null || ChartAnalog.IsDisposed)
            {
                return;
            }

            ChartAnalog.SuspendLayout();
            try
            {
                // ToList takes a snapshot, so removing from ChartAnalog.Series does not change the
                // collection being enumerated.
                foreach (var series in ChartAnalog.Series.ToList())
                {
                    ChartAnalog.Series.Remove(series);
                    series.Dispose();
                }

                var chartArea = ChartAnalog.ChartAreas[0];
                chartArea.AxisX.ScaleView.ZoomReset(0);
                // NaN returns the axis to automatic bounds; the range is only pinned again below
                // when there are samples.
                chartArea.AxisX.Minimum = double.NaN;
                chartArea.AxisX.Maximum = double.NaN;
                var orderedSamples = GetOrderedAnalogSamples();

                if (orderedSamples.Count > 0)
                {
                    // Timestamps are Unix milliseconds and are shown in local time. The chart
                    // stores DateTime X values as OLE Automation dates, so both ends are converted
                    // that way.
                    var localStart = DateTimeOffset.FromUnixTimeMilliseconds((long)orderedSamples.First().timestamp).LocalDateTime;
                    var localEnd = DateTimeOffset.FromUnixTimeMilliseconds((long)orderedSamples.Last().timestamp).LocalDateTime;
                    // The ends are passed by reference so this call can adjust them before they
                    // become the axis bounds.
                    EnsureNonZeroChartTimeRange(ref localStart, ref localEnd);
                    chartArea.AxisX.Minimum = localStart.ToOADate();
                    chartArea.AxisX.Maximum = localEnd.ToOADate();
                }

                var seriesColors = new[]
                {
                    Color.RoyalBlue,
                    Color.DarkOrange,
                    Color.ForestGreen
                };
                // The channel numbers are 1, 2 and 4, not 1 to 3. They index seriesColors by
                // position, and the names built from them must match the lookup in
                // UpdateAnalogChartSeries.
                var channels = new[] { 1, 2, 4 };

                for (var i = 0; i < channels.Length; i++)
                {
                    var channel = channels[i];
                    var series = new System.Windows.Forms.DataVisualization.Charting.Series($"Analog {channel}")
                    {
                        ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line,
                        ChartArea = chartArea.Name,
                        Legend = "AnalogChannels",
                        XValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.DateTime,
                        YValueType = System.Windows.Forms.DataVisualization.Charting.ChartValueType.Double,
                        Color = seriesColors[i],
                        BorderWidth = 2,
                        ToolTip = "#SERIESNAME: #VALY{0.###} V"
                    };

                    ChartAnalog.Series.Add(series);
                }

                UpdateAnalogChartSeries(orderedSamples, null, null);

                // Axis scales are recalculated after binding so the Y range follows the newly
                // bound voltages.
                chartArea.RecalculateAxesScale();
                ChartAnalog.Invalidate();
            }
            finally
            {
                ChartAnalog.ResumeLayout();
            }
        }

        /// <summary>
        /// Returns a new list, so sorting never reorders AnalogSamples itself. A null or empty
        /// source gives an empty list. List.Sort is not stable, so samples with equal timestamps
        /// may come out in any order.
        /// </summary>
        private List<AnalogSample> GetOrderedAnalogSamples()
        {
            var samples = (AnalogSamples == null || AnalogSamples.Count == 0)
                ? new List<AnalogSample>()
                : AnalogSamples.ToList();
            samples.Sort((left, right) => left.timestamp.CompareTo(right.timestamp));
            return samples;
        }

        /// <summary>
        /// Only X-axis view changes from user zooming or scrolling are handled. If the view has no
        /// valid range (NaN or a maximum that is not above the minimum), both bounds stay null and
        /// the full range is rebound.
        /// </summary>
        private void ChartAnalog_AxisViewChanged(object sender, System.Windows.Forms.DataVisualization.Charting.ViewEventArgs e)
        {
            if (updatingAnalogChartView || e?.Axis?.AxisName != AxisName.X)
            {
                return;
            }

            DateTime? visibleStart = null;
            DateTime? visibleEnd = null;
            if (!double.IsNaN(e.Axis.ScaleView.ViewMinimum)
                && !double.IsNaN(e.Axis.ScaleView.ViewMaximum)
                && e.Axis.ScaleView.ViewMaximum > e.Axis.ScaleView.ViewMinimum)
            {
                // The chart's OA dates carry no kind; marking them Local matches the LocalDateTime
                // values bound to the series, so converting back to Unix milliseconds uses the
                // same offset.
                visibleStart = DateTime.SpecifyKind(DateTime.FromOADate(e.Axis.ScaleView.ViewMinimum), DateTimeKind.Local);
                visibleEnd = DateTime.SpecifyKind(DateTime.FromOADate(e.Axis.ScaleView.ViewMaximum), DateTimeKind.Local);
            }

            UpdateAnalogChartSeries(GetOrderedAnalogSamples(), visibleStart, visibleEnd);
            ChartAnalog.Invalidate();
        }

        /// <summary>
        /// The point budget depends on the chart's pixel width. When zoomed it is 8 points per
        /// pixel, capped at 12000 but never below MaxVelocityDisplayPoints. Otherwise it is 2 per
        /// pixel, clamped between MinVelocityDisplayPoints and MaxVelocityDisplayPoints. For
        /// example, an 800-pixel-wide chart asks for up to 6400 points when zoomed and 1600 before
        /// clamping when not. A zero width falls back to the fixed constant.
        /// </summary>
        private int GetTargetAnalogPointCount(bool zoomed)
        {
            var targetWidth = ChartAnalog?.ClientSize.Width ?? 0;
            if (zoomed)
            {
                return targetWidth > 0
                    ? Math.Max(MaxVelocityDisplayPoints, Math.Min(12000, targetWidth * 8))
                    : MaxVelocityDisplayPoints;
            }

            return targetWidth > 0
                ? Math.Max(MinVelocityDisplayPoints, Math.Min(MaxVelocityDisplayPoints, targetWidth * 2))
                : MinVelocityDisplayPoints;
        }

        /// <summary>
        /// Null bounds, or an end that is not after the start, mean the full range. Series that do
        /// not exist yet are skipped, so this is harmless to call before PlotAnalogSamples has
        /// created them.
        /// </summary>
        private void UpdateAnalogChartSeries(
            IReadOnlyList<AnalogSample> orderedSamples,
            DateTime? visibleStart,
            DateTime? visibleEnd)
        {
            if (ChartAnalog == null || ChartAnalog.IsDisposed)
            {
                return;
            }

            var zoomed = visibleStart.HasValue
                && visibleEnd.HasValue
                && visibleEnd.Value > visibleStart.Value;
            var visibleSamples = orderedSamples == null
                ? new List<AnalogSample>()
                : orderedSamples.ToList();
            if (zoomed && visibleSamples.Count > 0)
            {
                // The view bounds are turned back into Unix milliseconds so they compare directly
                // with sample timestamps.
                var startTimestamp = (ulong)new DateTimeOffset(visibleStart.Value).ToUnixTimeMilliseconds();
                var endTimestamp = (ulong)new DateTimeOffset(visibleEnd.Value).ToUnixTimeMilliseconds();
                var samplesInView = visibleSamples
                    .Where(sample => sample.timestamp >= startTimestamp && sample.timestamp <= endTimestamp)
                    .ToList();

                // One sample just before and one just after the view are added, so the lines run
                // to the chart edges instead of stopping at the first and last inner point. For
                // samples at 1000, 2000, 3000 and 4000 ms and a view of 2500 to 3500, the result
                // is 2000, 3000 and 4000.
                var indexBefore = visibleSamples.FindLastIndex(sample => sample.timestamp < startTimestamp);
                if (indexBefore >= 0)
                {
                    samplesInView.Insert(0, visibleSamples[indexBefore]);
                }

                var indexAfter = visibleSamples.FindIndex(sample => sample.timestamp > endTimestamp);
                if (indexAfter >= 0)
                {
                    samplesInView.Add(visibleSamples[indexAfter]);
                }

                if (samplesInView.Count == 0)
                {
                    samplesInView.Add(visibleSamples.OrderBy(sample => Math.Abs((long)(sample.timestamp - startTimestamp))).First());
                }

                visibleSamples = samplesInView;
            }

            var targetPointCount = GetTargetAnalogPointCount(zoomed);
            // DataBindXY can change the axis view, so the flag keeps that from re-entering the
            // view-changed handler.
            updatingAnalogChartView = true;
            try
            {
                var channels = new[] { 1, 2, 4 };
                for (var i = 0; i < channels.Length; i++)
                {
                    var channel = channels[i];
                    var series = ChartAnalog.Series.FirstOrDefault(item => item.Name == $"Analog {channel}");
                    if (series == null)
                    {
                        continue;
                    }

                    var displaySamples = BuildAnalogDisplaySamples(visibleSamples, channel, targetPointCount);
                    // X and Y arrays are built from the same thinned list in the same order, so
                    // each time stays paired with its own voltage.
                    series.Points.DataBindXY(
                        displaySamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime).ToArray(),
                        displaySamples.Select(sample => GetAnalogChannelValue(sample, channel)).ToArray());
                }
            }
            finally
            {
                updatingAnalogChartView = false;
            }
        }

        /// <summary>
        /// Thinning runs separately for each channel because its value selector feeds the channel's
        /// voltages into BuildTimeSeriesDisplaySamples. Different channels can therefore keep
        /// different samples.
        /// </summary>
        private static List<AnalogSample> BuildAnalogDisplaySamples(
            IReadOnlyList<AnalogSample> orderedSamples,
            int channel,
            int targetPointCount)
        {
            return BuildTimeSeriesDisplaySamples(
                orderedSamples,
                sample => GetAnalogChannelValue(sample, channel),
                targetPointCount);
        }

        /// <summary>
        /// Any channel other than 1 or 2 reads ADC4, so channel 4 and any unexpected number map to
        /// the same value.
        /// </summary>
        private static double GetAnalogChannelValue(AnalogSample sample, int channel)
        {
            switch (channel)
            {
                case 2:
                    return sample.ADC2;
                case 1:
                    return sample.ADC1;
                default:
                    return sample.ADC4;
            }
        }

        /// <summary>
        /// The saved unit index is used only if it is 0, 1 or 2; anything else selects the first
        /// entry. The selection is attached to DataExportSettingsChanged only after it is set, so
        /// loading it does not fire that handler.
        /// </summary>
        private void InitializeImuExportUnitSelection()
        {
            DataExport.Controls.Add(new System.Windows.Forms.Label
            {
                Name = "imuExportUnitLabel",
                Text = "IMU unit:",
                AutoSize = true,
                Location = new System.Drawing.Point(204, 323)
            });

            imuExportUnitComboBox = new System.Windows.Forms.ComboBox
            {
                Name = "imuExportUnitComboBox",
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(265, 318),
                Size = new System.Drawing.Size(163, 24),
                TabIndex = 74
            };
            imuExportUnitComboBox.Items.AddRange(new object[] { "Raw values", "g", "m/s²" });
            var savedIndex = PelvaNix.Properties.Settings.Default.DataExportImuUnit;
            imuExportUnitComboBox.SelectedIndex = savedIndex >= 0 && savedIndex <= 2 ? savedIndex : 0;
            imuExportUnitComboBox.SelectedIndexChanged += DataExportSettingsChanged;
            // Toggling the IMU export checkbox refreshes the export source controls.
            exportIMU.CheckedChanged += (sender, args) => UpdateExportSourceControls();
            DataExport.Controls.Add(imuExportUnitComboBox);
        }

        private static readonly string[] DataSetSupportedExtensions =
        {
            ".hex"
        };
        /// <summary>
        /// Minimum time between two map tooltip updates, 75 ms.
        /// </summary>
        private static readonly TimeSpan MapToolTipMinimumInterval = TimeSpan.FromMilliseconds(75);
        /// <summary>
        /// Both marker bitmaps are created once when the type is first used and are shared by all
        /// instances.
        /// </summary>
        private static readonly System.Drawing.Bitmap SetMarkerBitmap = CreateSetMarkerBitmap();
        private static readonly System.Drawing.Bitmap TransparentMarkerBitmap = CreateTransparentMarkerBitmap();

        /// <summary>
        /// HasValue separates "no value at this point" from a real value of 0.
        /// </summary>
        private sealed class MapRoutePointValue
        {
            public bool HasValue { get; set; }
            public double Value { get; set; }
        }

        private sealed class MapRouteValueInfo
        {
            public MapRouteValueInfo(string label, string unit)
            {
                Label = label;
                Unit = unit;
            }

            public string Label { get; }
            public string Unit { get; }
        }

        /// <summary>
        /// Holds a running min and max of the values on one route segment, along with the label and
        /// unit to show for them.
        /// </summary>
        private sealed class MapRouteSegmentTag
        {
            public string Label { get; set; }
            public string Unit { get; set; }
            public bool HasValue { get; set; }
            public double MinValue { get; set; }
            public double MaxValue { get; set; }

            /// <summary>
            /// The first value sets both bounds, because MinValue and MaxValue default to 0, which
            /// would otherwise be kept wrongly. Adding 5, 2 and 8 gives a minimum of 2 and a
            /// maximum of 8.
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

                if (value < MinValue)
                {
                    MinValue = value;
                }
                if (value > MaxValue)
                {
                    MaxValue = value;
                }
            }
        }

        /// <summary>
        /// A null date stands for the unfiltered "All" entry. ToString returns the text so the item
        /// can go straight into a list control.
        /// </summary>
        private sealed class ChartDateZoomItem
        {
            public ChartDateZoomItem(DateTime? date)
            {
                Date = date;
                // The date is shown as day.month.year whatever the culture; the culture is applied
                // only to the calendar and digits.
                Text = date.HasValue
                    ? date.Value.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture)
                    : "All";
            }

            public DateTime? Date { get; private set; }
            public string Text { get; private set; }

            public override string ToString()
            {
                return Text;
            }
        }

        private sealed class DataSetTreeTag
        {
            public string FullPath { get; set; }
            public bool IsFileNode { get; set; }
            public string DisplayPath { get; set; }
        }

        /// <summary>
        /// Every column, including numbers, is stored as a preformatted string, so what the grid
        /// shows and what the PDF columns read through their selectors are the same text.
        /// </summary>
        private sealed class DataSetGridEntry
        {
            public string Job { get; set; }
            public string Set { get; set; }
            public string VehicleId { get; set; }
            public string Driver { get; set; }
            public string DistanceKm { get; set; }
            public string VMeanKmh { get; set; }
            public string VMaxKmh { get; set; }
            public string TempMaxC { get; set; }
            public string TempMinC { get; set; }
            public string MeasDate { get; set; }
            public string SumGpsG { get; set; }
            public string MaxLeft { get; set; }
            public string MaxRight { get; set; }
            public string MaxBrake { get; set; }
            public string MaxAcc { get; set; }
            public string FilePath { get; set; }
            public string GpsMs { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// One report table column: its header, its width in centimetres and how to read its text
        /// from a grid entry.
        /// </summary>
        private sealed class DataSetPdfColumn
        {
            public DataSetPdfColumn(string header, double widthCm, Func<DataSetGridEntry, string> valueSelector)
            {
                Header = header;
                WidthCm = widthCm;
                ValueSelector = valueSelector;
            }

            public string Header { get; private set; }
            public double WidthCm { get; private set; }
            public Func<DataSetGridEntry, string> ValueSelector { get; private set; }
        }

        /// <summary>
        /// Running totals over a set of files. Each Has flag records whether the matching max or
        /// min has been set yet, so a missing value is not treated as 0. The counts record how many
        /// files contributed to each sum.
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
            public bool HasMaxLeft { get; set; }
            public double MaxLeft { get; set; }
            public bool HasMaxRight { get; set; }
            public double MaxRight { get; set; }
            public bool HasMaxBrake { get; set; }
            public double MaxBrake { get; set; }
            public bool HasMaxAcc { get; set; }
            public double MaxAcc { get; set; }
        }
    }
}
