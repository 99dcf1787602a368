/*
 * Shows a popup for a sample picked on the velocity chart, zooms the map to that sample and keeps
 * the velocity, DSN and temperature charts on one shared time window. ShowVelocitySelectionPopup
 * stores the picked sample and its optional map position in fields. The click handler, the map
 * zoom and the marker code read those fields later, and a timer hides the popup. An X-axis view
 * change on any of the three charts is turned into local times, passed through
 * NormalizeVelocityChartRange and applied to all three charts. The three date combo boxes list
 * every local day found in the samples, and picking a day zooms all charts to it. The
 * updatingChartDateZoomSelectors flag keeps changes made in code from re-entering the combo
 * handler.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using GMap.NET.WindowsForms.ToolTips;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;



using System.Windows.Forms.DataVisualization.Charting;

using System.Security.Policy;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.Rendering;
using PdfSharp.Drawing;


namespace PelvaNix
{
	public partial class Form1 : Form
	{
		private void ShowVelocitySelectionPopup(Point chartPoint, VxPos selectedSample, bool hasMapPosition, GPSpos mapPosition)
		{
			// Initialization runs first so the controls can exist; if either one is still null,
			// nothing is shown.
			InitializeVelocitySelectionPopup();

			if (velocitySelectionPopupPanel == null ||
				velocitySelectionPopupLabel == null)
			{
				return;
			}

			// A timestamp that cannot be converted aborts here, before the stored selection is
			// touched, so the stored sample always has a valid time.
			if (!TryConvertTimestampToLocalDateTime(selectedSample.timestamp, out DateTime localDateTime))
			{
				return;
			}

			// These fields are read later by VelocitySelectionPopup_Click,
			// ZoomMapToVelocitySelection and ShowVelocitySelectionMapMarker.
			selectedVelocityPopupSample = selectedSample;
			selectedVelocityPopupMapPosition = mapPosition;
			hasSelectedVelocityPopupMapPosition = hasMapPosition;

			// N1 rounds the speed to one decimal, for example 12.345 gives 12.3; the decimal
			// separator follows the current culture.
			velocitySelectionPopupLabel.Text =
				$"Datum: {localDateTime:dd.MM.yyyy}\r\n" +
				$"Uhrzeit: {localDateTime:HH:mm:ss.fff}\r\n" +
				$"Velocity: {selectedSample.Velocity:N1} km/h";

			// The hand cursor marks the popup as clickable only when a map position exists, which
			// matches the check in VelocitySelectionPopup_Click.
			System.Windows.Forms.Cursor popupCursor = hasMapPosition
				? Cursors.Hand
				: Cursors.Default;

			velocitySelectionPopupPanel.Cursor = popupCursor;
			velocitySelectionPopupLabel.Cursor = popupCursor;
			velocitySelectionPopupPanel.Location = GetVelocitySelectionPopupLocation(chartPoint);
			velocitySelectionPopupPanel.Visible = true;
			velocitySelectionPopupPanel.BringToFront();

			// Stop followed by Start restarts the interval, so each new selection gets the full
			// display time before the Tick handler hides it.
			velocitySelectionPopupTimer?.Stop();
			velocitySelectionPopupTimer?.Start();
		}

		/// <summary>
		/// The result is in GraphTabVelocityList client coordinates; the chart point is converted
		/// through screen coordinates to get there.
		/// </summary>
		private Point GetVelocitySelectionPopupLocation(Point chartPoint)
		{
			if (GraphTabVelocityList == null ||
				ChartVlist == null ||
				velocitySelectionPopupPanel == null)
			{
				return Point.Empty;
			}

			Point screenPoint = ChartVlist.PointToScreen(chartPoint);
			Point clientPoint = GraphTabVelocityList.PointToClient(screenPoint);

			// The default spot is 12 px right of the point and above it by the panel height plus
			// 12; if that would end above the 4 px margin, the popup goes 18 px below the point
			// instead.
			int popupX = clientPoint.X + 12;
			int popupY = clientPoint.Y - velocitySelectionPopupPanel.Height - 12;
			if (popupY < 4)
			{
				popupY = clientPoint.Y + 18;
			}

			// Example: client width 400 and panel width 150 give maxX 246, so a popupX of 300
			// becomes 246. The outer Math.Max keeps the limit at 4 or more when the panel is wider
			// than the page.
			int maxX = Math.Max(
				4,
				GraphTabVelocityList.ClientSize.Width -
					velocitySelectionPopupPanel.Width -
					4);

			int maxY = Math.Max(
				4,
				GraphTabVelocityList.ClientSize.Height -
					velocitySelectionPopupPanel.Height -
					4);

			// Each coordinate is clamped into the range from 4 to its maximum.
			popupX = Math.Max(4, Math.Min(popupX, maxX));
			popupY = Math.Max(4, Math.Min(popupY, maxY));

			return new Point(popupX, popupY);
		}

		private void VelocitySelectionPopupTimer_Tick(
			object sender,
			EventArgs e)
		{
			HideVelocitySelectionPopup();
		}

		/// <summary>
		/// The timer is stopped here as well, so manual hides and timed hides both leave it idle.
		/// </summary>
		private void HideVelocitySelectionPopup()
		{
			velocitySelectionPopupTimer?.Stop();

			if (velocitySelectionPopupPanel != null)
			{
				velocitySelectionPopupPanel.Visible = false;
			}
		}

		private void VelocitySelectionPopup_Click(
			object sender,
			EventArgs e)
		{
			// Without a stored map position the click is ignored and the popup stays until the
			// timer hides it.
			if (!hasSelectedVelocityPopupMapPosition)
			{
				return;
			}

			HideVelocitySelectionPopup();
			ZoomMapToVelocitySelection();
		}

		private void ZoomMapToVelocitySelection()
		{
			if (gmap == null ||
				!hasSelectedVelocityPopupMapPosition)
			{
				return;
			}

			// The map is initialized before the tab switch and before the position and zoom are
			// set.
			InitializeMap();

			if (MainTabs != null &&
				tabPage2 != null)
			{
				MainTabs.SelectedTab = tabPage2;
			}

			PointLatLng selectedPoint = new PointLatLng(
				selectedVelocityPopupMapPosition.latpos,
				selectedVelocityPopupMapPosition.lonpos);

			gmap.Position = selectedPoint;

			// The zoom target 16 is clamped to the map's own limits; with MaxZoom 14, for example,
			// the zoom becomes 14.
			double targetZoom = 16.0;
			targetZoom = Math.Max(
				gmap.MinZoom,
				Math.Min(gmap.MaxZoom, targetZoom));

			gmap.Zoom = targetZoom;
			// The marker is added before Refresh so it appears in the same redraw.
			ShowVelocitySelectionMapMarker();
			gmap.Refresh();
		}

		private void ShowVelocitySelectionMapMarker()
		{
			if (gmap == null ||
				!hasSelectedVelocityPopupMapPosition)
			{
				return;
			}

			// The previous selection overlay is removed first, so this method keeps at most one
			// selection overlay on the map.
			if (velocitySelectionOverlay != null)
			{
				gmap.Overlays.Remove(velocitySelectionOverlay);
				velocitySelectionOverlay = null;
			}

			// The stored sample already converted in ShowVelocitySelectionPopup, so the result is
			// not checked here.
			TryConvertTimestampToLocalDateTime(
				selectedVelocityPopupSample.timestamp,
				out DateTime localDateTime);

			GMarkerGoogle selectedMarker = new GMarkerGoogle(
				new PointLatLng(
					selectedVelocityPopupMapPosition.latpos,
					selectedVelocityPopupMapPosition.lonpos),
				GMarkerGoogleType.blue_dot);

			selectedMarker.ToolTipText =
				$"Datum: {localDateTime:dd.MM.yyyy}\r\n" +
				$"Uhrzeit: {localDateTime:HH:mm:ss.fff}\r\n" +
				$"Velocity: {selectedVelocityPopupSample.Velocity:N1} km/h";
			// Always mode keeps the tooltip visible without hovering over the marker.
			selectedMarker.ToolTipMode = MarkerTooltipMode.Always;

			velocitySelectionOverlay = new GMapOverlay("velocity-selection");
			velocitySelectionOverlay.Markers.Add(selectedMarker);
			gmap.Overlays.Add(velocitySelectionOverlay);
		}

		private void ChartDateZoomComboBox_SelectedIndexChanged(
			object sender,
			EventArgs e)
		{
			// Selection changes made in code during selector updates are ignored here.
			if (updatingChartDateZoomSelectors)
			{
				return;
			}

			if (!(sender is ComboBox comboBox) ||
				!(comboBox.SelectedItem is ChartDateZoomItem selectedDateItem))
			{
				return;
			}

			selectedChartDateZoomDate = selectedDateItem.Date;
			// SelectChartDateZoomItem sets the guard flag itself, so updating the other two combo
			// boxes does not call back into this handler.
			SelectChartDateZoomItem(selectedDateItem.Date);

			if (selectedDateItem.Date.HasValue)
			{
				// The entry without a date stands for the whole range and resets the zoom; any
				// other entry zooms to its day.
				ZoomSharedChartsToDate(selectedDateItem.Date.Value);
			}
			else
			{
				ResetVelocityChartZoom();
			}
		}

		private void ChartDSN_AxisViewChanged(
			object sender,
			ViewEventArgs e)
		{
			// Only X-axis changes are handled, and only while syncingSharedTimeAxisView is not
			// set.
			if (syncingSharedTimeAxisView ||
				e?.Axis?.AxisName != AxisName.X)
			{
				return;
			}

			DateTime? sourceMinTime = null;
			DateTime? sourceMaxTime = null;
			// A NaN view or one where the maximum is not above the minimum leaves both times null,
			// the same arguments a reset uses. The values are OLE automation dates, so 45000.5 is
			// noon of day 45000, and they are marked Local to match the local times written by
			// ApplySharedChartTimeAxisBounds.
			if (!double.IsNaN(e.Axis.ScaleView.ViewMinimum) &&
				!double.IsNaN(e.Axis.ScaleView.ViewMaximum) &&
				e.Axis.ScaleView.ViewMaximum > e.Axis.ScaleView.ViewMinimum)
			{
				sourceMinTime = DateTime.SpecifyKind(
					DateTime.FromOADate(e.Axis.ScaleView.ViewMinimum),
					DateTimeKind.Local);
				sourceMaxTime = DateTime.SpecifyKind(
					DateTime.FromOADate(e.Axis.ScaleView.ViewMaximum),
					DateTimeKind.Local);
			}

			var normalizedRange = NormalizeVelocityChartRange(
				sourceMinTime,
				sourceMaxTime);
			// The same range goes to all three charts, the source chart included, so every axis
			// ends on identical limits.
			ApplyVelocityChartView(normalizedRange.minTime, normalizedRange.maxTime);
			ApplyDsnChartView(normalizedRange.minTime, normalizedRange.maxTime);
			ApplyTemperatureChartView(normalizedRange.minTime, normalizedRange.maxTime);
		}

		private void ChartVlist_AxisViewChanged(
			object sender,
			ViewEventArgs e)
		{
			// Besides the shared flag, this handler also returns while updatingVelocityChartView
			// is set.
			if (updatingVelocityChartView ||
				syncingSharedTimeAxisView ||
				e?.Axis?.AxisName != AxisName.X)
			{
				return;
			}

			// This call comes before the range is applied to the charts.
			SuppressVelocitySelectionPopupForZoomGesture();

			DateTime? selectedMinTime = null;
			DateTime? selectedMaxTime = null;
			if (!double.IsNaN(e.Axis.ScaleView.ViewMinimum) &&
				!double.IsNaN(e.Axis.ScaleView.ViewMaximum) &&
				e.Axis.ScaleView.ViewMaximum > e.Axis.ScaleView.ViewMinimum)
			{
				selectedMinTime = DateTime.SpecifyKind(
					DateTime.FromOADate(e.Axis.ScaleView.ViewMinimum),
					DateTimeKind.Local);
				selectedMaxTime = DateTime.SpecifyKind(
					DateTime.FromOADate(e.Axis.ScaleView.ViewMaximum),
					DateTimeKind.Local);
			}

			var normalizedRange = NormalizeVelocityChartRange(
				selectedMinTime,
				selectedMaxTime);
			ApplyVelocityChartView(normalizedRange.minTime, normalizedRange.maxTime);
			ApplyDsnChartView(normalizedRange.minTime, normalizedRange.maxTime);
			ApplyTemperatureChartView(normalizedRange.minTime, normalizedRange.maxTime);
		}

		private void ChartPT1list_AxisViewChanged(
			object sender,
			ViewEventArgs e)
		{
			// Same flow as the DSN handler, started from the temperature chart.
			if (syncingSharedTimeAxisView ||
				e?.Axis?.AxisName != AxisName.X)
			{
				return;
			}

			DateTime? sourceMinTime = null;
			DateTime? sourceMaxTime = null;
			if (!double.IsNaN(e.Axis.ScaleView.ViewMinimum) &&
				!double.IsNaN(e.Axis.ScaleView.ViewMaximum) &&
				e.Axis.ScaleView.ViewMaximum > e.Axis.ScaleView.ViewMinimum)
			{
				sourceMinTime = DateTime.SpecifyKind(
					DateTime.FromOADate(e.Axis.ScaleView.ViewMinimum),
					DateTimeKind.Local);
				sourceMaxTime = DateTime.SpecifyKind(
					DateTime.FromOADate(e.Axis.ScaleView.ViewMaximum),
					DateTimeKind.Local);
			}

			var normalizedRange = NormalizeVelocityChartRange(
				sourceMinTime,
				sourceMaxTime);
			ApplyVelocityChartView(normalizedRange.minTime, normalizedRange.maxTime);
			ApplyDsnChartView(normalizedRange.minTime, normalizedRange.maxTime);
			ApplyTemperatureChartView(normalizedRange.minTime, normalizedRange.maxTime);
		}

		private void ResetVelocityChartZoom()
		{
			// The order is to hide the popup, select the entry without a date in all combo boxes,
			// and then clear each chart view with null limits.
			HideVelocitySelectionPopup();
			SelectChartDateZoomItem(null);
			ApplyVelocityChartView(null, null);
			ApplyDsnChartView(null, null);
			ApplyTemperatureChartView(null, null);
		}

		/// <summary>
		/// DSN and temperature share one time window with the velocity chart, so their resets are
		/// the velocity reset.
		/// </summary>
		private void ResetDsnChartZoom()
			=> ResetVelocityChartZoom();  // gleicher Reset

		private void ResetTemperatureChartZoom()
			=> ResetVelocityChartZoom();  // gleicher Reset

		private void ZoomSharedChartsToDate(DateTime date)
		{
			// Example: 14:30 on some day gives the window from 00:00 that day to 00:00 the next.
			// If the combined data runs from 08:00 to 17:00 that day, the window becomes 08:00 to
			// 17:00.
			DateTime selectedMinTime = date.Date;
			DateTime selectedMaxTime = selectedMinTime.AddDays(1);

			if (TryGetCombinedChartDataBounds(
				out DateTime dataStart,
				out DateTime dataEnd))
			{
				if (selectedMinTime < dataStart)
				{
					selectedMinTime = dataStart;
				}

				if (selectedMaxTime > dataEnd)
				{
					selectedMaxTime = dataEnd;
				}
			}

			// When clipping leaves no span, because the day lies outside the data, the window goes
			// back to the full day.
			if (selectedMaxTime <= selectedMinTime)
			{
				selectedMinTime = date.Date;
				selectedMaxTime = selectedMinTime.AddDays(1);
			}

			ApplyVelocityChartView(selectedMinTime, selectedMaxTime);
			ApplyDsnChartView(selectedMinTime, selectedMaxTime);
			ApplyTemperatureChartView(selectedMinTime, selectedMaxTime);
		}

		private void UpdateChartDateZoomSelectors()
		{
			List<DateTime> availableDates = GetAvailableChartDates();

			// The previous selection is kept only if its day is still among the available dates;
			// otherwise it becomes null.
			DateTime? availableSelectedDate =
				selectedChartDateZoomDate.HasValue &&
				availableDates.Contains(selectedChartDateZoomDate.Value.Date)
					? selectedChartDateZoomDate.Value.Date
					: (DateTime?)null;

			// The try/finally clears the flag even if filling a combo box throws.
			updatingChartDateZoomSelectors = true;
			try
			{
				UpdateChartDateZoomSelector(
					velocityDateZoomComboBox,
					availableDates,
					availableSelectedDate);
				UpdateChartDateZoomSelector(
					dsnDateZoomComboBox,
					availableDates,
					availableSelectedDate);
				UpdateChartDateZoomSelector(
					temperatureDateZoomComboBox,
					availableDates,
					availableSelectedDate);
			}
			finally
			{
				updatingChartDateZoomSelectors = false;
			}

			selectedChartDateZoomDate = availableSelectedDate;
		}

		private void UpdateChartDateZoomSelector(
			ComboBox comboBox,
			IReadOnlyList<DateTime> dates,
			DateTime? selectedDate)
		{
			if (comboBox == null || comboBox.IsDisposed)
			{
				return;
			}

			// Items are rebuilt inside BeginUpdate and EndUpdate, with the entry without a date
			// always at index 0 and the days after it.
			comboBox.BeginUpdate();
			try
			{
				comboBox.Items.Clear();
				comboBox.Items.Add(new ChartDateZoomItem(null));
				foreach (DateTime date in dates)
				{
					comboBox.Items.Add(new ChartDateZoomItem(date));
				}

				// With no dates the box is disabled, but it still holds the entry without a date.
				comboBox.Enabled = dates.Count > 0;
				SelectChartDateZoomItem(comboBox, selectedDate);
			}
			finally
			{
				comboBox.EndUpdate();
			}
		}

		private void SelectChartDateZoomItem(DateTime? selectedDate)
		{
			// Only the date part is stored, so time of day never affects which entry matches.
			selectedChartDateZoomDate = selectedDate?.Date;

			updatingChartDateZoomSelectors = true;
			try
			{
				SelectChartDateZoomItem(
					velocityDateZoomComboBox,
					selectedChartDateZoomDate);
				SelectChartDateZoomItem(
					dsnDateZoomComboBox,
					selectedChartDateZoomDate);
				SelectChartDateZoomItem(
					temperatureDateZoomComboBox,
					selectedChartDateZoomDate);
			}
			finally
			{
				updatingChartDateZoomSelectors = false;
			}
		}

		private void SelectChartDateZoomItem(
			ComboBox comboBox,
			DateTime? selectedDate)
		{
			if (comboBox == null ||
				comboBox.IsDisposed ||
				comboBox.Items.Count == 0)
			{
				return;
			}

			// The fallback is the first item, which in lists built by UpdateChartDateZoomSelector
			// is the entry without a date.
			ChartDateZoomItem itemToSelect =
				comboBox.Items[0] as ChartDateZoomItem;

			foreach (ChartDateZoomItem item in comboBox.Items.OfType<ChartDateZoomItem>())
			{
				// Both sides must agree on having a value. When both are null the second part is
				// true at once, and otherwise both have values, so selectedDate.Value is never
				// read on null.
				if (item.Date.HasValue == selectedDate.HasValue &&
					(!item.Date.HasValue ||
						item.Date.Value.Date == selectedDate.Value.Date))
				{
					itemToSelect = item;
					break;
				}
			}

			// The item is set only when it differs, which avoids raising SelectedIndexChanged for
			// no change.
			if (comboBox.SelectedItem != itemToSelect)
			{
				comboBox.SelectedItem = itemToSelect;
			}
		}

		private List<DateTime> GetAvailableChartDates()
		{
			// The SortedSet drops repeated days and keeps them in ascending order across all three
			// sample lists; a null list counts as empty.
			SortedSet<DateTime> dates = new SortedSet<DateTime>();

			foreach (VxPos velocitySample in
				VxPosList ?? new List<VxPos>())
			{
				AddChartSampleDate(
					dates,
					velocitySample.timestamp);
			}

			foreach (DSNEntry dsnSample in
				DSNlist ?? new List<DSNEntry>())
			{
				AddChartSampleDate(
					dates,
					dsnSample.timestamp);
			}

			foreach (PT1xpos temperatureSample in
				GetOrderedTemperatureSamples())
			{
				AddChartSampleDate(
					dates,
					temperatureSample.timestamp);
			}

			return dates.ToList();
		}

		private void AddChartSampleDate(
			SortedSet<DateTime> dates,
			ulong timestamp)
		{
			if (TryConvertTimestampToLocalDateTime(
				timestamp,
				out DateTime localDateTime))
			{
				// Timestamps that cannot be converted are skipped without error.
				dates.Add(localDateTime.Date);
			}
		}

		private bool TryGetCombinedChartDataBounds(
			out DateTime dataStart,
			out DateTime dataEnd)
		{
			DateTime? combinedChartDataStart = null;
			DateTime? combinedChartDataEnd = null;

			AddChartDataBounds(
				VxPosList?
					.Select(sample => sample.timestamp),
				ref combinedChartDataStart,
				ref combinedChartDataEnd);

			AddChartDataBounds(
				DSNlist?
					.Select(sample => sample.timestamp),
				ref combinedChartDataStart,
				ref combinedChartDataEnd);

			AddChartDataBounds(
				GetOrderedTemperatureSamples()
					.Select(sample => sample.timestamp),
				ref combinedChartDataStart,
				ref combinedChartDataEnd);

			// When no timestamp converts, the method returns false with both outputs set to
			// DateTime.MinValue.
			if (!combinedChartDataStart.HasValue ||
				!combinedChartDataEnd.HasValue)
			{
				dataStart = DateTime.MinValue;
				dataEnd = DateTime.MinValue;
				return false;
			}

			dataStart = combinedChartDataStart.Value;
			dataEnd = combinedChartDataEnd.Value;
			// A single instant is widened into a range; see EnsureNonZeroChartTimeRange.
			EnsureNonZeroChartTimeRange(ref dataStart, ref dataEnd);

			return true;
		}

		private bool TryGetVelocityChartDataBounds(
			out DateTime dataStart,
			out DateTime dataEnd)
		{
			DateTime? velocityDataStart = null;
			DateTime? velocityDataEnd = null;

			AddChartDataBounds(
				VxPosList?
					.Select(sample => sample.timestamp),
				ref velocityDataStart,
				ref velocityDataEnd);

			if (!velocityDataStart.HasValue ||
				!velocityDataEnd.HasValue)
			{
				dataStart = DateTime.MinValue;
				dataEnd = DateTime.MinValue;
				return false;
			}

			dataStart = velocityDataStart.Value;
			dataEnd = velocityDataEnd.Value;
			EnsureNonZeroChartTimeRange(ref dataStart, ref dataEnd);

			return true;
		}

		private bool TryGetSharedChartTimeBounds(
			out DateTime dataStart,
			out DateTime dataEnd)
		{
			// Velocity bounds take priority; the combined bounds are used only when no velocity
			// sample converts.
			if (TryGetVelocityChartDataBounds(out dataStart, out dataEnd))
			{
				return true;
			}

			return TryGetCombinedChartDataBounds(out dataStart, out dataEnd);
		}

		/// <summary>
		/// The axis limits are written as OLE automation dates. It returns false and leaves the
		/// axis as it was when there is no area or no data.
		/// </summary>
		private bool ApplySharedChartTimeAxisBounds(
			ChartArea chartArea)
		{
			if (chartArea == null)
			{
				return false;
			}

			if (!TryGetSharedChartTimeBounds(
				out DateTime dataStart,
				out DateTime dataEnd))
			{
				return false;
			}

			chartArea.AxisX.Minimum = dataStart.ToOADate();
			chartArea.AxisX.Maximum = dataEnd.ToOADate();
			chartArea.AxisX.IntervalType = DateTimeIntervalType.Auto;

			return true;
		}

		private void EnsureNonZeroChartTimeRange(
			ref DateTime dataStart,
			ref DateTime dataEnd)
		{
			// A range is widened only when end is not after start. Example: one sample at 10:00:00
			// gives 09:59:55 to 10:00:05, ten seconds.
			if (dataEnd > dataStart)
			{
				return;
			}

			dataStart = dataStart.AddSeconds(-5);
			dataEnd = dataEnd.AddSeconds(5);
		}

		/// <summary>
		/// The first and last bounds are a running minimum and maximum passed by ref, so calls on
		/// several sources add up. A null sequence leaves them unchanged.
		/// </summary>
		private void AddChartDataBounds(
			IEnumerable<ulong> timestamps,
			ref DateTime? first,
			ref DateTime? last)
		{
			if (timestamps == null)
			{
				return;
			}

			foreach (ulong timestamp in timestamps)
			{
				if (!TryConvertTimestampToLocalDateTime(
					timestamp,
					out DateTime localDateTime))
				{
					continue;
				}

				if (!first.HasValue || localDateTime < first.Value)
				{
					first = localDateTime;
				}

				if (!last.HasValue || localDateTime > last.Value)
				{
					last = localDateTime;
				}
			}
		}

		private bool TryConvertTimestampToLocalDateTime(
			ulong timestamp,
			out DateTime localDateTime)
		{
			// The out value is DateTime.MinValue on every failure path.
			localDateTime = DateTime.MinValue;

			// Values above long.MaxValue are rejected here, since the cast to long would wrap them
			// to negative numbers.
			if (timestamp > long.MaxValue)
			{
				return false;
			}

			try
			{
				// The timestamp counts milliseconds since the Unix epoch in UTC and is turned into
				// local time. FromUnixTimeMilliseconds throws ArgumentOutOfRangeException for
				// values outside the DateTimeOffset range, and that case returns false.
				localDateTime = DateTimeOffset
					.FromUnixTimeMilliseconds((long)timestamp)
					.LocalDateTime;
				return true;
			}
			catch (ArgumentOutOfRangeException)
			{
				return false;
			}
		}

	}
}
