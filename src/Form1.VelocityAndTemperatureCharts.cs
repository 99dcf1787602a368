/*
 * Draws the temperature and velocity charts and sets up the mouse, button and date-selector
 * controls that zoom them and show a sample popup. Each plot method restyles the chart's single
 * chart area, replaces its series and sets the axis ranges, fixed or taken from the data, then
 * hands the point filling to UpdateTemperatureChartSeries or UpdateVelocityChartSeries. After the
 * velocity plot sets its axis, it calls the DSN and temperature sync methods. The Initialize
 * methods attach handlers by removing them and adding them again, and they create the reset
 * buttons and date combo boxes only once. On the velocity chart, the mouse handlers share gesture
 * flags, so a drag-to-zoom hides the popup and swallows the click that ends the drag, while a
 * still click shows the nearest velocity sample and the nearest GPS position.
 */
#pragma warning disable SA1309
namespace PelvaNix
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using System.Windows.Forms.DataVisualization.Charting;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Uses one chart area shared by Series from 0x4F and 0x56.
        /// </summary>

        private void PlotPT1xposList()
        {
            // Returns quietly when the chart is missing or disposed, so callers can ask for a
            // replot at any time.
            if (ChartPT1list == null || ChartPT1list.IsDisposed)
            {
                return;
            }

            // Layout stays suspended while the chart is rebuilt. The finally block resumes it,
            // even on the early return for empty data or on an exception.
            ChartPT1list.SuspendLayout();

            try
            {
                // Titles and legends are rebuilt below on every call, so without clearing them
                // repeated plots would stack duplicates.
                ChartPT1list.Titles.Clear();
                ChartPT1list.Legends.Clear();

                // Reuses the first chart area if one exists and otherwise creates one. Every
                // series below binds to this area by its name.
                ChartArea temperatureArea = ChartPT1list.ChartAreas.FirstOrDefault();
                if (temperatureArea == null)
                {
                    temperatureArea = new ChartArea("ChartArea1");
                    ChartPT1list.ChartAreas.Add(temperatureArea);
                }

                ApplyAxisLabelFont(ChartPT1list, temperatureArea);
                temperatureArea.AxisX.Title = "Time (HH:mm)";
                temperatureArea.AxisX.LabelStyle.Format = "HH:mm";
                temperatureArea.AxisY.Title = "Temperature (\u00B0C)";
                ApplyAxisLineStyles(temperatureArea);
                // One light grey is used for all grid lines and tick marks, while the axis lines
                // stay black.
                Color gridColour = Color.FromArgb(191, 191, 191);
                temperatureArea.AxisX.LineColor = Color.Black;
                temperatureArea.AxisY.LineColor = Color.Black;
                temperatureArea.AxisX.MajorGrid.LineColor = gridColour;
                temperatureArea.AxisY.MajorGrid.LineColor = gridColour;
                temperatureArea.AxisX.MinorGrid.LineColor = gridColour;
                temperatureArea.AxisY.MinorGrid.LineColor = gridColour;
                temperatureArea.AxisX.MajorTickMark.LineColor = gridColour;
                temperatureArea.AxisY.MajorTickMark.LineColor = gridColour;
                temperatureArea.AxisX.MinorTickMark.LineColor = gridColour;
                temperatureArea.AxisY.MinorTickMark.LineColor = gridColour;
                // Lets the user drag out a time selection. Interval 0 lets the cursor and the
                // selection land on any X value instead of snapping to an interval.
                temperatureArea.CursorX.IsUserEnabled = true;
                temperatureArea.CursorX.IsUserSelectionEnabled = true;
                temperatureArea.CursorX.Interval = 0;
                // With selection enabled, a zoomable scale view turns a drag into a zoom. The
                // scroll bar lets the user pan a zoomed view, down to one-second steps.
                temperatureArea.AxisX.ScaleView.Zoomable = true;
                temperatureArea.AxisX.ScrollBar.Enabled = true;
                temperatureArea.AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;
                // The Y cursor is turned off, so zooming only ever narrows the time axis.
                temperatureArea.CursorY.IsUserEnabled = false;
                temperatureArea.CursorY.IsUserSelectionEnabled = false;

                // Enumerates a snapshot copy because removing items from the live collection while
                // iterating over it would throw. Each removed series is disposed.
                foreach (Series series in ChartPT1list.Series.ToList())
                {
                    ChartPT1list.Series.Remove(series);
                    series.Dispose();
                }

                // The code below takes the first sample as the start time and the last as the end
                // time, so this list is treated as being in time order.
                List<PT1xpos> samples = GetTemperatureChartSamples();

                // The Y range is fixed at -10 to 40 °C in steps of 5, whatever the data holds. It
                // is set before the empty check, so an empty chart still shows this scale.
                temperatureArea.AxisY.Minimum = -10;
                temperatureArea.AxisY.Maximum = 40;
                temperatureArea.AxisY.Interval = 5;
                temperatureArea.AxisY.LabelStyle.Format = "N0";

                // With no samples, the chart keeps no series, title or legend. The finally block
                // still resumes layout and updates the date selectors.
                if (!samples.Any())
                {
                    temperatureArea.AxisX.ScaleView.ZoomReset(0);
                    ChartPT1list.Invalidate();
                    return;
                }

                // Timestamps are Unix milliseconds, converted to local time. The title shows only
                // the date of the first sample.
                DateTime startTime = DateTimeOffset.FromUnixTimeMilliseconds((long)samples.First().timestamp).LocalDateTime;
                DateTime endTime = DateTimeOffset.FromUnixTimeMilliseconds((long)samples.Last().timestamp).LocalDateTime;
                ChartPT1list.Titles.Add($"Temperature ({startTime:dd.MM.yyyy})");
                // The title has already been written, so this by-ref adjustment only affects the
                // axis bounds and not the date shown.
                EnsureNonZeroChartTimeRange(ref startTime, ref endTime);
                // DateTime axis values are stored as OLE Automation date doubles, so every time
                // bound goes through ToOADate.
                temperatureArea.AxisX.Minimum = startTime.ToOADate();
                temperatureArea.AxisX.Maximum = endTime.ToOADate();
                temperatureArea.AxisX.IntervalType = DateTimeIntervalType.Auto;
                // ZoomReset(0) discards every saved zoom level, so a replot always opens on the
                // full time range.
                temperatureArea.AxisX.ScaleView.ZoomReset(0);

                // The series below refer to this legend by the name "TemperatureSources", so the
                // two names must match.
                ChartPT1list.Legends.Add(new Legend("TemperatureSources")
                {
                    Docking = Docking.Top
                });

                // Runs one pass per source, useMax first. A series is created only if at least one
                // sample gives a valid value for that source, so a source with no data gets no
                // legend entry.
                foreach (bool useMax in new[] { true, false })
                {
                    if (!samples.Any(sample => IsValidTemperatureValue(GetTemperatureValue(sample, useMax))))
                    {
                        continue;
                    }

                    // Name and colour depend on the source. In the tooltip, #SERIESNAME and
                    // #VALY{N1} are chart keywords, so a value such as 21.347 shows as "21.3 °C".
                    Series temperatureSeries = new Series(useMax ? "0x56 (MAX31865)" : "0x4F (ADC)")
                    {
                        ChartType = SeriesChartType.Line,
                        XValueType = ChartValueType.DateTime,
                        YValueType = ChartValueType.Double,
                        ChartArea = temperatureArea.Name,
                        Legend = "TemperatureSources",
                        IsVisibleInLegend = true,
                        Color = useMax ? Color.RoyalBlue : Color.DarkOrange,
                        BorderWidth = 2,
                        IsXValueIndexed = false,
                        ToolTip = "#SERIESNAME: #VALY{N1} °C"
                    };
                    ChartPT1list.Series.Add(temperatureSeries);
                }

                // The series are added empty above. Points are filled in only here, once every
                // series exists.
                UpdateTemperatureChartSeries(samples);

                ChartPT1list.Invalidate();
            }
            finally
            {
                ChartPT1list.ResumeLayout();
                // Runs in the finally block, so the date selectors are refreshed after every
                // replot, including the empty case.
                UpdateChartDateZoomSelectors();
            }
        }


        private void DebugONOFF_CheckedChanged(object sender, EventArgs e)
        {
            // Saves the debug-output flag to the user settings at once on every toggle, not only
            // when the form closes.
            Properties.Settings.Default.DebugOut = DebugONOFF.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Unlike the temperature plot, this replaces only the "Velocity" series. It prefers the
        /// shared time bounds for the X axis and afterwards pushes its bounds to the other charts.
        /// </summary>
        private void PlotVxPosList()
        {
            if (ChartVlist == null || ChartVlist.IsDisposed)
            {
                return;
            }

            // The popup describes a sample from the data about to be replaced, so it is hidden
            // first.
            HideVelocitySelectionPopup();
            ChartVlist.SuspendLayout();

            try
            {
                ChartVlist.Titles.Clear();
                ChartVlist.Legends.Clear();

                ChartArea velocityArea = ChartVlist.ChartAreas.FirstOrDefault();
                if (velocityArea == null)
                {
                    velocityArea = new ChartArea("ChartArea1");
                    ChartVlist.ChartAreas.Add(velocityArea);
                }

                ApplyAxisLabelFont(ChartVlist, velocityArea);
                velocityArea.AxisX.Title = "Time (HH:mm)";
                velocityArea.AxisX.LabelStyle.Format = "HH:mm";
                velocityArea.AxisY.Title = "Velocity (km/h)";
                ApplyAxisLineStyles(velocityArea);
                Color velocityGridColour = Color.FromArgb(191, 191, 191);
                velocityArea.AxisX.LineColor = Color.Black;
                velocityArea.AxisY.LineColor = Color.Black;
                velocityArea.AxisX.MajorGrid.LineColor = velocityGridColour;
                velocityArea.AxisY.MajorGrid.LineColor = velocityGridColour;
                velocityArea.AxisX.MinorGrid.LineColor = velocityGridColour;
                velocityArea.AxisY.MinorGrid.LineColor = velocityGridColour;
                velocityArea.AxisX.MajorTickMark.LineColor = velocityGridColour;
                velocityArea.AxisY.MajorTickMark.LineColor = velocityGridColour;
                velocityArea.AxisX.MinorTickMark.LineColor = velocityGridColour;
                velocityArea.AxisY.MinorTickMark.LineColor = velocityGridColour;
                velocityArea.CursorX.IsUserEnabled = true;
                velocityArea.CursorX.IsUserSelectionEnabled = true;
                velocityArea.CursorX.Interval = 0;
                // A red, solid, 2-pixel cursor marks the clicked sample.
                // ShowVelocitySelectionCursor applies the same style again before it moves the
                // cursor.
                velocityArea.CursorX.LineColor = Color.Red;
                velocityArea.CursorX.LineWidth = 2;
                velocityArea.CursorX.LineDashStyle = ChartDashStyle.Solid;
                velocityArea.AxisX.ScaleView.Zoomable = true;
                velocityArea.AxisX.ScrollBar.Enabled = true;
                velocityArea.AxisX.ScaleView.SmallScrollMinSizeType = DateTimeIntervalType.Seconds;
                velocityArea.CursorY.IsUserEnabled = false;
                velocityArea.CursorY.IsUserSelectionEnabled = false;

                // Only the series named "Velocity" is removed and disposed. Any other series on
                // this chart stays.
                Series velocitySeries = ChartVlist.Series.FirstOrDefault(s => s.Name == "Velocity");
                if (velocitySeries != null)
                {
                    ChartVlist.Series.Remove(velocitySeries);
                    velocitySeries.Dispose();
                }

                // IsXValueIndexed is false, so points are placed by their real time and gaps in
                // recording stay visible as gaps.
                velocitySeries = new Series("Velocity")
                {
                    ChartType = SeriesChartType.Line,
                    XValueType = ChartValueType.DateTime,
                    YValueType = ChartValueType.Double,
                    ChartArea = velocityArea.Name,
                    IsVisibleInLegend = false,
                    BorderWidth = 2,
                    IsXValueIndexed = false
                };

                ChartVlist.Series.Add(velocitySeries);
                List<VxPos> velocitySamples = GetOrderedVelocitySamples();
                // With no samples, the chart shows a default 0–100 km/h scale. The X axis takes
                // the shared bounds through ApplySharedChartTimeAxisBounds.
                if (!velocitySamples.Any())
                {
                    velocityArea.AxisY.Minimum = 0;
                    velocityArea.AxisY.Maximum = 100;
                    velocityArea.AxisY.Interval = 10;
                    velocityArea.AxisY.LabelStyle.Format = "N0";
                    ApplySharedChartTimeAxisBounds(velocityArea);
                    velocityArea.AxisX.ScaleView.ZoomReset(0);
                    ChartVlist.Invalidate();
                    return;
                }

                DateTime firstSampleTime = DateTimeOffset.FromUnixTimeMilliseconds((long)velocitySamples.First().timestamp).LocalDateTime;
                DateTime lastSampleTime = DateTimeOffset.FromUnixTimeMilliseconds((long)velocitySamples.Last().timestamp).LocalDateTime;
                // The shared bounds are preferred. Only when none exist does the axis fall back to
                // the velocity data's own first and last times.
                if (!TryGetSharedChartTimeBounds(out DateTime startTime, out DateTime endTime))
                {
                    startTime = firstSampleTime;
                    endTime = lastSampleTime;
                    EnsureNonZeroChartTimeRange(ref startTime, ref endTime);
                }
                ChartVlist.Titles.Clear();
                // The title always uses the first velocity sample's date, even when the axis uses
                // the shared bounds.
                ChartVlist.Titles.Add($"Velocity ({firstSampleTime:dd.MM.yyyy})");
                // Leaves about 10% headroom, uses at least 100 and rounds up to a multiple of 10.
                // For example, a peak of 87.3 gives ceil(96.03) = 97, raised to 100. A peak of 123
                // gives ceil(135.3) = 136, then Math.Max keeps 136, then ceil(13.6) × 10 = 140.
                double velocityMax = Math.Ceiling(velocitySamples.Max(s => s.Velocity) * 1.1);
                double chartMaximum = Math.Max(100, velocityMax);
                chartMaximum = Math.Ceiling(chartMaximum / 10) * 10;
                velocityArea.AxisY.Minimum = 0;
                velocityArea.AxisY.Maximum = chartMaximum;
                velocityArea.AxisY.Interval = 10;
                velocityArea.AxisY.LabelStyle.Format = "N0";
                // The Y axis is set first, then the X bounds come from the shared time range or
                // from the data fallback above.
                velocityArea.AxisX.Minimum = startTime.ToOADate();
                velocityArea.AxisX.Maximum = endTime.ToOADate();
                velocityArea.AxisX.IntervalType = DateTimeIntervalType.Auto;
                velocityArea.AxisX.ScaleView.ZoomReset(0);

                // Points are filled after the axes are set. The two sync calls run only after the
                // velocity X axis holds its final bounds.
                UpdateVelocityChartSeries(velocitySamples);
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

        private void InitializeVelocityChartInteractions()
        {
            if (GraphTabVelocityList == null || ChartVlist == null)
            {
                return;
            }

            // Removing a handler before adding it keeps exactly one subscription, even when this
            // method runs more than once. Removing a handler that was never attached does nothing.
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

            // The controls below are created only once. Later calls stop here after rewiring the
            // events.
            if (velocityResetZoomButton != null)
            {
                return;
            }

            // Anchored top-right, 98 pixels from the right edge (92 width plus a 6-pixel margin),
            // but never left of x = 3. For example, a tab 600 pixels wide gives x = 502.
            velocityResetZoomButton = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(Math.Max(3, GraphTabVelocityList.ClientSize.Width - 98), 6),
                Size = new Size(92, 23),
                Text = "Reset Zoom",
                UseVisualStyleBackColor = true
            };
            velocityResetZoomButton.Click += VelocityResetZoomButton_Click;

            // The combo box sits to the left of the button. All three chart combo boxes share
            // ChartDateZoomComboBox_SelectedIndexChanged.
            velocityDateZoomComboBox = CreateChartDateZoomComboBox(velocityResetZoomButton);
            velocityDateZoomComboBox.SelectedIndexChanged += ChartDateZoomComboBox_SelectedIndexChanged;

            GraphTabVelocityList.Controls.Add(velocityResetZoomButton);
            GraphTabVelocityList.Controls.Add(velocityDateZoomComboBox);
            // Brought to the front so they draw above the tab's other controls.
            velocityResetZoomButton.BringToFront();
            velocityDateZoomComboBox.BringToFront();
            // The popup is created after the buttons, so its own BringToFront puts it above them.
            InitializeVelocitySelectionPopup();
            UpdateChartDateZoomSelectors();
        }

        private void InitializeVelocitySelectionPopup()
        {
            // The guard ensures the popup panel, label and timer are created only once.
            if (GraphTabVelocityList == null || velocitySelectionPopupPanel != null)
            {
                return;
            }

            // A Windows Forms timer raises Tick on the UI thread, so its handler can touch
            // controls directly. The interval is 5000 ms.
            velocitySelectionPopupTimer = new System.Windows.Forms.Timer
            {
                Interval = 5000
            };
            velocitySelectionPopupTimer.Tick += VelocitySelectionPopupTimer_Tick;

            // A pale yellow bordered panel, hidden until a sample is clicked.
            velocitySelectionPopupPanel = new Panel
            {
                BackColor = Color.FromArgb(255, 255, 225),
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Size = new Size(210, 70),
                Visible = false
            };
            // Both the panel and its label get the same click handler, because the docked label
            // covers the panel and most clicks land on the label.
            velocitySelectionPopupPanel.Click += VelocitySelectionPopup_Click;

            velocitySelectionPopupLabel = new Label
            {
                AutoSize = false,
                Cursor = Cursors.Hand,
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 6, 8, 6),
                TextAlign = ContentAlignment.MiddleLeft
            };
            velocitySelectionPopupLabel.Click += VelocitySelectionPopup_Click;

            velocitySelectionPopupPanel.Controls.Add(velocitySelectionPopupLabel);
            GraphTabVelocityList.Controls.Add(velocitySelectionPopupPanel);
            velocitySelectionPopupPanel.BringToFront();
        }

        /// <summary>
        /// The DSN chart gets only a double-click zoom reset and view-change tracking. It has no
        /// click popup and no gesture flags.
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

        /// <summary>
        /// Same pattern as the DSN chart: handlers are rewired on every call and the controls are
        /// created once.
        /// </summary>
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

        private ComboBox CreateChartDateZoomComboBox(Button resetZoomButton)
        {
            // Placed left of the reset button with a 6-pixel gap, with the same top and height,
            // and never left of x = 3. With the button at Left 502, the left edge is 502 −
            // ChartDateZoomSelectorWidth − 6.
            return new ComboBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FormattingEnabled = true,
                Location = new Point(
                    Math.Max(3, resetZoomButton.Left - ChartDateZoomSelectorWidth - 6),
                    resetZoomButton.Top),
                Size = new Size(ChartDateZoomSelectorWidth, resetZoomButton.Height)
            };
        }

        private void ChartVlist_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // A left press starts a fresh gesture. It records the start point, clears every
            // gesture flag and hides any open popup.
            velocityChartMouseDownLocation = e.Location;
            velocityChartMouseDownActive = true;
            velocityChartDragSelectionActive = false;
            velocityChartSelectionGestureActive = false;
            velocityChartSuppressNextClickPopup = false;
            HideVelocitySelectionPopup();
        }

        private void ChartVlist_MouseMove(object sender, MouseEventArgs e)
        {
            if (!velocityChartMouseDownActive || e.Button != MouseButtons.Left)
            {
                return;
            }

            // Once a held left button moves more than 3 pixels, the gesture counts as a drag, and
            // the click that ends it must not open the popup.
            if (HasExceededMouseClickTolerance(velocityChartMouseDownLocation, e.Location))
            {
                velocityChartDragSelectionActive = true;
                SuppressVelocitySelectionPopupForZoomGesture();
            }
        }

        private void ChartVlist_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || !velocityChartMouseDownActive)
            {
                return;
            }

            // A drag, a selection change, or a release more than 3 pixels from the press all mark
            // the coming click as suppressed.
            if (velocityChartDragSelectionActive ||
                velocityChartSelectionGestureActive ||
                HasExceededMouseClickTolerance(velocityChartMouseDownLocation, e.Location))
            {
                SuppressVelocitySelectionPopupForZoomGesture();
            }

            // These flags are cleared, but velocityChartSuppressNextClickPopup stays set. The
            // MouseClick that follows MouseUp relies on that flag alone.
            velocityChartMouseDownActive = false;
            velocityChartDragSelectionActive = false;
            velocityChartSelectionGestureActive = false;
        }

        private void ChartVlist_MouseClick(object sender, MouseEventArgs e)
        {
            // Handles single left clicks only. Double clicks go to ChartVlist_MouseDoubleClick,
            // which resets the zoom.
            if (e.Button != MouseButtons.Left || e.Clicks > 1)
            {
                return;
            }

            // Uses up any pending suppression, so only the click ending a zoom gesture is ignored.
            if (ShouldSuppressVelocitySelectionPopupForCurrentInput())
            {
                return;
            }

            if (!TryGetVelocitySampleFromChartPoint(e.Location, out VxPos selectedSample))
            {
                HideVelocitySelectionPopup();
                return;
            }

            // The GPS lookup may find nothing. The popup gets the hasGpsSample flag along with
            // nearestGpsSample.
            bool hasGpsSample = TryFindNearestGpsPosition(selectedSample.timestamp, out GPSpos nearestGpsSample);
            ShowVelocitySelectionCursor(selectedSample);
            ShowVelocitySelectionPopup(e.Location, selectedSample, hasGpsSample, nearestGpsSample);
        }

        private bool HasExceededMouseClickTolerance(Point start, Point current)
        {
            // Uses a tolerance of 3 pixels on each axis. For example, (100,50) to (103,52) is
            // still a click, while (100,50) to (104,50) is a drag.
            return Math.Abs(start.X - current.X) > 3 ||
                Math.Abs(start.Y - current.Y) > 3;
        }

        private void ChartVlist_SelectionRangeChanged(object sender, CursorEventArgs e)
        {
            // Only X-axis selections matter here, because the Y cursor is disabled.
            if (e == null || e.Axis?.AxisName != AxisName.X)
            {
                return;
            }

            if (!HasSignificantVelocitySelectionRange(e.NewSelectionStart, e.NewSelectionEnd))
            {
                return;
            }

            // The event carries no mouse state, so only a selection made during a live left-button
            // drag marks the gesture.
            if (!IsVelocityChartDragGestureInProgress())
            {
                return;
            }

            velocityChartSelectionGestureActive = true;
            SuppressVelocitySelectionPopupForZoomGesture();
        }

        private bool IsVelocityChartDragGestureInProgress()
        {
            // Reads the live button state and the cursor position instead of event arguments. The
            // cursor's screen position is converted to chart client coordinates before the
            // tolerance check.
            if (!velocityChartMouseDownActive ||
                (Control.MouseButtons & MouseButtons.Left) != MouseButtons.Left ||
                ChartVlist == null)
            {
                return false;
            }

            Point currentPoint = ChartVlist.PointToClient(System.Windows.Forms.Cursor.Position);
            return velocityChartDragSelectionActive ||
                HasExceededMouseClickTolerance(velocityChartMouseDownLocation, currentPoint);
        }

        private bool ShouldSuppressVelocitySelectionPopupForCurrentInput()
        {
            // Returns true at most once per gesture. All flags are reset here, so the next plain
            // click can show the popup again.
            if (velocityChartDragSelectionActive ||
                velocityChartSelectionGestureActive ||
                velocityChartSuppressNextClickPopup)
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

        private bool HasSignificantVelocitySelectionRange(double selectionStart, double selectionEnd)
        {
            // The chart reports an empty selection as NaN. Comparing against double.Epsilon
            // accepts any difference that is not zero.
            return !double.IsNaN(selectionStart) &&
                !double.IsNaN(selectionEnd) &&
                Math.Abs(selectionEnd - selectionStart) > double.Epsilon;
        }

        private void ChartVlist_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // A double click anywhere on the chart resets the zoom, matching the reset button.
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

        private bool TryGetVelocitySampleFromChartPoint(Point chartPoint, out VxPos selectedSample)
        {
            // Starts as the default value, so callers must check the return value before using the
            // out sample.
            selectedSample = default(VxPos);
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
            try
            {
                // PixelPositionToValue can throw before the chart has been laid out, so an
                // exception is treated as a miss.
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

            // Clicks outside the current zoomed view, such as on margins or labels, select
            // nothing.
            if (double.IsNaN(xValue) || double.IsInfinity(xValue) || !IsChartXValueInCurrentView(chartArea, xValue))
            {
                return false;
            }

            DateTime clickedLocalTime;
            try
            {
                // FromOADate throws for out-of-range values. The result is marked Local because
                // the axis values were built from local times.
                clickedLocalTime = DateTime.FromOADate(xValue);
                clickedLocalTime = DateTime.SpecifyKind(clickedLocalTime, DateTimeKind.Local);
            }
            catch (ArgumentException)
            {
                return false;
            }

            // Converts back to Unix milliseconds. Times before 1970 are rejected because the cast
            // to ulong below would wrap them.
            long clickedUnixMilliseconds = new DateTimeOffset(clickedLocalTime).ToUnixTimeMilliseconds();
            if (clickedUnixMilliseconds < 0)
            {
                return false;
            }

            // The nearest sample is found by comparing timestamps through the selector, against
            // the same ordered list used for plotting.
            List<VxPos> sortedSamples = GetOrderedVelocitySamples();
            return TryFindNearestSample(
                sortedSamples,
                (ulong)clickedUnixMilliseconds,
                sample => sample.timestamp,
                out selectedSample);
        }

        /// <summary>
        /// Moves the red cursor onto the chosen sample's exact time, not onto the clicked pixel.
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
            // Skips moving the cursor when the timestamp cannot be converted to a local time.
            if (!TryConvertTimestampToLocalDateTime(selectedSample.timestamp, out DateTime selectedTime))
            {
                return;
            }

            // The style is reapplied before the cursor moves. Errors from SetCursorPosition are
            // swallowed, so the popup still shows afterwards.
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
            }
            catch (InvalidOperationException)
            {
            }
        }

        private bool IsChartXValueInCurrentView(ChartArea chartArea, double xValue)
        {
            if (chartArea == null)
            {
                return false;
            }

            // Starts from the full axis bounds. A zoomed scale view with valid bounds replaces
            // them. When not zoomed, the view bounds are NaN and the axis bounds apply.
            double viewMinimum = chartArea.AxisX.Minimum;
            double viewMaximum = chartArea.AxisX.Maximum;
            if (!double.IsNaN(chartArea.AxisX.ScaleView.ViewMinimum) &&
                !double.IsNaN(chartArea.AxisX.ScaleView.ViewMaximum) &&
                chartArea.AxisX.ScaleView.ViewMaximum > chartArea.AxisX.ScaleView.ViewMinimum)
            {
                viewMinimum = chartArea.AxisX.ScaleView.ViewMinimum;
                viewMaximum = chartArea.AxisX.ScaleView.ViewMaximum;
            }

            // A NaN bound is treated as no limit on that side.
            if (!double.IsNaN(viewMinimum) && xValue < viewMinimum)
            {
                return false;
            }

            if (!double.IsNaN(viewMaximum) && xValue > viewMaximum)
            {
                return false;
            }

            return true;
        }
    }
}
#pragma warning restore SA1309
