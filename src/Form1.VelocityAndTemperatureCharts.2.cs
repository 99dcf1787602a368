/*
 * Draws the temperature and velocity line charts and wires up their zoom and click handling. Both
 * plot methods reuse or create the chart's first area, restyle its axes and grid, replace the
 * series and bind samples whose Unix-millisecond timestamps are converted to local time. The
 * velocity plot then lines up the DSN and temperature charts with its own time bounds. The
 * Initialize methods reattach their event handlers on every call, but they build each tab's reset
 * button and date combo box only once. On the velocity chart, flags shared by the mouse and
 * selection handlers tell a drag-zoom apart from a plain click, and only a plain click moves the
 * red cursor and opens the popup with the nearest sample and GPS position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Data.Common;
using Xml = System.Xml;
using XLinq = System.Xml.Linq;
using System.Xml.Linq;
using System.Windows.Forms.VisualStyles;
using GMap.NET.CacheProviders;
using PelvaNix.Data;
using System.DirectoryServices.ActiveDirectory;
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using PelvaNix.Properties;
using Color = System.Drawing.Color;


namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Rebuilds the temperature chart from GetOrderedTemperatureSamples, and does nothing if
        /// the chart is null or disposed. All changes run while layout is suspended; the finally
        /// block resumes layout and refreshes the date zoom selectors on every path, including the
        /// early return for no data.
        /// </summary>
        void PlotPT1xposList()
        {
            if (ChartPT1list == null || ChartPT1list.IsDisposed)
            {
                return;
            }

            ChartPT1list.SuspendLayout();

            try
            {
                ChartPT1list.Titles.Clear();
                ChartPT1list.Legends.Clear();

                // A new area named "ChartArea1" is created only when the chart has none; otherwise
                // the first existing area is restyled in place.
                ChartArea chartArea = ChartPT1list.ChartAreas.FirstOrDefault();

                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    ChartPT1list.ChartAreas.Add(chartArea);
                }

                ApplyAxisLabelFont(ChartPT1list, chartArea);
                chartArea.AxisX.Title = "Time (HH:mm)";
                chartArea.AxisX.LabelStyle.Format = "HH:mm";
                chartArea.AxisY.Title = "Temperature (°C)";
                ApplyAxisLineStyles(chartArea);

                Color gridLineColor = Color.FromArgb(191, 191, 191);

                chartArea.AxisX.LineColor = Color.Black;
                chartArea.AxisY.LineColor = Color.Black;

                chartArea.AxisX.MajorGrid.LineColor = gridLineColor;
                chartArea.AxisY.MajorGrid.LineColor = gridLineColor;
                chartArea.AxisX.MinorGrid.LineColor = gridLineColor;
                chartArea.AxisY.MinorGrid.LineColor = gridLineColor;
                chartArea.AxisX.MajorTickMark.LineColor = gridLineColor;
                chartArea.AxisY.MajorTickMark.LineColor = gridLineColor;
                chartArea.AxisX.MinorTickMark.LineColor = gridLineColor;
                chartArea.AxisY.MinorTickMark.LineColor = gridLineColor;

                // Lets the user drag a selection along X to zoom. Interval 0 means the cursor and
                // selection are not rounded to whole axis units.
                chartArea.CursorX.IsUserEnabled = true;
                chartArea.CursorX.IsUserSelectionEnabled = true;
                chartArea.CursorX.Interval = 0;
                chartArea.AxisX.ScaleView.Zoomable = true;
                chartArea.AxisX.ScrollBar.Enabled = true;
                // When zoomed, the smallest scroll step is measured in seconds, matching the
                // DateTime X values.
                chartArea.AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

                chartArea.CursorY.IsUserEnabled = false;
                chartArea.CursorY.IsUserSelectionEnabled = false;

                // The series list is copied with ToList because removing items from the collection
                // while enumerating it would throw. Every series is removed and disposed, not only
                // the temperature one.
                foreach (Series existingSeries in ChartPT1list.Series.ToList())
                {
                    ChartPT1list.Series.Remove(existingSeries);
                    existingSeries.Dispose();
                }

                List<PT1xpos> sortedSamples = GetOrderedTemperatureSamples();
                // The Y scale is fixed at -10 to 40 in steps of 5 whatever the data holds. It is
                // set before the empty check, so an empty chart still shows the same scale.
                chartArea.AxisY.Minimum = -10;
                chartArea.AxisY.Maximum = 40;
                chartArea.AxisY.Interval = 5;
                chartArea.AxisY.LabelStyle.Format = "N0";

                // With no samples the chart is left without a title or series and the X zoom is
                // reset. The finally block still runs after the return.
                if (!sortedSamples.Any())
                {
                    chartArea.AxisX.ScaleView.ZoomReset(0);

                    ChartPT1list.Invalidate();
                    return;
                }

                // Timestamps are Unix milliseconds. The first and last entries of the sorted list
                // give the span of the data.
                DateTime dataStartTime = DateTimeOffset.FromUnixTimeMilliseconds((long)sortedSamples.First().timestamp).LocalDateTime;
                DateTime dataEndTime = DateTimeOffset.FromUnixTimeMilliseconds((long)sortedSamples.Last().timestamp).LocalDateTime;

                // The title is formatted before the range is adjusted, so it shows the date of the
                // first sample.
                ChartPT1list.Titles.Add(string.Format("Temperature ({0:dd.MM.yyyy})", dataStartTime));
                EnsureNonZeroChartTimeRange(ref dataStartTime, ref dataEndTime);
                // Axis bounds take OLE Automation dates, the double form the chart uses for
                // DateTime X values.
                chartArea.AxisX.Minimum = dataStartTime.ToOADate();
                chartArea.AxisX.Maximum = dataEndTime.ToOADate();
                chartArea.AxisX.IntervalType = DateTimeIntervalType.Auto;
                // ZoomReset(0) clears every stored zoom level, so new data always starts fully
                // zoomed out.
                chartArea.AxisX.ScaleView.ZoomReset(0);

                // With IsXValueIndexed false, points are spaced by their real time rather than by
                // their index, so uneven sampling shows on the axis.
                Series temperatureSeries = new Series("Temperature")
                {
                    ChartType = SeriesChartType.Line,
                    XValueType = ChartValueType.DateTime,
                    YValueType = ChartValueType.Double,
                    ChartArea = chartArea.Name,
                    IsVisibleInLegend = false,
                    BorderWidth = 2,
                    IsXValueIndexed = false
                };

                ChartPT1list.Series.Add(temperatureSeries);

                DateTime[] dateTimeValues = sortedSamples
                    .Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime)
                    .ToArray();

                // The choice of temperature field is made once and applies to every point in the
                // series.
                bool useTempMax = ShouldUseTempMaxTemperature();
                double[] yValues = sortedSamples.Select(sample => GetTemperatureValue(sample, useTempMax)).ToArray();

                // DataBindXY pairs the two arrays by index. Both come from the same sorted list,
                // so their lengths and order match.
                temperatureSeries.Points.DataBindXY(dateTimeValues, yValues);

                ChartPT1list.Invalidate();
            }
            finally
            {
                ChartPT1list.ResumeLayout();
                UpdateChartDateZoomSelectors();
            }
        }

        /// <summary>
        /// Saves the debug checkbox state to user settings as soon as it changes.
        /// </summary>
        private void DebugONOFF_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.DebugOut = DebugONOFF.Checked;
            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Rebuilds the velocity chart. Its X range can come from shared bounds, and it pushes its
        /// final bounds to the DSN and temperature charts.
        /// </summary>
        void PlotVxPosList()
        {
            if (ChartVlist == null || ChartVlist.IsDisposed)
            {
                return;
            }

            // The popup is hidden first because the sample it describes may no longer be on the
            // redrawn chart.
            HideVelocitySelectionPopup();

            ChartVlist.SuspendLayout();

            try
            {
                ChartVlist.Titles.Clear();
                ChartVlist.Legends.Clear();

                ChartArea chartArea = ChartVlist.ChartAreas.FirstOrDefault();

                if (chartArea == null)
                {
                    chartArea = new ChartArea("ChartArea1");
                    ChartVlist.ChartAreas.Add(chartArea);
                }

                ApplyAxisLabelFont(ChartVlist, chartArea);
                chartArea.AxisX.Title = "Time (HH:mm)";
                chartArea.AxisX.LabelStyle.Format = "HH:mm";
                chartArea.AxisY.Title = "Velocity (km/h)";
                ApplyAxisLineStyles(chartArea);

                Color gridLineColor = Color.FromArgb(191, 191, 191);

                chartArea.AxisX.LineColor = Color.Black;
                chartArea.AxisY.LineColor = Color.Black;

                chartArea.AxisX.MajorGrid.LineColor = gridLineColor;
                chartArea.AxisY.MajorGrid.LineColor = gridLineColor;
                chartArea.AxisX.MinorGrid.LineColor = gridLineColor;
                chartArea.AxisY.MinorGrid.LineColor = gridLineColor;
                chartArea.AxisX.MajorTickMark.LineColor = gridLineColor;
                chartArea.AxisY.MajorTickMark.LineColor = gridLineColor;
                chartArea.AxisX.MinorTickMark.LineColor = gridLineColor;
                chartArea.AxisY.MinorTickMark.LineColor = gridLineColor;

                chartArea.CursorX.IsUserEnabled = true;
                chartArea.CursorX.IsUserSelectionEnabled = true;
                chartArea.CursorX.Interval = 0;
                // A red, solid, 2 px cursor line, the same style ShowVelocitySelectionCursor
                // applies when a sample is picked.
                chartArea.CursorX.LineColor = Color.Red;
                chartArea.CursorX.LineWidth = 2;
                chartArea.CursorX.LineDashStyle = ChartDashStyle.Solid;
                chartArea.AxisX.ScaleView.Zoomable = true;
                chartArea.AxisX.ScrollBar.Enabled = true;
                chartArea.AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;

                chartArea.CursorY.IsUserEnabled = false;
                chartArea.CursorY.IsUserSelectionEnabled = false;

                // Only the series named "Velocity" is replaced; any other series on this chart is
                // left in place.
                Series existingVelocitySeries = ChartVlist.Series
                    .FirstOrDefault(s => s.Name == "Velocity");

                if (existingVelocitySeries != null)
                {
                    ChartVlist.Series.Remove(existingVelocitySeries);
                    existingVelocitySeries.Dispose();
                }

                // The series is added empty; UpdateVelocityChartSeries fills in its points later.
                Series VelociySeries = new Series("Velocity")
                {
                    ChartType = SeriesChartType.Line,
                    XValueType = ChartValueType.DateTime,
                    YValueType = ChartValueType.Double,
                    ChartArea = chartArea.Name,
                    IsVisibleInLegend = false,
                    BorderWidth = 2,
                    IsXValueIndexed = false
                };

                ChartVlist.Series.Add(VelociySeries);

                List<VxPos> sortedSamples = GetOrderedVelocitySamples();
                // With no data, the Y axis defaults to 0–100 and the X bounds still come from
                // ApplySharedChartTimeAxisBounds, so this chart stays aligned with the others.
                if (!sortedSamples.Any())
                {
                    chartArea.AxisY.Minimum = 0;
                    chartArea.AxisY.Maximum = 100;
                    chartArea.AxisY.Interval = 10;
                    chartArea.AxisY.LabelStyle.Format = "N0";
                    ApplySharedChartTimeAxisBounds(chartArea);
                    chartArea.AxisX.ScaleView.ZoomReset(0);

                    ChartVlist.Invalidate();
                    return;
                }

                DateTime dataStartTime = DateTimeOffset.FromUnixTimeMilliseconds((long)sortedSamples.First().timestamp).LocalDateTime;
                DateTime dataEndTime = DateTimeOffset.FromUnixTimeMilliseconds((long)sortedSamples.Last().timestamp).LocalDateTime;

                // Shared bounds are preferred. Without them the data's own first-to-last span is
                // used, passed through EnsureNonZeroChartTimeRange.
                if (!TryGetSharedChartTimeBounds(out DateTime sharedStartTime, out DateTime sharedEndTime))
                {
                    sharedStartTime = dataStartTime;
                    sharedEndTime = dataEndTime;
                    EnsureNonZeroChartTimeRange(ref sharedStartTime, ref sharedEndTime);
                }

                ChartVlist.Titles.Clear();
                ChartVlist.Titles.Add(string.Format("Velocity ({0:dd.MM.yyyy})", dataStartTime));

                // The Y maximum adds 10% headroom, is never below 100, and is rounded up to a
                // multiple of 10. For example, a peak of 123.4 gives ceil(135.74) = 136, then
                // max(100, 136) = 136, then ceil(13.6) × 10 = 140; a peak of 50 gives 55, which is
                // raised to 100.
                double dataMaximum = Math.Ceiling(sortedSamples.Max(s => s.Velocity) * 1.1);
                double velocityMaximum = Math.Max(100, dataMaximum);
                velocityMaximum = Math.Ceiling(velocityMaximum / 10) * 10;

                chartArea.AxisY.Minimum = 0;
                chartArea.AxisY.Maximum = velocityMaximum;
                chartArea.AxisY.Interval = 10;
                chartArea.AxisY.LabelStyle.Format = "N0";
                chartArea.AxisX.Minimum = sharedStartTime.ToOADate();
                chartArea.AxisX.Maximum = sharedEndTime.ToOADate();
                chartArea.AxisX.IntervalType = DateTimeIntervalType.Auto;
                chartArea.AxisX.ScaleView.ZoomReset(0);

                // Fills the new series from the same sorted samples used for the bounds above.
                UpdateVelocityChartSeries(sortedSamples, null, null);

                // The other charts are synced only after this chart's axis bounds are final, so
                // they pick up the final values.
                SyncDsnChartToVelocityBounds();
                SyncTemperatureChartToVelocityBounds();
                ChartVlist.Invalidate();
            }
            finally
            {
                ChartVlist.ResumeLayout();
                UpdateChartDateZoomSelectors();
            }
        }

        /// <summary>
        /// Detaching each handler before attaching it keeps repeated calls from subscribing twice.
        /// The button check means the reset button, combo box and popup are created only on the
        /// first call; later calls just rewire the handlers and return.
        /// </summary>
        private void InitializeVelocityChartInteractions()
        {
            if (GraphTabVelocityList == null || ChartVlist == null)
            {
                return;
            }

            ChartVlist.MouseDoubleClick -= ChartVlist_MouseDoubleClick;
            ChartVlist.MouseDoubleClick += ChartVlist_MouseDoubleClick;
            ChartVlist.MouseDown -= ChartVlist_MouseDown;
            ChartVlist.MouseDown += ChartVlist_MouseDown;
            ChartVlist.MouseMove -= ChartVlist_MouseMove;
            ChartVlist.MouseMove += ChartVlist_MouseMove;
            ChartVlist.MouseUp -= ChartVlist_MouseUp;
            ChartVlist.MouseUp += ChartVlist_MouseUp;
            ChartVlist.MouseClick -= ChartVlist_MouseClick;
            ChartVlist.MouseClick += ChartVlist_MouseClick;
            ChartVlist.SelectionRangeChanged -= ChartVlist_SelectionRangeChanged;
            ChartVlist.SelectionRangeChanged += ChartVlist_SelectionRangeChanged;
            ChartVlist.AxisViewChanged -= ChartVlist_AxisViewChanged;
            ChartVlist.AxisViewChanged += ChartVlist_AxisViewChanged;

            if (velocityResetZoomButton != null)
            {
                return;
            }

            // The button sits 98 px from the right edge of the tab and is anchored top-right so it
            // follows resizing. Math.Max keeps it at least 3 px from the left edge. For example, a
            // 400 px wide tab puts it at X = 302.
            velocityResetZoomButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(Math.Max(3, GraphTabVelocityList.ClientSize.Width - 98), 6),
                Size = new Size(92, 23),
                Text = "Reset Zoom",
                UseVisualStyleBackColor = true
            };
            velocityResetZoomButton.Click += VelocityResetZoomButton_Click;

            // The combo box is placed from the button's position, so the button must exist first.
            velocityDateZoomComboBox = CreateChartDateZoomComboBox(velocityResetZoomButton);
            velocityDateZoomComboBox.SelectedIndexChanged += ChartDateZoomComboBox_SelectedIndexChanged;

            GraphTabVelocityList.Controls.Add(velocityResetZoomButton);
            GraphTabVelocityList.Controls.Add(velocityDateZoomComboBox);
            velocityResetZoomButton.BringToFront();
            velocityDateZoomComboBox.BringToFront();
            // Creates the popup after the zoom controls. InitializeVelocitySelectionPopup returns
            // at once if the popup already exists.
            InitializeVelocitySelectionPopup();
            UpdateChartDateZoomSelectors();
        }

        /// <summary>
        /// Builds the hidden popup panel and its label on the velocity tab, together with a 5000 ms
        /// timer that is created here but not started.
        /// </summary>
        private void InitializeVelocitySelectionPopup()
        {
            if (GraphTabVelocityList == null || velocitySelectionPopupPanel != null)
            {
                return;
            }

            velocitySelectionPopupTimer = new System.Windows.Forms.Timer
            {
                Interval = 5000
            };
            velocitySelectionPopupTimer.Tick += VelocitySelectionPopupTimer_Tick;

            velocitySelectionPopupPanel = new Panel
            {
                BackColor = Color.FromArgb(255, 255, 225),
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Size = new Size(210, 70),
                Visible = false
            };
            // Both the panel and the docked label route Click to the same handler, because the
            // label fills the whole panel and would otherwise swallow clicks.
            velocitySelectionPopupPanel.Click += VelocitySelectionPopup_Click;

            velocitySelectionPopupLabel = new Label
            {
                AutoSize = false,
                Cursor = Cursors.Hand,
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 6, 8, 6),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            velocitySelectionPopupLabel.Click += VelocitySelectionPopup_Click;

            velocitySelectionPopupPanel.Controls.Add(velocitySelectionPopupLabel);
            GraphTabVelocityList.Controls.Add(velocitySelectionPopupPanel);
            // Brought to front so that, once shown, the popup draws over the chart.
            velocitySelectionPopupPanel.BringToFront();
        }

        /// <summary>
        /// Same handler wiring and one-time control creation as the velocity chart, without
        /// click-selection or a popup.
        /// </summary>
        private void InitializeDsnChartInteractions()
        {
            if (GraphTabDSN == null || ChartDSN == null)
            {
                return;
            }

            ChartDSN.MouseDoubleClick -= ChartDSN_MouseDoubleClick;
            ChartDSN.MouseDoubleClick += ChartDSN_MouseDoubleClick;
            ChartDSN.AxisViewChanged -= ChartDSN_AxisViewChanged;
            ChartDSN.AxisViewChanged += ChartDSN_AxisViewChanged;

            if (dsnResetZoomButton != null)
            {
                return;
            }

            dsnResetZoomButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(Math.Max(3, GraphTabDSN.ClientSize.Width - 98), 6),
                Size = new Size(92, 23),
                Text = "Reset Zoom",
                UseVisualStyleBackColor = true
            };
            dsnResetZoomButton.Click += DsnResetZoomButton_Click;

            dsnDateZoomComboBox = CreateChartDateZoomComboBox(dsnResetZoomButton);
            dsnDateZoomComboBox.SelectedIndexChanged += ChartDateZoomComboBox_SelectedIndexChanged;

            GraphTabDSN.Controls.Add(dsnResetZoomButton);
            GraphTabDSN.Controls.Add(dsnDateZoomComboBox);
            dsnResetZoomButton.BringToFront();
            dsnDateZoomComboBox.BringToFront();
            UpdateChartDateZoomSelectors();
        }

        private void InitializeTemperatureChartInteractions()
        {
            if (GraphTabPT1x == null || ChartPT1list == null)
            {
                return;
            }

            ChartPT1list.MouseDoubleClick -= ChartPT1list_MouseDoubleClick;
            ChartPT1list.MouseDoubleClick += ChartPT1list_MouseDoubleClick;
            ChartPT1list.AxisViewChanged -= ChartPT1list_AxisViewChanged;
            ChartPT1list.AxisViewChanged += ChartPT1list_AxisViewChanged;

            if (temperatureResetZoomButton != null)
            {
                return;
            }

            temperatureResetZoomButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(Math.Max(3, GraphTabPT1x.ClientSize.Width - 98), 6),
                Size = new Size(92, 23),
                Text = "Reset Zoom",
                UseVisualStyleBackColor = true
            };
            temperatureResetZoomButton.Click += TemperatureResetZoomButton_Click;

            temperatureDateZoomComboBox = CreateChartDateZoomComboBox(temperatureResetZoomButton);
            temperatureDateZoomComboBox.SelectedIndexChanged += ChartDateZoomComboBox_SelectedIndexChanged;

            GraphTabPT1x.Controls.Add(temperatureResetZoomButton);
            GraphTabPT1x.Controls.Add(temperatureDateZoomComboBox);
            temperatureResetZoomButton.BringToFront();
            temperatureDateZoomComboBox.BringToFront();
            UpdateChartDateZoomSelectors();
        }

        /// <summary>
        /// The combo box is ChartDateZoomSelectorWidth wide, sits 6 px left of the given button,
        /// and takes the button's top and height. For example, a button at Left 302 with a width of
        /// 120 gives X = 176, and it never goes below 3.
        /// </summary>
        private ComboBox CreateChartDateZoomComboBox(Button resetZoomButton)
        {
            return new ComboBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FormattingEnabled = true,
                Location = new Point(Math.Max(3, resetZoomButton.Left - ChartDateZoomSelectorWidth - 6), resetZoomButton.Top),
                Size = new Size(ChartDateZoomSelectorWidth, resetZoomButton.Height)
            };
        }

        /// <summary>
        /// Only the left button starts a gesture. The press location is recorded and all gesture
        /// flags are cleared, including any popup suppression left over from an earlier zoom, and
        /// any open popup is hidden.
        /// </summary>
        private void ChartVlist_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            velocityChartMouseDownLocation = e.Location;
            velocityChartMouseDownActive = true;
            velocityChartDragSelectionActive = false;
            velocityChartSelectionGestureActive = false;
            velocityChartSuppressNextClickPopup = false;
            HideVelocitySelectionPopup();
        }

        /// <summary>
        /// Once the pointer moves more than the click tolerance with the button held, the gesture
        /// counts as a drag and the popup is suppressed.
        /// </summary>
        private void ChartVlist_MouseMove(object sender, MouseEventArgs e)
        {
            if (!velocityChartMouseDownActive || e.Button != MouseButtons.Left)
            {
                return;
            }

            if (HasExceededMouseClickTolerance(velocityChartMouseDownLocation, e.Location))
            {
                velocityChartDragSelectionActive = true;
                SuppressVelocitySelectionPopupForZoomGesture();
            }
        }

        /// <summary>
        /// Checks the tolerance again in case no MouseMove crossed it. It then clears the drag
        /// flags but leaves velocityChartSuppressNextClickPopup set, for
        /// ShouldSuppressVelocitySelectionPopupForCurrentInput to use up or the next MouseDown to
        /// clear.
        /// </summary>
        private void ChartVlist_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || !velocityChartMouseDownActive)
            {
                return;
            }

            if (velocityChartDragSelectionActive ||
                velocityChartSelectionGestureActive ||
                HasExceededMouseClickTolerance(velocityChartMouseDownLocation, e.Location))
            {
                SuppressVelocitySelectionPopupForZoomGesture();
            }

            velocityChartMouseDownActive = false;
            velocityChartDragSelectionActive = false;
            velocityChartSelectionGestureActive = false;
        }

        /// <summary>
        /// Double clicks are ignored here because they reset the zoom instead. A click that lands
        /// on no sample hides the popup.
        /// </summary>
        private void ChartVlist_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || e.Clicks > 1)
            {
                return;
            }

            if (ShouldSuppressVelocitySelectionPopupForCurrentInput())
            {
                return;
            }

            if (!TryGetVelocitySampleFromChartPoint(e.Location, out VxPos selectedSample))
            {
                HideVelocitySelectionPopup();
                return;
            }

            // The popup is shown even when no GPS position is found; hasMapPosition tells it
            // whether mapPosition holds a real value.
            bool hasMapPosition = TryFindNearestGpsPosition(selectedSample.timestamp, out GPSpos mapPosition);
            ShowVelocitySelectionCursor(selectedSample);
            ShowVelocitySelectionPopup(e.Location, selectedSample, hasMapPosition, mapPosition);
        }

        /// <summary>
        /// Counts as movement only when X or Y changes by more than 3 px. For example, moving from
        /// (10,10) to (13,10) is still a click, while moving to (14,10) is a drag.
        /// </summary>
        private bool HasExceededMouseClickTolerance(Point start, Point current)
        {
            return Math.Abs(start.X - current.X) > 3 || Math.Abs(start.Y - current.Y) > 3;
        }

        /// <summary>
        /// Marks a zoom gesture only for X-axis selections of non-zero width made during a real
        /// drag, so a selection change that is not a drag does not block the popup.
        /// </summary>
        private void ChartVlist_SelectionRangeChanged(object sender, CursorEventArgs e)
        {
            if (e?.Axis?.AxisName != AxisName.X)
            {
                return;
            }

            if (!HasSignificantVelocitySelectionRange(e.NewSelectionStart, e.NewSelectionEnd))
            {
                return;
            }

            if (!IsVelocityChartDragGestureInProgress())
            {
                return;
            }

            velocityChartSelectionGestureActive = true;
            SuppressVelocitySelectionPopupForZoomGesture();
        }

        /// <summary>
        /// Reads the live button state and pointer position, converted to chart client coordinates,
        /// instead of relying on event arguments.
        /// </summary>
        private bool IsVelocityChartDragGestureInProgress()
        {
            if (!velocityChartMouseDownActive ||
                (Control.MouseButtons & MouseButtons.Left) != MouseButtons.Left ||
                ChartVlist == null)
            {
                return false;
            }

            Point currentLocation = ChartVlist.PointToClient(Control.MousePosition);
            return velocityChartDragSelectionActive || HasExceededMouseClickTolerance(velocityChartMouseDownLocation, currentLocation);
        }

        /// <summary>
        /// One-shot check: if any gesture flag is set, it clears all three, hides the popup and
        /// reports suppression, so only the click right after a zoom is swallowed.
        /// </summary>
        private bool ShouldSuppressVelocitySelectionPopupForCurrentInput()
        {
            if (velocityChartDragSelectionActive || velocityChartSelectionGestureActive || velocityChartSuppressNextClickPopup)
            {
                velocityChartSuppressNextClickPopup = false;
                velocityChartSelectionGestureActive = false;
                velocityChartDragSelectionActive = false;
                HideVelocitySelectionPopup();
                return true;
            }

            return false;
        }

        private void SuppressVelocitySelectionPopupForZoomGesture()
        {
            velocityChartSuppressNextClickPopup = true;
            HideVelocitySelectionPopup();
        }

        /// <summary>
        /// NaN means there is no selection; the epsilon test rejects a selection of zero width.
        /// </summary>
        private bool HasSignificantVelocitySelectionRange(double selectionStart, double selectionEnd)
        {
            return !double.IsNaN(selectionStart) &&
                   !double.IsNaN(selectionEnd) &&
                   Math.Abs(selectionEnd - selectionStart) > double.Epsilon;
        }

        /// <summary>
        /// A double click on the chart and the Reset Zoom button both lead to the same reset method
        /// for each chart.
        /// </summary>
        private void ChartVlist_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ResetVelocityChartZoom();
        }

        private void VelocityResetZoomButton_Click(object sender, EventArgs e)
        {
            ResetVelocityChartZoom();
        }

        private void ChartDSN_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ResetDsnChartZoom();
        }

        private void DsnResetZoomButton_Click(object sender, EventArgs e)
        {
            ResetDsnChartZoom();
        }

        private void ChartPT1list_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ResetTemperatureChartZoom();
        }

        private void TemperatureResetZoomButton_Click(object sender, EventArgs e)
        {
            ResetTemperatureChartZoom();
        }

        /// <summary>
        /// Maps the click's pixel X to an axis value, then to a local time, then to Unix
        /// milliseconds, and finds the nearest sample by timestamp. Any failure along the way
        /// returns false with a default sample.
        /// </summary>
        private bool TryGetVelocitySampleFromChartPoint(Point chartPoint, out VxPos selectedSample)
        {
            selectedSample = default;

            if (ChartVlist == null || ChartVlist.IsDisposed)
            {
                return false;
            }

            ChartArea chartArea = ChartVlist.ChartAreas.FirstOrDefault();
            if (chartArea == null)
            {
                return false;
            }

            double xValue;

            // PixelPositionToValue can throw while the chart is not in a usable layout state;
            // either exception is treated as no hit.
            try
            {
                xValue = chartArea.AxisX.PixelPositionToValue(chartPoint.X);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            // Clicks outside the visible (zoomed) X range are rejected, so a hidden sample is
            // never picked.
            if (double.IsNaN(xValue) || double.IsInfinity(xValue) || !IsChartXValueInCurrentView(chartArea, xValue))
            {
                return false;
            }

            DateTime selectedTime;

            try
            {
                // FromOADate throws ArgumentException for out-of-range values. The time is marked
                // Local because the axis values were built from local times.
                selectedTime = DateTime.SpecifyKind(DateTime.FromOADate(xValue), DateTimeKind.Local);
            }
            catch (ArgumentException)
            {
                return false;
            }

            // A negative value lies before the Unix epoch and cannot become the unsigned timestamp
            // that samples use.
            long selectedTicks = new DateTimeOffset(selectedTime).ToUnixTimeMilliseconds();
            if (selectedTicks < 0)
            {
                return false;
            }

            List<VxPos> sortedSamples = GetOrderedVelocitySamples();
            return TryFindNearestSample(sortedSamples, (ulong)selectedTicks, sample => sample.timestamp, out selectedSample);
        }

        /// <summary>
        /// Moves the cursor to the chosen sample's exact time rather than to the clicked pixel, so
        /// the line snaps onto the sample.
        /// </summary>
        private void ShowVelocitySelectionCursor(VxPos selectedSample)
        {
            if (ChartVlist == null || ChartVlist.IsDisposed)
            {
                return;
            }

            ChartArea chartArea = ChartVlist.ChartAreas.FirstOrDefault();
            if (chartArea == null)
            {
                return;
            }

            // Stops quietly if the timestamp cannot be converted to a local time.
            if (!TryConvertTimestampToLocalDateTime(selectedSample.timestamp, out DateTime selectedTime))
            {
                return;
            }

            try
            {
                chartArea.CursorX.LineColor = Color.Red;
                chartArea.CursorX.LineWidth = 2;
                chartArea.CursorX.LineDashStyle = ChartDashStyle.Solid;
                chartArea.CursorX.SetCursorPosition(selectedTime.ToOADate());
                ChartVlist.Invalidate();
            }
            catch (ArgumentException)
            {
                // Ignore invalid axis positions from transient WinForms chart state.
            }
            catch (InvalidOperationException)
            {
                // Ignore chart rendering state while the chart is repainting.
            }
        }

        /// <summary>
        /// Uses the zoomed view range when it is valid (both ends set and max above min), and
        /// otherwise the axis bounds. A NaN bound leaves that side open.
        /// </summary>
        private bool IsChartXValueInCurrentView(ChartArea chartArea, double xValue)
        {
            if (chartArea == null)
            {
                return false;
            }

            double axisMinimum = chartArea.AxisX.Minimum;
            double axisMaximum = chartArea.AxisX.Maximum;

            if (!double.IsNaN(chartArea.AxisX.ScaleView.ViewMinimum) &&
                !double.IsNaN(chartArea.AxisX.ScaleView.ViewMaximum) &&
                chartArea.AxisX.ScaleView.ViewMaximum > chartArea.AxisX.ScaleView.ViewMinimum)
            {
                axisMinimum = chartArea.AxisX.ScaleView.ViewMinimum;
                axisMaximum = chartArea.AxisX.ScaleView.ViewMaximum;
            }

            if (!double.IsNaN(axisMinimum) && xValue < axisMinimum)
            {
                return false;
            }

            if (!double.IsNaN(axisMaximum) && xValue > axisMaximum)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sorts a copy of GPSposList on every call. Timestamps before the first position or after
        /// the last are clamped to that end; the rest go to the nearest-sample search. For example,
        /// with positions at 1000 and 2000, a timestamp of 500 gives the position at 1000 and 2500
        /// gives the one at 2000.
        /// </summary>
        private bool TryFindNearestGpsPosition(ulong timestamp, out GPSpos mapPosition)
        {
            mapPosition = default;

            if (GPSposList == null || GPSposList.Count == 0)
            {
                return false;
            }

            List<GPSpos> sortedPositions = GPSposList.OrderBy(position => position.timestamp).ToList();
            if (timestamp <= sortedPositions[0].timestamp)
            {
                mapPosition = sortedPositions[0];
                return true;
            }

            if (timestamp >= sortedPositions[sortedPositions.Count - 1].timestamp)
            {
                mapPosition = sortedPositions[sortedPositions.Count - 1];
                return true;
            }

            return TryFindNearestSample(sortedPositions, timestamp, position => position.timestamp, out mapPosition);
        }
    }
}
