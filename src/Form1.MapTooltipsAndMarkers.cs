/*
 * Turns recorded GPS positions and sensor samples into map behaviour: hover tooltips for routes,
 * route colour scaling, and the power-on, set and hourly markers. When the pointer moves over a
 * route, the mouse handlers save the pointer location and throttle lookups. The tooltip code then
 * finds the nearest GPS position through a grid index of map cells. It uses that position's
 * timestamp to binary-search the velocity, acceleration and temperature lists.
 * BuildMapTooltipSpatialIndex must run over the same positions held in mapTooltipPositions before
 * any lookup, and every sample list must be sorted by ascending timestamp. All marker methods add
 * to one shared overlay that EnsureMapMarkersOverlay creates on first use.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using Xml = System.Xml;
using MigraDocDocument = MigraDoc.DocumentObjectModel.Document;
using PdfSharpFontResolver = PdfSharp.Fonts.IFontResolver;
using Color = System.Drawing.Color;
using PdfSharpFontStyleInfo = PdfSharp.Fonts.FontResolverInfo;
using NativeFormBorderStyle = System.Windows.Forms.FormBorderStyle;
using NativeOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using NativeSaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Finds the sample nearest to timestamp and projects it to a double. On failure the value
        /// is 0. When a sample is found, value is assigned even if it is NaN or infinite; only the
        /// return value reports that it can't be used.
        /// </summary>
        private bool TryFindNearestSampleValue<TSample>(
            IList<TSample> samples,
            ulong timestamp,
            Func<TSample, ulong> timestampSelector,
            Func<TSample, double> valueSelector,
            out double value)
        {
            value = 0.0;
            if (valueSelector == null)
            {
                return false;
            }

            TSample sample;
            // Fails when the list is empty or the timestamp lies outside the recorded range, so
            // there is no extrapolation at either end.
            if (!TryFindNearestSample(samples, timestamp, timestampSelector, out sample))
            {
                return false;
            }

            value = valueSelector(sample);
            return IsValidMapRouteValue(value);
        }

        /// <summary>
        /// Binary search over samples sorted by ascending timestamp. An exact hit returns at once;
        /// otherwise the nearer of the two neighbours around the insertion point is chosen.
        /// Timestamps before the first sample or after the last one return false rather than
        /// clamping to an end sample.
        /// </summary>
        private bool TryFindNearestSample<TSample>(
            IList<TSample> samples,
            ulong timestamp,
            Func<TSample, ulong> timestampSelector,
            out TSample sample)
        {
            sample = default(TSample);
            if (samples == null || samples.Count == 0 || timestampSelector == null)
            {
                return false;
            }

            ulong firstTimestamp = timestampSelector(samples[0]);
            ulong lastTimestamp = timestampSelector(samples[samples.Count - 1]);
            // With the timestamp inside [first, last], a missed search leaves low between 1 and
            // Count - 1, so both neighbours exist.
            if (timestamp < firstTimestamp || timestamp > lastTimestamp)
            {
                return false;
            }

            int low = 0;
            int high = samples.Count - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                ulong middleTimestamp = timestampSelector(samples[middle]);
                if (middleTimestamp == timestamp)
                {
                    sample = samples[middle];
                    return true;
                }

                if (middleTimestamp < timestamp)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }

            // After the loop, low is the index of the first sample later than timestamp. Example
            // with 100, 200, 300 and target 240: the loop ends with low = 2, right is 300 and left
            // is 200. The distances are 60 and 40, so 200 wins. A tie goes to the left, earlier
            // sample.
            int right = Math.Min(low, samples.Count - 1);
            int left = Math.Max(right - 1, 0);
            // ulong subtraction can't go negative, so each distance is taken in whichever order
            // keeps it non-negative.
            ulong leftDistance = timestamp >= timestampSelector(samples[left])
                ? timestamp - timestampSelector(samples[left])
                : timestampSelector(samples[left]) - timestamp;
            ulong rightDistance = timestamp >= timestampSelector(samples[right])
                ? timestamp - timestampSelector(samples[right])
                : timestampSelector(samples[right]) - timestamp;

            sample = samples[leftDistance <= rightDistance ? left : right];
            return true;
        }

        private bool IsValidMapRouteValue(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Scales value linearly into 49 buckets, 0 to 48, clamping values outside [minimum,
        /// maximum] to the end buckets. Example: minimum 0, maximum 100, value 25 gives 0.25 * 48 =
        /// bucket 12.
        /// </summary>
        private int GetMapRouteColorBucket(double value, double minimumValue, double maximumValue)
        {
            double normalized = (value - minimumValue) / (maximumValue - minimumValue);
            normalized = Math.Max(0.0, Math.Min(1.0, normalized));
            int bucket = (int)Math.Round(normalized * 48.0);
            return bucket;
        }

        /// <summary>
        /// Turns a bucket back into a 0 to 1 position and interpolates linearly between evenly
        /// spaced colour stops. The acceleration modes use a three-stop green, blue, red ramp and
        /// every other mode uses a five-stop ramp.
        /// </summary>
        private static Color GetMapRouteColor(MapRouteColorMode colorMode, int bucket)
        {
            double normalized = Math.Max(0, Math.Min(48, bucket)) / 48.0;
            Color[] stops = colorMode == MapRouteColorMode.AccX || colorMode == MapRouteColorMode.AccY
                ? new[] { Color.LimeGreen, Color.RoyalBlue, Color.Red }
                : new[] { Color.RoyalBlue, Color.Cyan, Color.LimeGreen, Color.Yellow, Color.Red };
            // Example: bucket 12 gives 0.25. With five stops, scaled is 1.0, which lands exactly
            // on Cyan with blend 0. With the three acceleration stops, scaled is 0.5, halfway from
            // LimeGreen to RoyalBlue.
            double scaled = normalized * (stops.Length - 1);
            int lowerIndex = (int)Math.Floor(scaled);
            // Bucket 48 makes lowerIndex the last stop, so upperIndex is clamped to avoid reading
            // past the array. Blend is 0 there, so the result is the last colour.
            int upperIndex = Math.Min(lowerIndex + 1, stops.Length - 1);
            double blend = scaled - lowerIndex;
            Color lower = stops[lowerIndex];
            Color upper = stops[upperIndex];
            int red = (int)Math.Round(lower.R + ((upper.R - lower.R) * blend));
            int green = (int)Math.Round(lower.G + ((upper.G - lower.G) * blend));
            int blue = (int)Math.Round(lower.B + ((upper.B - lower.B) * blend));
            return Color.FromArgb(red, green, blue);
        }

        private void Gmap_MouseMove(object sender, MouseEventArgs e)
        {
            lastMapMouseLocation = e.Location;
            // Dragging with the left button pans the map, so the tooltip is hidden rather than
            // left at a stale position.
            if (e.Button == MouseButtons.Left)
            {
                mapRouteToolTip?.Hide(gmap);
                return;
            }

            if (hoveredMapRoute != null)
            {
                DateTime now = DateTime.UtcNow;
                int motionDeltaX = e.Location.X - lastMapToolTipLookupLocation.X;
                int motionDeltaY = e.Location.Y - lastMapToolTipLookupLocation.Y;
                // Throttles the lookup: it reruns only when the minimum interval has passed and
                // the pointer has moved at least 5 pixels (25 is 5 squared) since the last lookup.
                // If either condition fails, the shown tooltip stays.
                if ((now - lastMapToolTipLookupUtc) < MapToolTipMinimumInterval ||
                    ((motionDeltaX * motionDeltaX) + (motionDeltaY * motionDeltaY)) < 25)
                {
                    return;
                }

                lastMapToolTipLookupUtc = now;
                lastMapToolTipLookupLocation = e.Location;
                ShowMapRouteToolTip(hoveredMapRoute);
            }
        }

        private void Gmap_OnRouteEnter(GMapRoute item)
        {
            // The route event carries no mouse coordinates, so the cursor's screen position is
            // converted to map client coordinates.
            lastMapMouseLocation = gmap.PointToClient(System.Windows.Forms.Cursor.Position);
            // Resets the throttle baseline, so the next mouse move is measured from the point
            // where the route was entered.
            lastMapToolTipLookupLocation = lastMapMouseLocation;
            lastMapToolTipLookupUtc = DateTime.UtcNow;
            hoveredMapRoute = item;
            ShowMapRouteToolTip(item);
        }

        private void Gmap_OnRouteLeave(GMapRoute item)
        {
            // Clears the hover state only if it still refers to this route, so leaving an old
            // route after entering a new one doesn't drop the new one.
            if (ReferenceEquals(hoveredMapRoute, item))
            {
                hoveredMapRoute = null;
            }

            mapRouteToolTip?.Hide(gmap);
        }

        private void ShowMapRouteToolTip(GMapRoute route)
        {
            if (mapRouteToolTip == null || gmap == null || route == null)
            {
                return;
            }

            string tooltipText = GetMapRouteToolTipText(route);
            if (string.IsNullOrWhiteSpace(tooltipText))
            {
                return;
            }

            // The tooltip is placed below and to the right of the pointer so it doesn't sit under
            // the cursor, and it disappears after 5000 ms.
            mapRouteToolTip.Show(tooltipText, gmap, lastMapMouseLocation.X + 12, lastMapMouseLocation.Y + 18, 5000);
        }

        private string GetMapRouteToolTipText(GMapRoute route)
        {
            // Per-point telemetry text takes priority. The segment tag summary is used only when
            // no GPS position lies within the searched cells around the pointer.
            if (TryGetMapRouteTelemetryToolTipText(out string generatedTooltip))
            {
                return generatedTooltip;
            }

            var segmentTag = (route?.Tag) as MapRouteSegmentTag;
            if (segmentTag == null)
            {
                return string.Empty;
            }

            if (!segmentTag.HasValue)
            {
                return segmentTag.Label + ": no data";
            }

            // Units of g get three decimals and other units one decimal. The threshold decides
            // when minimum and maximum are close enough to print a single value. Example: 12.30 to
            // 12.33 km/h differ by 0.03, which is under 0.05, so only "12.3 km/h" is shown.
            string format = string.Equals(segmentTag.Unit, "g", StringComparison.OrdinalIgnoreCase) ? "N3" : "N1";
            double threshold = string.Equals(segmentTag.Unit, "g", StringComparison.OrdinalIgnoreCase) ? 0.005 : 0.05;
            string valueText = Math.Abs(segmentTag.MaxValue - segmentTag.MinValue) < threshold
                ? segmentTag.MinValue.ToString(format)
                : segmentTag.MinValue.ToString(format) + " - " + segmentTag.MaxValue.ToString(format);
            if (string.IsNullOrWhiteSpace(segmentTag.Unit))
            {
                return segmentTag.Label + ": " + valueText;
            }

            return segmentTag.Label + ": " + valueText + " " + segmentTag.Unit;
        }

        /// <summary>
        /// Builds the multi-line tooltip for the GPS position nearest the pointer. Each sensor
        /// value comes from the sample nearest that position's timestamp. Any sensor without a
        /// sample in range shows "-/-", and the method still returns true as long as a position was
        /// found.
        /// </summary>
        private bool TryGetMapRouteTelemetryToolTipText(out string tooltipText)
        {
            tooltipText = string.Empty;
            GPSpos gpsPosition;
            if (!TryFindNearestMapTooltipPosition(lastMapMouseLocation, out gpsPosition))
            {
                return false;
            }

            // GPS timestamps are taken as Unix milliseconds and shown in the machine's local time
            // zone.
            DateTime localTimestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)gpsPosition.timestamp).LocalDateTime;
            VxPos velocitySample;
            bool hasVelocity = TryFindNearestSample(
                mapTooltipVelocitySamples,
                gpsPosition.timestamp,
                sample => sample.timestamp,
                out velocitySample);
            DSNEntry acceleration;
            bool hasAcceleration = TryFindNearestSample(
                mapTooltipDsnSamples,
                gpsPosition.timestamp,
                sample => sample.timestamp,
                out acceleration);
            PT1xpos temperatureSample;
            bool useTempMax = ShouldUseTempMaxTemperature();
            bool hasTemperature = TryFindNearestSample(
                mapTooltipTemperatureSamples,
                gpsPosition.timestamp,
                sample => sample.timestamp,
                out temperatureSample);
            DeviceOrientationRow orientation = GetCurrentMapDeviceOrientation();
            // X and Y are first mapped through the current device orientation to longitudinal and
            // lateral values, then converted to g. Z below is converted straight from the raw
            // ValueZ without that transform.
            double accX = hasAcceleration
                ? ConvertMapOrientedAccelerationDigitalToG(DeviceOrientationAxisTransform.GetLongitudinalValue(orientation, acceleration.ValueX, acceleration.ValueY, acceleration.ValueZ))
                : 0.0;
            double accY = hasAcceleration
                ? ConvertMapOrientedAccelerationDigitalToG(DeviceOrientationAxisTransform.GetLateralValue(orientation, acceleration.ValueX, acceleration.ValueY, acceleration.ValueZ))
                : 0.0;

            var builder = new StringBuilder();
            builder.AppendLine($"Datum: {localTimestamp:dd.MM.yyyy}");
            builder.AppendLine($"Uhrzeit: {localTimestamp:HH:mm:ss.fff}");
            builder.AppendLine($"Acc X: {FormatMapTooltipValue(hasAcceleration, accX, "N3", "g")}");
            builder.AppendLine($"Acc Y: {FormatMapTooltipValue(hasAcceleration, accY, "N3", "g")}");
            builder.AppendLine($"Acc Z: {FormatMapTooltipValue(hasAcceleration, hasAcceleration ? ConvertImuDigitalToG(acceleration.ValueZ, false) : 0.0, "N3", "g")}");
            builder.AppendLine($"Speed: {FormatMapTooltipValue(hasVelocity, hasVelocity ? velocitySample.Velocity : 0.0, "N1", "km/h")}");
            builder.AppendLine($"Temperatur: {FormatMapTooltipValue(hasTemperature, hasTemperature ? GetTemperatureValue(temperatureSample, useTempMax) : 0.0, "N1", "C")}");
            // TrimEnd removes the line break left by the last AppendLine.
            tooltipText = builder.ToString().TrimEnd();
            return true;
        }

        /// <summary>
        /// Finds the GPS position nearest the pointer using the grid index. Distance uses a
        /// flat-earth approximation: 111320 per degree of latitude, with longitude shrunk by the
        /// cosine of the pointer's latitude. This is good enough for comparing nearby points.
        /// Returns false when nothing lies within four cells of the pointer's cell.
        /// </summary>
        private bool TryFindNearestMapTooltipPosition(Point mouseLocation, out GPSpos nearestPosition)
        {
            nearestPosition = default(GPSpos);
            if (mapTooltipPositions == null || mapTooltipPositions.Count == 0 || gmap == null)
            {
                return false;
            }

            PointLatLng latLng = gmap.FromLocalToLatLng(mouseLocation.X, mouseLocation.Y);
            double latitudeScale = Math.Cos(latLng.Lat * Math.PI / 180.0);
            double nearestDistanceSquared = double.MaxValue;
            bool found = false;
            int centerLatitude = (int)Math.Floor(latLng.Lat / MapToolTipSpatialCellDegrees);
            int centerLongitude = (int)Math.Floor(latLng.Lng / MapToolTipSpatialCellDegrees);

            // Searches square rings of cells outward. Ring 0 is the pointer's own cell, and ring r
            // covers up to a 2r+1 square, at most 9 by 9 cells in total.
            for (int ring = 0; ring <= 4; ring++)
            {
                for (int latitudeOffset = -ring; latitudeOffset <= ring; latitudeOffset++)
                {
                    for (int longitudeOffset = -ring; longitudeOffset <= ring; longitudeOffset++)
                    {
                        // For ring > 0, only the border cells are visited; the inner cells were
                        // already searched by smaller rings.
                        if (ring > 0 && Math.Abs(latitudeOffset) != ring && Math.Abs(longitudeOffset) != ring)
                        {
                            continue;
                        }

                        List<GPSpos> bucket;
                        if (!mapTooltipSpatialIndex.TryGetValue(
                                GetMapTooltipSpatialKey(centerLatitude + latitudeOffset, centerLongitude + longitudeOffset),
                                out bucket))
                        {
                            continue;
                        }

                        foreach (GPSpos position in bucket)
                        {
                            double deltaLatitudeMeters = (position.latpos - latLng.Lat) * 111320.0;
                            double deltaLongitudeMeters = (position.lonpos - latLng.Lng) * 111320.0 * latitudeScale;
                            double distanceSquared =
                                (deltaLatitudeMeters * deltaLatitudeMeters) +
                                (deltaLongitudeMeters * deltaLongitudeMeters);
                            if (distanceSquared < nearestDistanceSquared)
                            {
                                nearestDistanceSquared = distanceSquared;
                                nearestPosition = position;
                                found = true;
                            }
                        }
                    }
                }

                // Even a match in ring 0 continues into ring 1, because a closer point can lie
                // just across the cell border. After ring 1 or later, the first ring that has
                // produced a match ends the search.
                if (found && ring >= 1)
                {
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Rebuilds the grid index from scratch, bucketing each position by the floor of its
        /// coordinates divided by the cell size. Lookups must compute cells the same way. A null
        /// input leaves the index empty, so tooltip lookups then fail.
        /// </summary>
        private void BuildMapTooltipSpatialIndex(IEnumerable<GPSpos> positions)
        {
            mapTooltipSpatialIndex.Clear();
            if (positions == null)
            {
                return;
            }

            foreach (GPSpos position in positions)
            {
                // Math.Floor rather than an int cast keeps negative coordinates in the right cell:
                // a value just below zero falls into cell -1, not cell 0.
                int latitudeCell = (int)Math.Floor(position.latpos / MapToolTipSpatialCellDegrees);
                int longitudeCell = (int)Math.Floor(position.lonpos / MapToolTipSpatialCellDegrees);
                long key = GetMapTooltipSpatialKey(latitudeCell, longitudeCell);
                List<GPSpos> bucket;
                if (!mapTooltipSpatialIndex.TryGetValue(key, out bucket))
                {
                    bucket = new List<GPSpos>();
                    mapTooltipSpatialIndex[key] = bucket;
                }

                bucket.Add(position);
            }
        }

        /// <summary>
        /// Packs the latitude cell into the high 32 bits and the longitude cell into the low 32
        /// bits. The uint cast stops a negative longitude from sign-extending over the latitude
        /// half. Example: cells (1, -1) give 0x00000001FFFFFFFF.
        /// </summary>
        private static long GetMapTooltipSpatialKey(int latitudeCell, int longitudeCell)
        {
            return ((long)latitudeCell << 32) ^ (uint)longitudeCell;
        }

        private string FormatMapTooltipValue(bool hasValue, double value, string format, string unit)
        {
            if (!hasValue || double.IsNaN(value) || double.IsInfinity(value))
            {
                return "-/-";
            }

            // Formatting uses the current culture, so decimal separators follow the user's
            // settings.
            string valueText = value.ToString(format);
            return string.IsNullOrWhiteSpace(unit) ? valueText : valueText + " " + unit;
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        private static bool IsValidMapPosition(GPSpos position)
        {
            return IsFinite(position.latpos) &&
                   IsFinite(position.lonpos) &&
                   position.latpos >= -90.0 &&
                   position.latpos <= 90.0 &&
                   position.lonpos >= -180.0 &&
                   position.lonpos <= 180.0;
        }

        /// <summary>
        /// Thins the track: it keeps the first valid position, then only positions at least
        /// minimumDistanceMeters from the last kept one. Order is preserved. Invalid coordinates
        /// are dropped, and a null input gives an empty list.
        /// </summary>
        private List<GPSpos> BuildMapGpsPositions(IEnumerable<GPSpos> positions, double minimumDistanceMeters)
        {
            var filtered = new List<GPSpos>();
            if (positions == null)
            {
                return filtered;
            }

            GPSpos? lastAcceptedPosition = null;
            foreach (GPSpos position in positions)
            {
                if (!IsValidMapPosition(position))
                {
                    continue;
                }

                if (!lastAcceptedPosition.HasValue)
                {
                    filtered.Add(position);
                    lastAcceptedPosition = position;
                    continue;
                }

                GPSpos anchor = lastAcceptedPosition.Value;
                // Distance is measured from the last accepted position, not from the previous raw
                // one. Slow drift therefore adds up until it crosses the threshold. Example with a
                // minimum of 5 and points at 0, 2, 4 and 6 along a line: only 0 and 6 are kept.
                double distance = CalculateDistance(
                    anchor.latpos,
                    anchor.lonpos,
                    position.latpos,
                    position.lonpos);
                if (distance >= minimumDistanceMeters)
                {
                    filtered.Add(position);
                    lastAcceptedPosition = position;
                }
            }

            return filtered;
        }

        private GMarkerGoogle AddMarker(
            double lat,
            double lng,
            string tooltip,
            GMarkerGoogleType markertype)
        {
            var mk = new GMarkerGoogle(new PointLatLng(lat, lng), markertype)
            {
                ToolTipText = tooltip
            };
            // All markers share one lazily created overlay. This method doesn't add that overlay
            // to gmap.Overlays.
            GMapOverlay overlay = EnsureMapMarkersOverlay();
            overlay.Markers.Add(mk);

            return mk;
        }

        private GMapOverlay EnsureMapMarkersOverlay()
        {
            if (mapMarkersOverlay == null)
            {
                mapMarkersOverlay = new GMapOverlay("markers");
            }

            return mapMarkersOverlay;
        }

        /// <summary>
        /// Moves each gap marker 20 pixels sideways when its on-screen rectangle overlaps a visible
        /// power-on marker. The move goes away from that marker, and only the first overlap found
        /// is handled. The offset is always recomputed from the stored base offset in
        /// mapGapMarkerOffsets, so repeated calls, such as after zooming, don't pile shifts on top
        /// of each other.
        /// </summary>
        private void UpdateGapMarkerOffsets()
        {
            foreach (var gapMarker in mapGapMarkerOffsets)
            {
                GMarkerGoogle marker = gapMarker.Key;
                // Markers whose overlay isn't currently on the map have no meaningful screen
                // position and are skipped.
                if (marker.Overlay == null || !gmap.Overlays.Contains(marker.Overlay))
                {
                    continue;
                }

                GPoint gapLocal = gmap.FromLatLngToLocal(marker.Position);
                Rectangle gapBounds = new Rectangle(
                    (int)gapLocal.X + gapMarker.Value.X,
                    (int)gapLocal.Y + gapMarker.Value.Y,
                    marker.Size.Width,
                    marker.Size.Height);
                Point adjustedOffset = gapMarker.Value;

                foreach (GMarkerGoogle powerMarker in mapPowerOnMarkers)
                {
                    if (powerMarker.Overlay == null || !gmap.Overlays.Contains(powerMarker.Overlay))
                    {
                        continue;
                    }

                    GPoint powerLocal = gmap.FromLatLngToLocal(powerMarker.Position);
                    Rectangle powerBounds = new Rectangle(
                        (int)powerLocal.X + powerMarker.Offset.X,
                        (int)powerLocal.Y + powerMarker.Offset.Y,
                        powerMarker.Size.Width,
                        powerMarker.Size.Height);

                    if (gapBounds.IntersectsWith(powerBounds))
                    {
                        adjustedOffset.X += gapBounds.Left < powerBounds.Left ? -20 : 20;
                        break;
                    }
                }

                marker.Offset = adjustedOffset;
                // After changing Offset, the marker's local position is refreshed; Invalidate
                // below then redraws the map once for all markers.
                gmap.UpdateMarkerLocalPosition(marker);
            }

            gmap.Invalidate();
        }

        /// <summary>
        /// Places a blue marker at the first GPS position recorded at or after each power-on
        /// timestamp, using only positions with the same source name. Source names are compared
        /// case-insensitively, and a null name counts as empty. Markers within 100 distance units
        /// of startPosition are skipped.
        /// </summary>
        private void AddPowerOnMarkers(GPSpos startPosition)
        {
            if (PowerOnMarkers == null || PowerOnMarkers.Count == 0 || GPSposList == null || GPSposList.Count == 0)
            {
                return;
            }

            foreach (PowerOnMarkerEntry powerOnMarker in PowerOnMarkers.OrderBy(marker => marker.Timestamp))
            {
                // Filters and sorts the whole position list again for every power-on entry.
                List<GPSpos> positionsForDevice = GPSposList
                    .Where(position => string.Equals(position.name ?? string.Empty, powerOnMarker.SourceName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(position => position.timestamp)
                    .ToList();
                if (positionsForDevice.Count == 0)
                {
                    continue;
                }

                // When no position is at or after the timestamp, FirstOrDefault returns a default
                // GPSpos whose timestamp is 0. That case falls back to the device's last recorded
                // position.
                GPSpos markerPosition = positionsForDevice.FirstOrDefault(position => position.timestamp >= powerOnMarker.Timestamp);
                if (markerPosition.timestamp <= 0)
                {
                    markerPosition = positionsForDevice[positionsForDevice.Count - 1];
                }

                if (CalculateDistance(startPosition.latpos, startPosition.lonpos, markerPosition.latpos, markerPosition.lonpos) <= 100.0)
                {
                    continue;
                }

                mapPowerOnMarkers.Add(AddMarker(
                    markerPosition.latpos,
                    markerPosition.lonpos,
                    "Power On Marker",
                    GMarkerGoogleType.blue));
            }
        }

        /// <summary>
        /// Draws a 20 by 28 map pin: a triangle whose point is at (10, 27), under an 18-pixel
        /// circle with a white centre dot.
        /// </summary>
        private static Bitmap CreateSetMarkerBitmap()
        {
            var image = new Bitmap(20, 28);
            using (Graphics graphics = Graphics.FromImage(image))
            using (var fillBrush = new SolidBrush(Color.Magenta))
            using (var outlinePen = new Pen(Color.DarkMagenta, 1.5f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                Point[] tip =
                {
                    new Point(3, 13),
                    new Point(17, 13),
                    new Point(10, 27)
                };
                graphics.FillPolygon(fillBrush, tip);
                // The outline is drawn only along the two slanted sides of the triangle, so no
                // line crosses the top edge where the circle covers it.
                graphics.DrawLines(outlinePen, new[] { tip[0], tip[2], tip[1] });
                graphics.FillEllipse(fillBrush, 1, 1, 18, 18);
                graphics.DrawEllipse(outlinePen, 1, 1, 18, 18);
                graphics.FillEllipse(Brushes.White, 7, 7, 6, 6);
            }

            return image;
        }

        private void AddSetMarkers()
        {
            if (SetMarkers.Count == 0 || GPSposList.Count == 0)
            {
                return;
            }

            // Groups positions by source name once, case-insensitively, and sorts each group by
            // timestamp. ResolveSetMarkerPosition relies on that order.
            var positionsBySource = GPSposList
                .GroupBy(position => position.name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderBy(position => position.timestamp).ToList(),
                    StringComparer.OrdinalIgnoreCase);
            GMapOverlay overlay = EnsureMapMarkersOverlay();
            foreach (SetMarkerEntry setMarker in SetMarkers.OrderBy(marker => marker.Timestamp))
            {
                if (!positionsBySource.TryGetValue(setMarker.SourceName ?? string.Empty, out List<GPSpos> positions))
                {
                    continue;
                }

                GPSpos? markerPosition = ResolveSetMarkerPosition(positions, setMarker.Timestamp);
                if (!markerPosition.HasValue)
                {
                    continue;
                }

                DateTimeOffset markerTimeLocal = DateTimeOffset.FromUnixTimeMilliseconds((long)setMarker.Timestamp).ToLocalTime();
                // Each marker gets its own clone of SetMarkerBitmap instead of sharing the one
                // instance. The offset of (-10, -28) moves the image so that its bottom centre,
                // the pin's point, sits on the coordinate.
                overlay.Markers.Add(new GMarkerGoogle(
                    new PointLatLng(markerPosition.Value.latpos, markerPosition.Value.lonpos),
                    (Bitmap)SetMarkerBitmap.Clone())
                {
                    Offset = new Point(-10, -28),
                    ToolTipText = "Set Marker – " + markerTimeLocal.ToString("dd.MM.yyyy HH:mm:ss.fff zzz", CultureInfo.CurrentCulture),
                    ToolTipMode = MarkerTooltipMode.OnMouseOver
                });
            }
        }

        /// <summary>
        /// Lower-bound binary search over positions sorted by timestamp. It returns the first
        /// position at or after timestamp, not the nearest one, and clamps to the last position
        /// when all are earlier. Example with 100, 200, 300: target 150 gives 200, target 50 gives
        /// 100, and target 350 gives 300.
        /// </summary>
        private static GPSpos? ResolveSetMarkerPosition(IReadOnlyList<GPSpos> positions, ulong timestamp)
        {
            if (positions == null || positions.Count == 0)
            {
                return null;
            }

            int low = 0;
            int high = positions.Count;
            while (low < high)
            {
                int middle = low + ((high - low) / 2);
                if (positions[middle].timestamp < timestamp)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            return positions[Math.Min(low, positions.Count - 1)];
        }

        /// <summary>
        /// A single transparent pixel makes the marker itself invisible, so only its tooltip shows.
        /// </summary>
        private static Bitmap CreateTransparentMarkerBitmap()
        {
            var image = new Bitmap(1, 1);
            image.SetPixel(0, 0, Color.Transparent);
            return image;
        }

        private void AddTextLabel(double lat, double lng, string text)
        {
            var mk = new GMarkerGoogle(new PointLatLng(lat, lng), (Bitmap)TransparentMarkerBitmap.Clone())
            {
                ToolTipText = text
            };
            // Always mode keeps the tooltip on screen permanently, which turns the invisible
            // marker into a text label on the map.
            mk.ToolTipMode = MarkerTooltipMode.Always;
            mk.ToolTip.Fill = Brushes.LightYellow;
            mk.ToolTip.Foreground = Brushes.DarkGoldenrod;
            GMapOverlay overlay = EnsureMapMarkersOverlay();
            overlay.Markers.Add(mk);
        }

        /// <summary>
        /// Labels the first position of each new local clock hour with "HH:00". Example: positions
        /// at 10:59:58 and 11:00:02 get the labels 10:00 and 11:00. Positions whose timestamp runs
        /// backwards from the last accepted one are ignored, and an hour at or before the last
        /// labelled hour is never labelled again.
        /// </summary>
        private void AddHourlyMarkers(IEnumerable<GPSpos> positions)
        {
            if (positions == null)
            {
                return;
            }

            DateTime? lastMarkedHour = null;
            ulong lastTimestamp = 0;
            bool hasLastTimestamp = false;
            foreach (GPSpos position in positions)
            {
                if (hasLastTimestamp && position.timestamp < lastTimestamp)
                {
                    continue;
                }

                hasLastTimestamp = true;
                lastTimestamp = position.timestamp;
                DateTime localTimestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)position.timestamp).LocalDateTime;
                // The local time is cut down to the whole hour, so every position within that hour
                // compares equal.
                var currentHour = new DateTime(localTimestamp.Year, localTimestamp.Month, localTimestamp.Day, localTimestamp.Hour, 0, 0);
                if (lastMarkedHour.HasValue && currentHour <= lastMarkedHour.Value)
                {
                    continue;
                }

                AddTextLabel(position.latpos, position.lonpos, string.Format("{0:HH}:00", currentHour));
                lastMarkedHour = currentHour;
            }
        }

        private void OpenHex_Click(object sender, EventArgs e)
        {
            // The dialog opens in the folder of the last opened file, or at the root of drive C
            // when none is stored.
            string initialDirectory = !string.IsNullOrWhiteSpace(Properties.Settings.Default.LastOpenedFile)
                ? Path.GetDirectoryName(Properties.Settings.Default.LastOpenedFile)
                : @"c:\";
            openFileDialog1.InitialDirectory = initialDirectory;
            openFileDialog1.Filter = "Log / Referenzdaten|*.hex;*.txt;*.csv|Referenzdaten CSV|*.csv|HEX Files|*.hex|Text Files|*.txt";
            openFileDialog1.Title = "Open Log File";
            // Clearing FileName stops the previous selection from being pre-filled.
            openFileDialog1.FileName = string.Empty;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // The path is saved only after SelectSingleFile returns. If loading throws, the
                // stored last file stays unchanged.
                SelectSingleFile(openFileDialog1.FileName);
                Properties.Settings.Default.LastOpenedFile = openFileDialog1.FileName;
                Properties.Settings.Default.Save();
            }
        }

    }
}
