/*
 * Shows a popup for a clicked velocity sample and can move the map to the matching GPS position.
 * It also keeps the velocity, DSN and temperature charts on one shared X time range. A popup
 * selection is stored in three fields that the popup click and the map-zoom methods read later. An
 * axis change on any chart, a day chosen in any of the three date combo boxes, or a reset is
 * pushed to all three charts through the Apply*ChartView methods. The
 * updatingChartDateZoomSelectors and syncing/updating flags stop changes made in code from
 * re-entering these handlers. Timestamps everywhere are Unix milliseconds, turned into local
 * DateTime values by TryConvertTimestampToLocalDateTime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using Point = System.Drawing.Point;

namespace PelvaNix {
    public partial class Form1 : System.Windows.Forms.Form {
        /// <summary>
        /// Returns false only when there are no GPS positions. A timestamp before the first
        /// position or after the last one is clamped to that end. For example, with positions at
        /// 100, 200 and 300, a timestamp of 50 gives 100 and 350 gives 300. Timestamps between the
        /// ends are passed to TryFindNearestSample with the timestamp as the sort key.
        /// </summary>
        bool TryFindNearestGpsPosition(ulong timestamp, out GPSpos mapPosition) {
            mapPosition = default;
            if (GPSposList == null || GPSposList.Count == 0) {
                return false;
            }

            // OrderBy builds a new sorted list, so GPSposList keeps its own order, but the sort
            // runs on every lookup.
            var orderedPositions = GPSposList.OrderBy(position => position.timestamp).ToList();
            if (timestamp <= orderedPositions[0].timestamp) {
                mapPosition = orderedPositions[0];
                return true;
            }

            if (timestamp >= orderedPositions[orderedPositions.Count - 1].timestamp) {
                mapPosition = orderedPositions[orderedPositions.Count - 1];
                return true;
            }

            return TryFindNearestSample(orderedPositions, timestamp, position => position.timestamp, out mapPosition);
        }

        /// <summary>
        /// Leaves the popup and the stored selection unchanged if the popup controls could not be
        /// created or the sample's timestamp cannot be converted. The hand cursor appears only when
        /// there is a map position, which matches VelocitySelectionPopup_Click ignoring clicks
        /// without one.
        /// </summary>
        void ShowVelocitySelectionPopup(Point chartPoint, VxPos selectedSample, bool hasMapPosition, GPSpos mapPosition) {
            InitializeVelocitySelectionPopup();
            if (velocitySelectionPopupPanel == null || velocitySelectionPopupLabel == null) {
                return;
            }

            if (!TryConvertTimestampToLocalDateTime(selectedSample.timestamp, out DateTime dateTime)) {
                return;
            }

            // These fields are the only link between this popup and the later click-to-map path.
            // They are set only after both early returns, so a rejected sample keeps the previous
            // selection.
            selectedVelocityPopupSample = selectedSample;
            selectedVelocityPopupMapPosition = mapPosition;
            hasSelectedVelocityPopupMapPosition = hasMapPosition;

            velocitySelectionPopupLabel.Text =
                $"Datum: {dateTime:dd.MM.yyyy}\r\n" +
                $"Uhrzeit: {dateTime:HH:mm:ss.fff}\r\n" +
                $"Velocity: {selectedSample.Velocity:N1} km/h";

            System.Windows.Forms.Cursor clickCursor = hasMapPosition ? Cursors.Hand : Cursors.Default;
            velocitySelectionPopupPanel.Cursor = clickCursor;
            velocitySelectionPopupLabel.Cursor = clickCursor;

            velocitySelectionPopupPanel.Location = GetVelocitySelectionPopupLocation(chartPoint);
            velocitySelectionPopupPanel.Visible = true;
            velocitySelectionPopupPanel.BringToFront();

            // Stopping before starting restarts the auto-hide countdown, so each new selection
            // gets the full interval even if the popup was already showing.
            velocitySelectionPopupTimer?.Stop();
            velocitySelectionPopupTimer?.Start();
        }

        /// <summary>
        /// Converts the point from chart client coordinates to tab client coordinates through
        /// screen coordinates, then places the popup 12 px right of and above the click. If that
        /// would put the top above 4 px, the popup goes 18 px below the click instead. For example,
        /// a click at tab y=30 with a 60 px panel gives y = 30-60-12 = -42, which becomes 48. The
        /// result is then clamped to a 4 px margin.
        /// </summary>
        Point GetVelocitySelectionPopupLocation(Point chartPoint) {
            if (GraphTabVelocityList == null || ChartVlist == null || velocitySelectionPopupPanel == null) {
                return Point.Empty;
            }

            Point graphTabPoint = GraphTabVelocityList.PointToClient(ChartVlist.PointToScreen(chartPoint));
            int x = graphTabPoint.X + 12;
            int y = graphTabPoint.Y - velocitySelectionPopupPanel.Height - 12;
            if (y < 4) {
                y = graphTabPoint.Y + 18;
            }

            // Math.Max(4, ...) keeps the upper bound at 4 or more, so when the tab is smaller than
            // the panel the clamp below pins the popup to the top-left margin.
            int maxX = Math.Max(4, GraphTabVelocityList.ClientSize.Width - velocitySelectionPopupPanel.Width - 4);
            int maxY = Math.Max(4, GraphTabVelocityList.ClientSize.Height - velocitySelectionPopupPanel.Height - 4);
            x = Math.Max(4, Math.Min(x, maxX));
            y = Math.Max(4, Math.Min(y, maxY));

            return new Point(x, y);
        }

        void VelocitySelectionPopupTimer_Tick(object sender, EventArgs e) {
            HideVelocitySelectionPopup();
        }

        void HideVelocitySelectionPopup() {
            velocitySelectionPopupTimer?.Stop();
            if (velocitySelectionPopupPanel != null) {
                velocitySelectionPopupPanel.Visible = false;
            }
        }

        /// <summary>
        /// Hides the popup before zooming so it does not stay over the tab that is being left.
        /// </summary>
        void VelocitySelectionPopup_Click(object sender, EventArgs e) {
            if (!hasSelectedVelocityPopupMapPosition) {
                return;
            }

            HideVelocitySelectionPopup();
            ZoomMapToVelocitySelection();
        }

        /// <summary>
        /// Switches to the map tab, centres on the stored GPS position and requests zoom 16,
        /// clamped to the map's own limits. For example, a MaxZoom of 14 gives 14. InitializeMap is
        /// called before the tab switch and before any map property is set.
        /// </summary>
        void ZoomMapToVelocitySelection() {
            if (gmap == null || !hasSelectedVelocityPopupMapPosition) {
                return;
            }

            InitializeMap();
            if (MainTabs != null && tabPage2 != null) {
                MainTabs.SelectedTab = tabPage2;
            }

            var target = new GMap.NET.PointLatLng(selectedVelocityPopupMapPosition.latpos, selectedVelocityPopupMapPosition.lonpos);
            gmap.Position = target;
            double zoom = 16;
            zoom = Math.Max(gmap.MinZoom, Math.Min(gmap.MaxZoom, zoom));
            gmap.Zoom = zoom;
            ShowVelocitySelectionMapMarker();
            gmap.Refresh();
        }

        /// <summary>
        /// Only one selection marker exists at a time, because the previous selection overlay is
        /// removed before the new one is added.
        /// </summary>
        void ShowVelocitySelectionMapMarker() {
            if (gmap == null || !hasSelectedVelocityPopupMapPosition) {
                return;
            }

            if (velocitySelectionOverlay != null) {
                gmap.Overlays.Remove(velocitySelectionOverlay);
                velocitySelectionOverlay = null;
            }

            TryConvertTimestampToLocalDateTime(selectedVelocityPopupSample.timestamp, out DateTime dateTime);
            var marker = new GMarkerGoogle(
                new GMap.NET.PointLatLng(selectedVelocityPopupMapPosition.latpos, selectedVelocityPopupMapPosition.lonpos),
                GMarkerGoogleType.blue_dot) {
                ToolTipText =
                    $"Datum: {dateTime:dd.MM.yyyy}\r\n" +
                    $"Uhrzeit: {dateTime:HH:mm:ss.fff}\r\n" +
                    $"Velocity: {selectedVelocityPopupSample.Velocity:N1} km/h"
            };
            // Always mode keeps the tooltip visible without hovering, so the date, time and
            // velocity show next to the marker at once.
            marker.ToolTipMode = MarkerTooltipMode.Always;

            velocitySelectionOverlay = new GMapOverlay("velocity-selection");
            velocitySelectionOverlay.Markers.Add(marker);
            gmap.Overlays.Add(velocitySelectionOverlay);
        }

        /// <summary>
        /// Ignored while the combo boxes are being filled or synced in code. The item with a null
        /// Date is the entry that resets to the full range. SelectChartDateZoomItem mirrors the
        /// choice into all three combo boxes under the same guard flag.
        /// </summary>
        void ChartDateZoomComboBox_SelectedIndexChanged(object sender, EventArgs e) {
            if (updatingChartDateZoomSelectors) {
                return;
            }

            if (!(sender is ComboBox comboBox) || !(comboBox.SelectedItem is ChartDateZoomItem selectedDate)) {
                return;
            }

            selectedChartDateZoomDate = selectedDate.Date;
            SelectChartDateZoomItem(selectedDate.Date);
            if (selectedDate.Date.HasValue) {
                ZoomSharedChartsToDate(selectedDate.Date.Value);
            }
            else {
                ResetVelocityChartZoom();
            }
        }

        /// <summary>
        /// ScaleView bounds are OLE Automation date values. When the view is unset (NaN) or empty,
        /// start and end stay null. Both go through NormalizeVelocityChartRange, and the result is
        /// applied to all three charts, including this one.
        /// </summary>
        void ChartDSN_AxisViewChanged(object sender, ViewEventArgs e) {
            if (syncingSharedTimeAxisView || e == null || e.Axis?.AxisName != AxisName.X) {
                return;
            }

            DateTime? start = null;
            DateTime? end = null;
            var axis = e.Axis;
            if (!double.IsNaN(axis.ScaleView.ViewMinimum) &&
                !double.IsNaN(axis.ScaleView.ViewMaximum) &&
                axis.ScaleView.ViewMaximum > axis.ScaleView.ViewMinimum) {
                start = DateTime.SpecifyKind(DateTime.FromOADate(axis.ScaleView.ViewMinimum), DateTimeKind.Local);
                end = DateTime.SpecifyKind(DateTime.FromOADate(axis.ScaleView.ViewMaximum), DateTimeKind.Local);
            }

            var clampedRange = NormalizeVelocityChartRange(start, end);
            ApplyVelocityChartView(clampedRange.start, clampedRange.end);
            ApplyDsnChartView(clampedRange.start, clampedRange.end);
            ApplyTemperatureChartView(clampedRange.start, clampedRange.end);
        }

        /// <summary>
        /// Works like the DSN handler, but is also skipped while updatingVelocityChartView is set.
        /// It calls SuppressVelocitySelectionPopupForZoomGesture before handling the range.
        /// </summary>
        void ChartVlist_AxisViewChanged(object sender, ViewEventArgs e) {
            if (updatingVelocityChartView || syncingSharedTimeAxisView || e == null || e.Axis?.AxisName != AxisName.X) {
                return;
            }

            SuppressVelocitySelectionPopupForZoomGesture();

            DateTime? start = null;
            DateTime? end = null;
            var axis = e.Axis;
            if (!double.IsNaN(axis.ScaleView.ViewMinimum) &&
                !double.IsNaN(axis.ScaleView.ViewMaximum) &&
                axis.ScaleView.ViewMaximum > axis.ScaleView.ViewMinimum) {
                start = DateTime.SpecifyKind(DateTime.FromOADate(axis.ScaleView.ViewMinimum), DateTimeKind.Local);
                end = DateTime.SpecifyKind(DateTime.FromOADate(axis.ScaleView.ViewMaximum), DateTimeKind.Local);
            }

            var clampedRange = NormalizeVelocityChartRange(start, end);
            ApplyVelocityChartView(clampedRange.start, clampedRange.end);
            ApplyDsnChartView(clampedRange.start, clampedRange.end);
            ApplyTemperatureChartView(clampedRange.start, clampedRange.end);
        }

        /// <summary>
        /// Same flow as the velocity handler, but guarded by updatingTemperatureChartView instead.
        /// </summary>
        void ChartPT1list_AxisViewChanged(object sender, ViewEventArgs e) {
            if (updatingTemperatureChartView || syncingSharedTimeAxisView || e == null || e.Axis?.AxisName != AxisName.X) {
                return;
            }

            DateTime? start = null;
            DateTime? end = null;
            var axis = e.Axis;
            if (!double.IsNaN(axis.ScaleView.ViewMinimum) &&
                !double.IsNaN(axis.ScaleView.ViewMaximum) &&
                axis.ScaleView.ViewMaximum > axis.ScaleView.ViewMinimum) {
                start = DateTime.SpecifyKind(DateTime.FromOADate(axis.ScaleView.ViewMinimum), DateTimeKind.Local);
                end = DateTime.SpecifyKind(DateTime.FromOADate(axis.ScaleView.ViewMaximum), DateTimeKind.Local);
            }

            var clampedRange = NormalizeVelocityChartRange(start, end);
            ApplyVelocityChartView(clampedRange.start, clampedRange.end);
            ApplyDsnChartView(clampedRange.start, clampedRange.end);
            ApplyTemperatureChartView(clampedRange.start, clampedRange.end);
        }

        /// <summary>
        /// Null bounds ask each chart for its unzoomed view. The combo boxes go back to their
        /// null-date item. The two reset methods below do exactly the same thing.
        /// </summary>
        void ResetVelocityChartZoom() {
            HideVelocitySelectionPopup();
            SelectChartDateZoomItem((DateTime?)null);
            ApplyVelocityChartView(null, null);
            ApplyDsnChartView(null, null);
            ApplyTemperatureChartView(null, null);
        }

        void ResetDsnChartZoom() {
            HideVelocitySelectionPopup();
            SelectChartDateZoomItem((DateTime?)null);
            ApplyVelocityChartView(null, null);
            ApplyDsnChartView(null, null);
            ApplyTemperatureChartView(null, null);
        }

        void ResetTemperatureChartZoom() {
            HideVelocitySelectionPopup();
            SelectChartDateZoomItem((DateTime?)null);
            ApplyVelocityChartView(null, null);
            ApplyDsnChartView(null, null);
            ApplyTemperatureChartView(null, null);
        }

        /// <summary>
        /// Builds the window from local midnight to the next midnight and then trims it to the
        /// combined data bounds. For example, data from 08:00 on day D to 17:00 on day D+1 gives
        /// 08:00 to 24:00 for day D.
        /// </summary>
        void ZoomSharedChartsToDate(DateTime date) {
            DateTime rangeStart = date.Date;
            DateTime rangeEnd = rangeStart.AddDays(1);
            if (TryGetCombinedChartDataBounds(out DateTime dataStart, out DateTime dataEnd)) {
                if (rangeStart < dataStart) {
                    rangeStart = dataStart;
                }

                if (rangeEnd > dataEnd) {
                    rangeEnd = dataEnd;
                }
            }

            // If trimming leaves an empty or inverted window, because the day has no data inside
            // the bounds, the full calendar day is used instead.
            if (rangeEnd <= rangeStart) {
                rangeStart = date.Date;
                rangeEnd = rangeStart.AddDays(1);
            }

            ApplyVelocityChartView(rangeStart, rangeEnd);
            ApplyDsnChartView(rangeStart, rangeEnd);
            ApplyTemperatureChartView(rangeStart, rangeEnd);
        }

        /// <summary>
        /// Rebuilds the three combo boxes from the current sample data. The previous day selection
        /// is kept only if that day still has samples; otherwise it falls back to null.
        /// </summary>
        void UpdateChartDateZoomSelectors() {
            var dates = GetAvailableChartDates();
            DateTime? preservedDate = selectedChartDateZoomDate != null && dates.Contains(selectedChartDateZoomDate.Value.Date)
                ? selectedChartDateZoomDate.Value.Date
                : (DateTime?)null;

            // The flag stops SelectedIndexChanged from zooming while items are replaced.
            // try/finally clears the flag even if filling a combo box throws.
            updatingChartDateZoomSelectors = true;
            try {
                UpdateChartDateZoomSelector(velocityDateZoomComboBox, dates, preservedDate);
                UpdateChartDateZoomSelector(dsnDateZoomComboBox, dates, preservedDate);
                UpdateChartDateZoomSelector(temperatureDateZoomComboBox, dates, preservedDate);
            }
            finally {
                updatingChartDateZoomSelectors = false;
            }

            selectedChartDateZoomDate = preservedDate;
        }

        /// <summary>
        /// Index 0 is always the null-date reset entry, followed by one entry per day in ascending
        /// order. With no dates the box holds only the reset entry and is disabled.
        /// </summary>
        void UpdateChartDateZoomSelector(ComboBox comboBox, IReadOnlyList<DateTime> dates, DateTime? selectedDate) {
            if (comboBox == null || comboBox.IsDisposed) {
                return;
            }

            comboBox.BeginUpdate();
            try {
                comboBox.Items.Clear();
                comboBox.Items.Add(new ChartDateZoomItem(null));
                foreach (var date in dates) {
                    comboBox.Items.Add(new ChartDateZoomItem(date));
                }

                comboBox.Enabled = dates.Count > 0;
                SelectChartDateZoomItem(comboBox, selectedDate);
            }
            finally {
                comboBox.EndUpdate();
            }
        }

        /// <summary>
        /// Stores the value trimmed to its calendar day, so later comparisons with combo box items
        /// match on the day only.
        /// </summary>
        void SelectChartDateZoomItem(DateTime? selectedDate) {
            selectedChartDateZoomDate = selectedDate?.Date;
            updatingChartDateZoomSelectors = true;
            try {
                SelectChartDateZoomItem(velocityDateZoomComboBox, selectedChartDateZoomDate);
                SelectChartDateZoomItem(dsnDateZoomComboBox, selectedChartDateZoomDate);
                SelectChartDateZoomItem(temperatureDateZoomComboBox, selectedChartDateZoomDate);
            }
            finally {
                updatingChartDateZoomSelectors = false;
            }
        }

        /// <summary>
        /// Null matches only the reset entry, and a date matches the item with the same calendar
        /// day. The ReferenceEquals check avoids setting SelectedItem again when it is already
        /// right.
        /// </summary>
        void SelectChartDateZoomItem(ComboBox comboBox, DateTime? selectedDate) {
            if (comboBox == null || comboBox.IsDisposed || comboBox.Items.Count == 0) {
                return;
            }

            // If no item matches, for example a day that is no longer in the list, the selection
            // falls back to the reset entry at index 0.
            ChartDateZoomItem selectedItem = comboBox.Items[0] as ChartDateZoomItem;
            foreach (var item in comboBox.Items.OfType<ChartDateZoomItem>()) {
                if (item.Date.HasValue != selectedDate.HasValue) {
                    continue;
                }

                if (item.Date.HasValue && item.Date.Value.Date != selectedDate.Value.Date) {
                    continue;
                }

                selectedItem = item;
                break;
            }

            if (!ReferenceEquals(comboBox.SelectedItem, selectedItem)) {
                comboBox.SelectedItem = selectedItem;
            }
        }

        /// <summary>
        /// The SortedSet both removes duplicate days and sorts them. A null velocity or DSN list
        /// counts as empty, and samples whose timestamps cannot be converted add nothing.
        /// </summary>
        List<DateTime> GetAvailableChartDates() {
            var dates = new SortedSet<DateTime>();
            foreach (var sample in VxPosList ?? new List<VxPos>()) {
                AddChartSampleDate(dates, sample.timestamp);
            }

            foreach (var sample in DSNlist ?? new List<DSNEntry>()) {
                AddChartSampleDate(dates, sample.timestamp);
            }

            foreach (var sample in GetTemperatureChartSamples()) {
                AddChartSampleDate(dates, sample.timestamp);
            }

            return dates.ToList();
        }

        void AddChartSampleDate(SortedSet<DateTime> dates, ulong timestamp) {
            if (TryConvertTimestampToLocalDateTime(timestamp, out var dateTime)) {
                dates.Add(dateTime.Date);
            }
        }

        /// <summary>
        /// Finds the earliest and latest local times across velocity, DSN and temperature samples.
        /// It returns false, with both outputs set to DateTime.MinValue, only when no sample
        /// timestamp could be converted.
        /// </summary>
        bool TryGetCombinedChartDataBounds(out DateTime dataStart, out DateTime dataEnd) {
            DateTime? first = null;
            DateTime? last = null;
            AddChartDataBounds(VxPosList?.Select(sample => sample.timestamp), ref first, ref last);
            AddChartDataBounds(DSNlist?.Select(sample => sample.timestamp), ref first, ref last);
            AddChartDataBounds(GetTemperatureChartSamples().Select(sample => sample.timestamp), ref first, ref last);

            if (first == null || last == null) {
                dataStart = DateTime.MinValue;
                dataEnd = DateTime.MinValue;
                return false;
            }

            dataStart = first.Value;
            dataEnd = last.Value;
            EnsureNonZeroChartTimeRange(ref dataStart, ref dataEnd);
            return true;
        }

        /// <summary>
        /// Same as the combined bounds, but uses only the velocity samples.
        /// </summary>
        bool TryGetVelocityChartDataBounds(out DateTime dataStart, out DateTime dataEnd) {
            DateTime? first = null;
            DateTime? last = null;
            AddChartDataBounds(VxPosList?.Select(sample => sample.timestamp), ref first, ref last);

            if (first == null || last == null) {
                dataStart = DateTime.MinValue;
                dataEnd = DateTime.MinValue;
                return false;
            }

            dataStart = first.Value;
            dataEnd = last.Value;
            EnsureNonZeroChartTimeRange(ref dataStart, ref dataEnd);
            return true;
        }

        /// <summary>
        /// Velocity bounds win whenever there is a velocity sample, so DSN or temperature data
        /// outside that span falls outside the shared axis. The combined bounds are used only when
        /// there are no velocity samples.
        /// </summary>
        bool TryGetSharedChartTimeBounds(out DateTime dataStart, out DateTime dataEnd) {
            if (TryGetVelocityChartDataBounds(out dataStart, out dataEnd)) {
                return true;
            }

            return TryGetCombinedChartDataBounds(out dataStart, out dataEnd);
        }

        /// <summary>
        /// Sets fixed X-axis limits as OLE Automation dates. On false the axis limits are left
        /// unchanged.
        /// </summary>
        bool ApplySharedChartTimeAxisBounds(ChartArea chartArea) {
            if (chartArea == null) {
                return false;
            }

            if (!TryGetSharedChartTimeBounds(out DateTime dataStart, out DateTime dataEnd)) {
                return false;
            }

            chartArea.AxisX.Minimum = dataStart.ToOADate();
            chartArea.AxisX.Maximum = dataEnd.ToOADate();
            chartArea.AxisX.IntervalType = DateTimeIntervalType.Auto;
            return true;
        }

        /// <summary>
        /// Widens a zero-length range by 5 s on each side. For example, a single sample at 12:00:00
        /// gives 11:59:55 to 12:00:05, so the axis minimum stays below its maximum.
        /// </summary>
        void EnsureNonZeroChartTimeRange(ref DateTime dataStart, ref DateTime dataEnd) {
            if (dataEnd > dataStart) {
                return;
            }

            dataStart = dataStart.AddSeconds(-5);
            dataEnd = dataEnd.AddSeconds(5);
        }

        /// <summary>
        /// first and last are passed by ref so several sources can add to one running minimum and
        /// maximum. A null source adds nothing, and unconvertible timestamps are skipped.
        /// </summary>
        void AddChartDataBounds(IEnumerable<ulong> timestamps, ref DateTime? first, ref DateTime? last) {
            if (timestamps == null) {
                return;
            }

            foreach (var timestamp in timestamps) {
                if (!TryConvertTimestampToLocalDateTime(timestamp, out var dateTime)) {
                    continue;
                }

                if (first == null || dateTime < first.Value) {
                    first = dateTime;
                }

                if (last == null || dateTime > last.Value) {
                    last = dateTime;
                }
            }
        }

        /// <summary>
        /// Reads the value as milliseconds since the Unix epoch and converts it to local time.
        /// Values above long.MaxValue are rejected before the cast, which would otherwise wrap to a
        /// negative number. Values beyond DateTimeOffset's range make FromUnixTimeMilliseconds
        /// throw ArgumentOutOfRangeException, and this returns false. On failure the output is
        /// DateTime.MinValue.
        /// </summary>
        bool TryConvertTimestampToLocalDateTime(ulong timestamp, out DateTime localDateTime) {
            localDateTime = DateTime.MinValue;
            if (timestamp > long.MaxValue) {
                return false;
            }

            try {
                localDateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)timestamp).LocalDateTime;
                return true;
            }
            catch (ArgumentOutOfRangeException) {
                return false;
            }
        }

        private bool TryClampChartViewToAxis(ChartArea chartArea, DateTime viewStart, DateTime viewEnd, out DateTime clampedStart, out DateTime clampedEnd)
        {
            clampedStart = viewStart;
            clampedEnd = viewEnd;

            if (chartArea == null || viewEnd <= viewStart)
            {
                return false;
            }

            double startValue = viewStart.ToOADate();
            double endValue = viewEnd.ToOADate();

            double axisMinimum = chartArea.AxisX.Minimum;
            double axisMaximum = chartArea.AxisX.Maximum;
            if (!double.IsNaN(axisMinimum) && !double.IsNaN(axisMaximum) && axisMaximum > axisMinimum)
            {
                startValue = Math.Max(startValue, axisMinimum);
                endValue = Math.Min(endValue, axisMaximum);
            }

            if (endValue <= startValue)
            {
                return false;
            }

            clampedStart = DateTime.SpecifyKind(DateTime.FromOADate(startValue), DateTimeKind.Local);
            clampedEnd = DateTime.SpecifyKind(DateTime.FromOADate(endValue), DateTimeKind.Local);
            return true;
        }

        private void ApplyVelocityChartView(DateTime? viewStart, DateTime? viewEnd)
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

            ApplySharedChartTimeAxisBounds(chartArea);
            List<VxPos> orderedSamples = GetOrderedVelocitySamples();

            syncingSharedTimeAxisView = true;
            try
            {
                if (viewStart.HasValue && viewEnd.HasValue &&
                    TryClampChartViewToAxis(chartArea, viewStart.Value, viewEnd.Value, out DateTime clampedStart, out DateTime clampedEnd))
                {
                    updatingVelocityChartView = true;
                    try
                    {
                        chartArea.AxisX.ScaleView.Zoom(clampedStart.ToOADate(), clampedEnd.ToOADate());
                    }
                    finally
                    {
                        updatingVelocityChartView = false;
                    }

                    UpdateVelocityChartSeries(orderedSamples, clampedStart, clampedEnd);
                }
                else
                {
                    chartArea.AxisX.ScaleView.ZoomReset(0);
                    chartArea.CursorX.SetCursorPixelPosition(new PointF(0f, 0f), false);
                    UpdateVelocityChartSeries(orderedSamples, null, null);
                }
            }
            finally
            {
                syncingSharedTimeAxisView = false;
            }

            ChartVlist.Invalidate();
        }

        private void ApplyDsnChartView(DateTime? viewStart, DateTime? viewEnd)
        {
            if (ChartDSN == null || ChartDSN.IsDisposed)
            {
                return;
            }

            ChartArea chartArea = ChartDSN.ChartAreas.FirstOrDefault();
            if (chartArea == null)
            {
                return;
            }

            ApplySharedChartTimeAxisBounds(chartArea);
            List<DSNEntry> orderedSamples = GetOrderedDsnSamples();

            syncingSharedTimeAxisView = true;
            try
            {
                if (viewStart.HasValue && viewEnd.HasValue &&
                    TryClampChartViewToAxis(chartArea, viewStart.Value, viewEnd.Value, out DateTime clampedStart, out DateTime clampedEnd))
                {
                    chartArea.AxisX.ScaleView.Zoom(clampedStart.ToOADate(), clampedEnd.ToOADate());
                    UpdateDsnChartSeries(orderedSamples, clampedStart, clampedEnd);
                }
                else
                {
                    chartArea.AxisX.ScaleView.ZoomReset(0);
                    chartArea.CursorX.SetCursorPixelPosition(new PointF(0f, 0f), false);
                    UpdateDsnChartSeries(orderedSamples, null, null);
                }
            }
            finally
            {
                syncingSharedTimeAxisView = false;
            }

            ChartDSN.Invalidate();
        }

        private void ApplyTemperatureChartView(DateTime? viewStart, DateTime? viewEnd)
        {
            if (ChartPT1list == null || ChartPT1list.IsDisposed)
            {
                return;
            }

            ChartArea chartArea = ChartPT1list.ChartAreas.FirstOrDefault();
            if (chartArea == null)
            {
                return;
            }

            ApplySharedChartTimeAxisBounds(chartArea);

            syncingSharedTimeAxisView = true;
            try
            {
                if (viewStart.HasValue && viewEnd.HasValue &&
                    TryClampChartViewToAxis(chartArea, viewStart.Value, viewEnd.Value, out DateTime clampedStart, out DateTime clampedEnd))
                {
                    chartArea.AxisX.ScaleView.Zoom(clampedStart.ToOADate(), clampedEnd.ToOADate());
                }
                else
                {
                    chartArea.AxisX.ScaleView.ZoomReset(0);
                    chartArea.CursorX.SetCursorPixelPosition(new PointF(0f, 0f), false);
                }
            }
            finally
            {
                syncingSharedTimeAxisView = false;
            }

            ChartPT1list.Invalidate();
        }

        private void SyncDsnChartToVelocityBounds()
        {
            if (ChartVlist == null || ChartVlist.IsDisposed || ChartDSN == null || ChartDSN.IsDisposed)
            {
                return;
            }

            ChartArea velocityArea = ChartVlist.ChartAreas.FirstOrDefault();
            ChartArea dsnArea = ChartDSN.ChartAreas.FirstOrDefault();
            if (velocityArea == null || dsnArea == null)
            {
                return;
            }

            if (!ApplySharedChartTimeAxisBounds(dsnArea))
            {
                dsnArea.AxisX.Minimum = velocityArea.AxisX.Minimum;
                dsnArea.AxisX.Maximum = velocityArea.AxisX.Maximum;
            }

            if (!double.IsNaN(velocityArea.AxisX.ScaleView.ViewMinimum) &&
                !double.IsNaN(velocityArea.AxisX.ScaleView.ViewMaximum) &&
                velocityArea.AxisX.ScaleView.ViewMaximum > velocityArea.AxisX.ScaleView.ViewMinimum)
            {
                ApplyDsnChartView(
                    DateTime.SpecifyKind(DateTime.FromOADate(velocityArea.AxisX.ScaleView.ViewMinimum), DateTimeKind.Local),
                    DateTime.SpecifyKind(DateTime.FromOADate(velocityArea.AxisX.ScaleView.ViewMaximum), DateTimeKind.Local)
                );
            }
            else
            {
                ApplyDsnChartView(null, null);
            }
        }

        private void SyncTemperatureChartToVelocityBounds()
        {
            if (ChartVlist == null || ChartVlist.IsDisposed || ChartPT1list == null || ChartPT1list.IsDisposed)
            {
                return;
            }

            ChartArea velocityArea = ChartVlist.ChartAreas.FirstOrDefault();
            ChartArea temperatureArea = ChartPT1list.ChartAreas.FirstOrDefault();
            if (velocityArea == null || temperatureArea == null)
            {
                return;
            }

            if (!ApplySharedChartTimeAxisBounds(temperatureArea))
            {
                temperatureArea.AxisX.Minimum = velocityArea.AxisX.Minimum;
                temperatureArea.AxisX.Maximum = velocityArea.AxisX.Maximum;
            }

            if (!double.IsNaN(velocityArea.AxisX.ScaleView.ViewMinimum) &&
                !double.IsNaN(velocityArea.AxisX.ScaleView.ViewMaximum) &&
                velocityArea.AxisX.ScaleView.ViewMaximum > velocityArea.AxisX.ScaleView.ViewMinimum)
            {
                ApplyTemperatureChartView(
                    DateTime.SpecifyKind(DateTime.FromOADate(velocityArea.AxisX.ScaleView.ViewMinimum), DateTimeKind.Local),
                    DateTime.SpecifyKind(DateTime.FromOADate(velocityArea.AxisX.ScaleView.ViewMaximum), DateTimeKind.Local)
                );
            }
            else
            {
                ApplyTemperatureChartView(null, null);
            }
        }

        private (DateTime? start, DateTime? end) NormalizeVelocityChartRange(DateTime? viewStart, DateTime? viewEnd) {
            if (!viewStart.HasValue || !viewEnd.HasValue || viewEnd.Value <= viewStart.Value) {
                return (null, null);
            }

            var orderedSamples = GetOrderedVelocitySamples();
            if (!orderedSamples.Any()) {
                return (viewStart, viewEnd);
            }

            var minimumRange = GetMinimumVelocityZoomRange(orderedSamples);
            var normalizedStart = viewStart.Value;
            var normalizedEnd = viewEnd.Value;
            if (normalizedEnd - normalizedStart < minimumRange) {
                var center = normalizedStart + TimeSpan.FromTicks((normalizedEnd - normalizedStart).Ticks / 2);
                normalizedStart = center - TimeSpan.FromTicks(minimumRange.Ticks / 2);
                normalizedEnd = center + TimeSpan.FromTicks(minimumRange.Ticks / 2);

                var firstSample = DateTimeOffset.FromUnixTimeMilliseconds((long)orderedSamples.First().timestamp).LocalDateTime;
                var lastSample = DateTimeOffset.FromUnixTimeMilliseconds((long)orderedSamples.Last().timestamp).LocalDateTime;
                if (normalizedStart < firstSample) {
                    normalizedEnd = normalizedEnd.Add(firstSample - normalizedStart);
                    normalizedStart = firstSample;
                }
                if (normalizedEnd > lastSample) {
                    normalizedStart = normalizedStart.Add(lastSample - normalizedEnd);
                    normalizedEnd = lastSample;
                }
                if (normalizedStart < firstSample) {
                    normalizedStart = firstSample;
                }
            }

            return (normalizedStart, normalizedEnd);
        }
    }
}
