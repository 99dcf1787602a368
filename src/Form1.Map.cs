/*
 * Builds the trip map: AddRoute filters the recorded GPS and GNSS positions, centers the map,
 * places markers and keeps the source positions, and UpdateMapRouteOverlayForZoom then draws the
 * route from them. The route is simplified once per rounded zoom level with a Douglas–Peucker
 * pass, and the simplified points and overlays are cached per zoom until ClearMapRouteCaches
 * empties them. When a color mode is chosen, each point gets the sensor sample value matched to
 * its timestamp, and neighbouring segments that share a color bucket are merged into one
 * GMapRoute. The legend panel shows that mode's range and paints the same buckets as a gradient.
 * The buildingMapRoute flag stops zoom changes made during AddRoute from building overlays before
 * the source positions are ready.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        // Legend range used by each colored route overlay, so a cached overlay shows its own range.
        private readonly Dictionary<GMapOverlay, Tuple<double, double>> mapRouteLegendRangesByOverlay = new Dictionary<GMapOverlay, Tuple<double, double>>();

        /// <summary>
        /// Places the legend in the bottom-right corner of the map with a 12 px margin, but never
        /// closer than 8 px to the top-left edges. Example: a 300 px wide map with a 200 px wide
        /// panel gives x = 300 - 200 - 12 = 88; a 150 px map would give -62, which is clamped to 8.
        /// </summary>
        private void PositionMapRouteLegend()
        {
            if (gmap == null || mapRouteLegendPanel == null) return;

            mapRouteLegendPanel.Location = new Point(
                Math.Max(8, gmap.ClientSize.Width - mapRouteLegendPanel.Width - 12),
                Math.Max(8, gmap.ClientSize.Height - mapRouteLegendPanel.Height - 12));
            // Keeps the panel above the map control so tiles and routes never cover it.
            mapRouteLegendPanel.BringToFront();
        }

        /// <summary>
        /// Fills the legend for a colored route: the title has the unit in parentheses when there
        /// is one, and the labels show the minimum, the midpoint and the maximum. With minimum 20
        /// and maximum 100 km/h the middle label reads 60.0.
        /// </summary>
        private void ShowMapRouteLegend(MapRouteColorMode colorMode, double minimumValue, double maximumValue)
        {
            // The None mode has no scale, so it falls back to hiding the legend and clearing its
            // mode.
            if (mapRouteLegendPanel == null || colorMode == MapRouteColorMode.None)
            {
                HideMapRouteLegend();
                return;
            }

            var info = GetMapRouteValueInfo(colorMode);
            // Must be stored before Invalidate below, because the gradient Paint handler reads
            // this field to pick its colors.
            mapRouteLegendColorMode = colorMode;
            mapRouteLegendTitleLabel.Text = string.IsNullOrWhiteSpace(info.Unit)
                ? info.Label
                : info.Label + " (" + info.Unit + ")";
            mapRouteLegendMinLabel.Text = FormatMapRouteLegendValue(minimumValue, info.Unit);
            mapRouteLegendMidLabel.Text = FormatMapRouteLegendValue((minimumValue + maximumValue) / 2.0, info.Unit);
            mapRouteLegendMaxLabel.Text = FormatMapRouteLegendValue(maximumValue, info.Unit);
            mapRouteLegendPanel.Visible = true;
            mapRouteLegendGradientPanel.Invalidate();
            PositionMapRouteLegend();
        }

        /// <summary>
        /// Resetting the mode to None also makes the gradient Paint handler draw nothing, even if
        /// the panel is repainted while hidden.
        /// </summary>
        private void HideMapRouteLegend()
        {
            if (mapRouteLegendPanel != null)
                mapRouteLegendPanel.Visible = false;

            mapRouteLegendColorMode = MapRouteColorMode.None;
        }

        /// <summary>
        /// Acceleration in g gets two decimals and every other unit gets one, for example 0.456 g
        /// becomes "0.46" and 52.34 km/h becomes "52.3"; the N formats follow the current culture.
        /// </summary>
        private string FormatMapRouteLegendValue(double value, string unit)
        {
            string format = string.Equals(unit, "g", StringComparison.OrdinalIgnoreCase) ? "N2" : "N1";
            return value.ToString(format);
        }

        /// <summary>
        /// Draws one vertical strip for each color bucket, in the same order GetMapRouteColor uses
        /// for route segments, so the legend matches the route.
        /// </summary>
        private void MapRouteLegendGradientPanel_Paint(object sender, PaintEventArgs e)
        {
            if (mapRouteLegendColorMode == MapRouteColorMode.None)
                return;

            Rectangle bounds = mapRouteLegendGradientPanel.ClientRectangle;
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;

            for (int i = 0; i < MapRouteColorBucketCount; i++)
            {
                // Floor for the start and Ceiling for the end make neighbouring strips touch or
                // overlap by one pixel, so no gap appears. Example: width 100 with 8 buckets gives
                // bucket 0 the range 0 to 13 and bucket 1 the range 12 to 25.
                int start = (int)Math.Floor(i * (double)bounds.Width / MapRouteColorBucketCount);
                int end = (int)Math.Ceiling((i + 1) * (double)bounds.Width / MapRouteColorBucketCount);
                // Each brush is disposed right after use, because this runs on every repaint.
                using (var brush = new SolidBrush(GetMapRouteColor(mapRouteLegendColorMode, i)))
                    e.Graphics.FillRectangle(brush, start, 0, Math.Max(1, end - start), bounds.Height);
            }

            using (var border = new Pen(Color.FromArgb(128, 128, 128)))
                e.Graphics.DrawRectangle(border, 0, 0, bounds.Width - 1, bounds.Height - 1);
        }

        /// <summary>
        /// Sets up the map provider, the view limits and the event handlers once. The
        /// mapInitialized guard keeps a second call from subscribing the handlers again, which
        /// would make them fire twice per event.
        /// </summary>
        private void InitializeMap()
        {
            LogStartup("InitializeMap enter");
            if (mapInitialized)
            {
                LogStartup("InitializeMap skipped | already initialized");
                return;
            }

            gmap.MapProvider = GMap.NET.MapProviders.GMapProviders.GoogleMap;
            // ServerAndCache fetches tiles from the provider and keeps them in GMap.NET's local
            // cache for reuse.
            GMap.NET.GMaps.Instance.Mode = GMap.NET.AccessMode.ServerAndCache;

            // Fixed default center and zoom, shown until AddRoute centers the map on loaded data.
            gmap.Position = new GMap.NET.PointLatLng(52.5200, 13.4050);
            gmap.MinZoom = 2;
            gmap.MaxZoom = 18;
            gmap.Zoom = 10;
            gmap.ShowCenter = false;
            gmap.DragButton = MouseButtons.Left;
            gmap.MouseMove += Gmap_MouseMove;
            gmap.OnRouteEnter += Gmap_OnRouteEnter;
            gmap.OnRouteLeave += Gmap_OnRouteLeave;

            mapInitialized = true;
            LogStartup("InitializeMap exit");
        }

        /// <summary>
        /// Rebuilds everything on the map from GPSposList and gpsCoordinates, and drops all cached
        /// route overlays first. buildingMapRoute is set for the whole rebuild and reset in
        /// finally, so an exception cannot leave zoom-driven route updates switched off.
        /// </summary>
        private void AddRoute()
        {
            buildingMapRoute = true;
            try
            {
                mapPowerOnMarkers.Clear();
                mapGapMarkerOffsets.Clear();
                // Clearing the caches also disposes the previous markers overlay, so a fresh one
                // is created below before any marker is added.
                ClearMapRouteCaches();

                while (gmap.Overlays.Count > 0)
                    gmap.Overlays.RemoveAt(0);
                gmap.Overlays.Clear();

                mapMarkersOverlay = new GMapOverlay("markers");
                HideMapRouteLegend();

                // Prepare stash for tooltip
                mapTooltipPositions.Clear();
                mapTooltipVelocitySamples.Clear();
                mapTooltipDsnSamples.Clear();
                mapTooltipTemperatureSamples.Clear();

                // GPS positions feed the route and its markers, while GNSS positions are only
                // shown as blue-dot markers, or used as the route source when no GPS map position
                // exists.
                var validGpsPositions = GPSposList.Where(IsValidMapPosition).ToList();
                var validGnssPositions = gpsCoordinates.Where(IsValidMapPosition).ToList();

                if (validGpsPositions.Count == 0 && validGnssPositions.Count == 0)
                {
                    SysLog.Text += "Note: No valid GPS/GNSS entries found\r\n";
                }
                else
                {
                    // The tooltip lookups (positions, spatial index and ordered velocity, DSN and
                    // temperature samples) are rebuilt here so hover text matches the route that
                    // is being drawn.
                    var mapPositions = BuildMapGpsPositions(validGpsPositions, 2.0);
                    mapTooltipPositions = mapPositions.Count > 0 ? mapPositions : new List<GPSpos>();
                    BuildMapTooltipSpatialIndex(mapTooltipPositions);
                    mapTooltipVelocitySamples = GetOrderedVelocitySamples();
                    mapTooltipDsnSamples = GetOrderedDsnSamples();
                    mapTooltipTemperatureSamples = GetOrderedTemperatureSamples();
                    // The route uses the unbuilt validGpsPositions list when GPS data exists, and
                    // the GNSS list otherwise. Coloring is only offered for GPS routes; the GNSS
                    // fallback always gets the plain orange route.
                    mapRouteSourcePositions = mapPositions.Count > 0 ? validGpsPositions : validGnssPositions;
                    currentMapRouteColorMode = mapPositions.Count > 0
                        ? GetSelectedMapRouteColorMode()
                        : MapRouteColorMode.None;

                    if (mapPositions.Count > 0)
                    {
                        // Centers on the midpoint of the first and last point, not on a bounding
                        // box: start (50, 10) and end (52, 12) give (51, 11). A round trip that
                        // ends where it began is therefore centered near its start.
                        gmap.Position = new PointLatLng(
                            (mapPositions[0].latpos + mapPositions[mapPositions.Count - 1].latpos) / 2.0,
                            (mapPositions[0].lonpos + mapPositions[mapPositions.Count - 1].lonpos) / 2.0);
                    }
                    else
                    {
                        gmap.Position = new PointLatLng(
                            (validGnssPositions[0].latpos + validGnssPositions[validGnssPositions.Count - 1].latpos) / 2.0,
                            (validGnssPositions[0].lonpos + validGnssPositions[validGnssPositions.Count - 1].lonpos) / 2.0);
                    }

                    if (mapPositions.Count > 0)
                    {
                        AddMarker(mapPositions[0].latpos, mapPositions[0].lonpos, "Start", GMarkerGoogleType.green);

                            AddMarker(mapPositions[mapPositions.Count - 1].latpos, mapPositions[mapPositions.Count - 1].lonpos, "End", GMarkerGoogleType.red);

                        // Power-on, set and hourly markers are only placed when GPS map positions
                        // exist, because they are placed from those positions.
                        AddPowerOnMarkers(mapPositions[0]);
                        AddSetMarkers();
                        AddHourlyMarkers(mapPositions);
                    }

                    if (ShowGaps.Checked)
                    {
                        foreach (var position in mapPositions)
                        {
                            // Positions whose distanceTo is greater than 20.0 get a yellow gap
                            // marker with that distance rounded to a whole number. Each marker's
                            // original offset is recorded so UpdateGapMarkerOffsets can adjust
                            // from the initial value instead of from an already shifted one.
                            if (position.distanceTo > 20.0)
                            {
                                var marker = AddMarker(position.latpos, position.lonpos, "Gap: " + position.distanceTo.ToString("N0"), GMarkerGoogleType.yellow);
                                mapGapMarkerOffsets.Add(marker, marker.Offset);
                            }
                        }
                    }

                    foreach (var v in validGnssPositions)
                    {
                        AddMarker(v.latpos, v.lonpos, v.name, GMarkerGoogleType.blue_dot);
                    }

                    // This zoom change happens while buildingMapRoute is still set, so a
                    // zoom-changed handler that checks the flag skips route building; the overlay
                    // is built once, below.
                    gmap.Zoom = 10;
                }
            }
            finally
            {
                buildingMapRoute = false;
            }
            // Runs after the flag is cleared and the source positions are stored, and builds the
            // overlay for the current zoom. It must come before the markers overlay is added so
            // the markers end up above the route.
            UpdateMapRouteOverlayForZoom();
            // The markers overlay is added only if it holds markers and is not already on the map.
            if (mapMarkersOverlay != null && mapMarkersOverlay.Markers.Count > 0 && !gmap.Overlays.Contains(mapMarkersOverlay))
                gmap.Overlays.Add(mapMarkersOverlay);

            UpdateGapMarkerOffsets();
            gmap.Refresh();
        }

        /// <summary>
        /// Orange is used for the plain route and for colored segments that have no sample value.
        /// </summary>
        private Color GetDefaultMapRouteColor()
        {
            return Color.Orange;
        }

        /// <summary>
        /// Gap offsets are adjusted on every zoom change, but the route overlay is only swapped
        /// when AddRoute is not in the middle of a rebuild.
        /// </summary>
        private void Gmap_OnMapZoomChanged()
        {
            UpdateGapMarkerOffsets();
            if (!buildingMapRoute)
                UpdateMapRouteOverlayForZoom();
        }

        /// <summary>
        /// Disposes all per-zoom route overlays and the markers overlay and empties every route
        /// cache, so the next UpdateMapRouteOverlayForZoom starts from nothing. It also clears the
        /// hovered route and hides its tooltip, so no stale route stays highlighted.
        /// </summary>
        private void ClearMapRouteCaches()
        {
            hoveredMapRoute = null;
            mapRouteToolTip?.Hide(gmap);

            // Distinct makes sure each overlay is removed and disposed only once, even if it is
            // stored under more than one zoom key.
            foreach (var overlay in mapRouteOverlaysByZoom.Values.Distinct().ToList())
            {
                if (gmap != null && gmap.Overlays.Contains(overlay))
                    gmap.Overlays.Remove(overlay);
                overlay.Dispose();
            }

            mapRouteOverlaysByZoom.Clear();
            mapRoutePositionsByZoom.Clear();
            mapRouteLegendRangesByOverlay.Clear();
            mapRouteSourcePositions.Clear();
            mapTooltipSpatialIndex.Clear();
            // Clearing this forces the next update to add its overlay rather than treating it as
            // already shown.
            PreviousroutesOverlay = null;

            if (mapMarkersOverlay != null)
            {
                if (gmap != null && gmap.Overlays.Contains(mapMarkersOverlay))
                    gmap.Overlays.Remove(mapMarkersOverlay);
                mapMarkersOverlay.Dispose();
                mapMarkersOverlay = null;
            }
        }

        /// <summary>
        /// Shows the route overlay for the current zoom and builds it on first use: the simplified
        /// positions and the finished overlay are both cached under the zoom level. Nothing happens
        /// when there are no source positions, so an empty trip leaves no route.
        /// </summary>
        private void UpdateMapRouteOverlayForZoom()
        {
            if (gmap == null || gmap.IsDisposed || mapRouteSourcePositions == null || mapRouteSourcePositions.Count == 0)
                return;

            // Zoom can be fractional, so it is rounded and clamped to MinZoom..MaxZoom before it
            // is used as a cache key; for example 10.6 becomes 11.
            int zoomLevel = Math.Max(gmap.MinZoom, Math.Min(gmap.MaxZoom, (int)Math.Round(gmap.Zoom)));
            if (!mapRouteOverlaysByZoom.TryGetValue(zoomLevel, out GMapOverlay routesOverlay))
            {
                if (!mapRoutePositionsByZoom.TryGetValue(zoomLevel, out List<GPSpos> positionsForZoom))
                {
                    double toleranceMeters = GetMapRouteSimplificationToleranceMeters(mapRouteSourcePositions, zoomLevel);
                    positionsForZoom = SimplifyMapGpsPositions(mapRouteSourcePositions, toleranceMeters);
                    mapRoutePositionsByZoom[zoomLevel] = positionsForZoom;
                }

                routesOverlay = new GMapOverlay("routes-z" + zoomLevel);
                // Falls back to the plain orange route when no mode is selected, or when coloring
                // is not possible (fewer than two points, no sample values, or an automatic range
                // with no spread).
                if (currentMapRouteColorMode == MapRouteColorMode.None || !TryAddColorizedMapRoutes(routesOverlay, positionsForZoom, currentMapRouteColorMode))
                    AddDefaultMapRoute(routesOverlay, positionsForZoom);
                mapRouteOverlaysByZoom[zoomLevel] = routesOverlay;
            }

            if (mapRouteLegendRangesByOverlay.TryGetValue(routesOverlay, out Tuple<double, double> legendRange))
                ShowMapRouteLegend(currentMapRouteColorMode, legendRange.Item1, legendRange.Item2);
            else
                HideMapRouteLegend();

            // If the same overlay is already shown, only the pixel positions need refreshing,
            // because zooming moves the screen positions of points.
            if (ReferenceEquals(PreviousroutesOverlay, routesOverlay) && gmap.Overlays.Contains(routesOverlay))
            {
                RefreshMapRouteGeometry();
                return;
            }

            // The markers overlay is taken off and put back after the new route overlay, so the
            // markers stay later in the overlay list and are drawn above the route.
            bool markersVisible = mapMarkersOverlay != null && gmap.Overlays.Contains(mapMarkersOverlay);
            if (markersVisible)
                gmap.Overlays.Remove(mapMarkersOverlay);

            if (PreviousroutesOverlay != null && gmap.Overlays.Contains(PreviousroutesOverlay))
                gmap.Overlays.Remove(PreviousroutesOverlay);

            gmap.Overlays.Add(routesOverlay);
            PreviousroutesOverlay = routesOverlay;

            if (markersVisible)
                gmap.Overlays.Add(mapMarkersOverlay);
            RefreshMapRouteGeometry();
        }

        /// <summary>
        /// Recomputes the screen positions of every route and marker on all overlays and then
        /// repaints. It is skipped until the control has a window handle, since there is nothing to
        /// draw before that.
        /// </summary>
        private void RefreshMapRouteGeometry()
        {
            if (gmap == null || gmap.IsDisposed || !gmap.IsHandleCreated)
                return;

            foreach (GMapOverlay overlay in gmap.Overlays)
            {
                foreach (GMapRoute route in overlay.Routes)
                    gmap.UpdateRouteLocalPosition(route);

                foreach (GMapMarker marker in overlay.Markers)
                    gmap.UpdateMarkerLocalPosition(marker);
            }

            gmap.Invalidate();
        }

        /// <summary>
        /// The tolerance is 1.25 times the Web Mercator ground size of one pixel (156543.03392 m at
        /// zoom 0 on 256 px tiles, scaled by the cosine of the latitude and halved per zoom level),
        /// and never less than 0.5 m. Example: zoom 10 at the equator gives 152.9 m/px and a
        /// tolerance of about 191 m; at latitude 60 the tolerance is about 96 m.
        /// </summary>
        private static double GetMapRouteSimplificationToleranceMeters(IReadOnlyList<GPSpos> positions, int zoomLevel)
        {
            double averageLatitude = positions == null || positions.Count == 0
                ? 0.0
                : positions.Average(position => position.latpos);
            double metersPerPixel = 156543.03392
                * Math.Cos(averageLatitude * Math.PI / 180.0)
                / Math.Pow(2.0, Math.Max(0, zoomLevel));
            return Math.Max(0.5, metersPerPixel * 1.25);
        }

        /// <summary>
        /// Douglas–Peucker simplification with an explicit stack instead of recursion, so long
        /// traces cannot overflow the call stack. The first and last points are always kept, and an
        /// interior point is kept only if it is more than the tolerance away from the segment of
        /// its current range. Lists with two or fewer points, or a tolerance of zero or less, are
        /// returned as copies without changes.
        /// </summary>
        private static List<GPSpos> SimplifyMapGpsPositions(IReadOnlyList<GPSpos> positions, double toleranceMeters)
        {
            if (positions == null || positions.Count == 0)
                return new List<GPSpos>();

            if (positions.Count <= 2 || toleranceMeters <= 0.0)
                return positions.ToList();

            // Projects degrees to meters on a flat grid (about 111320 m per degree of latitude,
            // with longitude scaled by the cosine of the mean latitude). This is accurate enough
            // for one trip and lets distances be compared against a tolerance in meters.
            double averageLatitude = positions.Average(position => position.latpos) * Math.PI / 180.0;
            double metersPerLongitudeDegree = 111320.0 * Math.Cos(averageLatitude);
            bool[] keep = new bool[positions.Count];
            keep[0] = true;
            keep[positions.Count - 1] = true;

            // Squared distances are compared throughout, which avoids a square root for every
            // point.
            double toleranceSquared = toleranceMeters * toleranceMeters;
            var ranges = new Stack<Tuple<int, int>>();
            ranges.Push(new Tuple<int, int>(0, positions.Count - 1));

            while (ranges.Count > 0)
            {
                Tuple<int, int> range = ranges.Pop();
                int start = range.Item1;
                int end = range.Item2;

                GPSpos startPoint = positions[start];
                GPSpos endPoint = positions[end];
                double startX = startPoint.lonpos * metersPerLongitudeDegree;
                double startY = startPoint.latpos * 111320.0;
                double endX = endPoint.lonpos * metersPerLongitudeDegree;
                double endY = endPoint.latpos * 111320.0;
                double dx = endX - startX;
                double dy = endY - startY;
                double segmentLengthSquared = dx * dx + dy * dy;

                int maxDistanceIndex = -1;
                double maxDistanceSquared = 0.0;
                for (int i = start + 1; i < end; i++)
                {
                    double pointX = positions[i].lonpos * metersPerLongitudeDegree;
                    double pointY = positions[i].latpos * 111320.0;
                    double distanceSquared;

                    // When the start and end points coincide, the distance is measured to the
                    // start point itself, because there is no segment direction to project onto.
                    if (segmentLengthSquared <= double.Epsilon)
                    {
                        double offsetX = pointX - startX;
                        double offsetY = pointY - startY;
                        distanceSquared = offsetX * offsetX + offsetY * offsetY;
                    }
                    else
                    {
                        double projection = ((pointX - startX) * dx + (pointY - startY) * dy) / segmentLengthSquared;
                        // Clamping the projection to 0..1 measures to the nearest point on the
                        // segment rather than on the infinite line, so points beyond either end
                        // are judged by their distance to that end.
                        projection = Math.Max(0.0, Math.Min(1.0, projection));
                        double nearestX = startX + projection * dx;
                        double nearestY = startY + projection * dy;
                        double offsetX = pointX - nearestX;
                        double offsetY = pointY - nearestY;
                        distanceSquared = offsetX * offsetX + offsetY * offsetY;
                    }

                    if (distanceSquared > maxDistanceSquared)
                    {
                        maxDistanceSquared = distanceSquared;
                        maxDistanceIndex = i;
                    }
                }

                // A range with no interior points leaves the index at -1 and is not split.
                // Example: with a 191 m tolerance, a middle point 30 m off the line is dropped,
                // while one 250 m off is kept and both halves are searched again.
                if (maxDistanceIndex > start && maxDistanceSquared > toleranceSquared)
                {
                    keep[maxDistanceIndex] = true;
                    ranges.Push(new Tuple<int, int>(start, maxDistanceIndex));
                    ranges.Push(new Tuple<int, int>(maxDistanceIndex, end));
                }
            }

            // Kept points are collected in their original order, whatever order the ranges were
            // processed in.
            var simplified = new List<GPSpos>();
            for (int i = 0; i < positions.Count; i++)
            {
                if (keep[i])
                    simplified.Add(positions[i]);
            }

            return simplified;
        }

        /// <summary>
        /// Builds a 3 px route that reacts to the mouse. The route is made from a single
        /// placeholder point and then emptied, so callers always get a route with no points to
        /// fill.
        /// </summary>
        private GMapRoute CreateMapRoute(string name, Color color)
        {
            var route = new GMapRoute(new[] { new PointLatLng(52.52, 13.405) }, name)
            {
                Stroke = new Pen(color, 3),
                IsHitTestVisible = true
            };
            route.Points.Clear();
            return route;
        }

        /// <summary>
        /// Draws all positions as a single orange route. An empty position list adds nothing, so
        /// the overlay stays without routes.
        /// </summary>
        private void AddDefaultMapRoute(GMapOverlay routesOverlay, IEnumerable<GPSpos> positions)
        {
            if (routesOverlay == null || positions == null)
                return;

            var route = CreateMapRoute("Route R117", GetDefaultMapRouteColor());
            foreach (var position in positions)
                route.Points.Add(new PointLatLng(position.latpos, position.lonpos));

            if (route.Points.Count > 0)
                routesOverlay.Routes.Add(route);
        }

        /// <summary>
        /// Splits the route into runs whose segments fall into the same color bucket. AccX and AccY
        /// use a fixed range; the other modes use the min and max of the matched values. It returns
        /// false when fewer than two positions exist, when no position has a value, or when an
        /// automatic range spreads less than 1e-6, and the caller then draws the plain route.
        /// </summary>
        private bool TryAddColorizedMapRoutes(GMapOverlay routesOverlay, IList<GPSpos> mapPositions, MapRouteColorMode colorMode)
        {
            if (routesOverlay == null || mapPositions == null || mapPositions.Count < 2)
                return false;

            MapRouteValueInfo info = GetMapRouteValueInfo(colorMode);
            List<MapRoutePointValue> pointValues = BuildMapRoutePointValues(mapPositions, colorMode);
            List<double> values = pointValues.Where(value => value.HasValue).Select(value => value.Value).ToList();
            if (values.Count == 0)
                return false;

            double minimumValue = values.Min();
            double maximumValue = values.Max();
            double configuredMinimumValue;
            double configuredMaximumValue;
            bool useConfiguredRange = TryGetFixedMapRouteColorRange(colorMode, out configuredMinimumValue, out configuredMaximumValue);
            if (useConfiguredRange)
            {
                minimumValue = configuredMinimumValue;
                maximumValue = configuredMaximumValue;
            }
            if (!useConfiguredRange && Math.Abs(maximumValue - minimumValue) < 1e-6)
                return false;

            // The range is kept with this overlay, so the legend shows the range that this
            // overlay's colors use whenever it is shown.
            mapRouteLegendRangesByOverlay[routesOverlay] = Tuple.Create(minimumValue, maximumValue);
            ShowMapRouteLegend(colorMode, minimumValue, maximumValue);

            GMapRoute currentRoute = null;
            MapRouteSegmentTag currentTag = null;
            int currentBucket = int.MinValue;

            for (int i = 1; i < mapPositions.Count; i++)
            {
                double segmentValue;
                bool hasSegmentValue = TryGetSegmentValue(pointValues[i - 1], pointValues[i], out segmentValue);

                int bucket = hasSegmentValue
                    ? GetMapRouteColorBucket(segmentValue, minimumValue, maximumValue)
                    : -1;

                // A new route starts whenever the bucket changes and begins at the previous point,
                // so consecutive runs share an end point and the line has no breaks. Example:
                // segment buckets 3, 3, 5 give one route over points 0 to 2 and a second over
                // points 2 to 3. Segments without a value use bucket -1 and the default color.
                if (currentRoute == null || bucket != currentBucket)
                {
                    Color color = hasSegmentValue
                        ? GetMapRouteColor(colorMode, bucket)
                        : GetDefaultMapRouteColor();
                    currentRoute = CreateMapRoute(info.Label, color);
                    currentRoute.Points.Add(new PointLatLng(mapPositions[i - 1].latpos, mapPositions[i - 1].lonpos));
                    currentRoute.Points.Add(new PointLatLng(mapPositions[i].latpos, mapPositions[i].lonpos));
                    currentTag = new MapRouteSegmentTag
                    {
                        Label = info.Label,
                        Unit = info.Unit
                    };
                    currentRoute.Tag = currentTag;
                    routesOverlay.Routes.Add(currentRoute);
                    currentBucket = bucket;
                }
                else
                {
                    currentRoute.Points.Add(new PointLatLng(mapPositions[i].latpos, mapPositions[i].lonpos));
                }

                // Each run's tag collects the values of its segments, for use when the route is
                // hovered.
                if (hasSegmentValue && currentTag != null)
                    currentTag.AddValue(segmentValue);
            }

            return routesOverlay.Routes.Count > 0;
        }

        /// <summary>
        /// A segment's value is the mean of its two end values (40 and 60 give 50). If only one end
        /// has a value, that value is used, with the end point checked first. If neither has one,
        /// it returns false with 0.0.
        /// </summary>
        private bool TryGetSegmentValue(MapRoutePointValue startValue, MapRoutePointValue endValue, out double segmentValue)
        {
            if (startValue != null && startValue.HasValue && endValue != null && endValue.HasValue)
            {
                segmentValue = (startValue.Value + endValue.Value) / 2.0;
                return true;
            }

            if (endValue != null && endValue.HasValue)
            {
                segmentValue = endValue.Value;
                return true;
            }

            if (startValue != null && startValue.HasValue)
            {
                segmentValue = startValue.Value;
                return true;
            }

            segmentValue = 0.0;
            return false;
        }

        /// <summary>
        /// Reads the chosen color mode from the selected item, or from the typed text when nothing
        /// is selected. The match ignores case and surrounding spaces, and any unknown or empty
        /// entry means no coloring.
        /// </summary>
        private MapRouteColorMode GetSelectedMapRouteColorMode()
        {
            string selected = MapItemColor?.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selected))
                selected = MapItemColor?.Text;

            switch ((selected ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "SPEED":
                    return MapRouteColorMode.Speed;
                case "ACC-X":
                    return MapRouteColorMode.AccX;
                case "ACC-Y":
                    return MapRouteColorMode.AccY;
                case "ACC-Z":
                    return MapRouteColorMode.AccZ;
                case "TEMP":
                    return MapRouteColorMode.Temp;
                default:
                    return MapRouteColorMode.None;
            }
        }

        /// <summary>
        /// Supplies the legend title and the unit. A unit of "g" also switches the legend to two
        /// decimals.
        /// </summary>
        private MapRouteValueInfo GetMapRouteValueInfo(MapRouteColorMode colorMode)
        {
            switch (colorMode)
            {
                case MapRouteColorMode.Speed:
                    return new MapRouteValueInfo("Speed", "km/h");
                case MapRouteColorMode.AccX:
                    return new MapRouteValueInfo("Acc-X", "g");
                case MapRouteColorMode.AccY:
                    return new MapRouteValueInfo("Acc-Y", "g");
                case MapRouteColorMode.AccZ:
                    return new MapRouteValueInfo("Acc-Z", "g");
                case MapRouteColorMode.Temp:
                    return new MapRouteValueInfo("Temp", "C");
                default:
                    return new MapRouteValueInfo("Route", string.Empty);
            }
        }

        /// <summary>
        /// Only the lateral and longitudinal accelerations use a fixed scale, so their colors mean
        /// the same thing on every trip. Other modes return false and scale to the trip's own min
        /// and max.
        /// </summary>
        private bool TryGetFixedMapRouteColorRange(MapRouteColorMode colorMode, out double minimumValue, out double maximumValue)
        {
            switch (colorMode)
            {
                case MapRouteColorMode.AccX:
                    minimumValue = MapAccelerationXColorMinimumG;
                    maximumValue = MapAccelerationXColorMaximumG;
                    return true;
                case MapRouteColorMode.AccY:
                    minimumValue = MapAccelerationYColorMinimumG;
                    maximumValue = MapAccelerationYColorMaximumG;
                    return true;
                default:
                    minimumValue = 0.0;
                    maximumValue = 0.0;
                    return false;
            }
        }

        /// <summary>
        /// Scales a raw IMU reading so that ImuDigitalHalfRange maps to 2 g; for example a reading
        /// of half of ImuDigitalHalfRange gives 1 g, and a negative reading gives negative g unless
        /// the absolute value is requested.
        /// </summary>
        internal static double ConvertImuDigitalToG(double digitalValue, bool useAbsoluteValue = false)
        {
            double g = digitalValue / ImuDigitalHalfRange * 2.0;
            return useAbsoluteValue ? Math.Abs(g) : g;
        }

        private static double ConvertMapOrientedAccelerationDigitalToG(double orientedDigitalValue)
        {
            // The sign of the oriented value is flipped before conversion, and the result keeps
            // its sign, so braking and acceleration, or left and right, stay apart.
            return ConvertImuDigitalToG(-orientedDigitalValue, false);
        }

        /// <summary>
        /// An orientation is only looked up when exactly one vehicle is being analysed, matched by
        /// vehicle id ignoring case. Otherwise, or when no row matches, it returns null.
        /// </summary>
        private DeviceOrientationRow GetCurrentMapDeviceOrientation()
        {
            if (currentAnalysisVehicleIds.Count != 1)
                return null;

            string vehicleId = currentAnalysisVehicleIds.Single();
            return deviceOrientationRows.FirstOrDefault(row =>
                row != null &&
                string.Equals(row.VehicleId, vehicleId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Chooses the sample series and the value selector for the mode and returns one value per
        /// map position. AccX and AccY go through the device orientation and keep their sign, while
        /// AccZ uses the raw Z axis as an absolute value. Any other mode yields a list of empty
        /// values with the same count.
        /// </summary>
        private List<MapRoutePointValue> BuildMapRoutePointValues(IList<GPSpos> mapPositions, MapRouteColorMode colorMode)
        {
            DeviceOrientationRow orientation = GetCurrentMapDeviceOrientation();
            switch (colorMode)
            {
                case MapRouteColorMode.Speed:
                    return BuildMapRoutePointValues(
                        mapPositions,
                        GetOrderedVelocitySamples(),
                        sample => sample.timestamp,
                        sample => sample.Velocity);
                case MapRouteColorMode.AccX:
                    return BuildMapRoutePointValues(
                        mapPositions,
                        GetOrderedDsnSamples(),
                        sample => sample.timestamp,
                        sample => ConvertMapOrientedAccelerationDigitalToG(
                            DeviceOrientationAxisTransform.GetLongitudinalValue(orientation, sample.ValueX, sample.ValueY, sample.ValueZ)));
                case MapRouteColorMode.AccY:
                    return BuildMapRoutePointValues(
                        mapPositions,
                        GetOrderedDsnSamples(),
                        sample => sample.timestamp,
                        sample => ConvertMapOrientedAccelerationDigitalToG(
                            DeviceOrientationAxisTransform.GetLateralValue(orientation, sample.ValueX, sample.ValueY, sample.ValueZ)));
                case MapRouteColorMode.AccZ:
                    return BuildMapRoutePointValues(
                        mapPositions,
                        GetOrderedDsnSamples(),
                        sample => sample.timestamp,
                        sample => ConvertImuDigitalToG(sample.ValueZ, true));
                case MapRouteColorMode.Temp:
                    // Decided once before the loop, so every point uses the same temperature
                    // field.
                    bool useTempMax = ShouldUseTempMaxTemperature();
                    return BuildMapRoutePointValues(
                        mapPositions,
                        GetOrderedTemperatureSamples(),
                        sample => sample.timestamp,
                        sample => GetTemperatureValue(sample, useTempMax));
                default:
                    return mapPositions.Select(position => new MapRoutePointValue()).ToList();
            }
        }

        /// <summary>
        /// The result is aligned by index with mapPositions, because TryAddColorizedMapRoutes pairs
        /// pointValues[i] with mapPositions[i]. A position with no matching sample gets an entry
        /// without a value instead of being skipped, which keeps that alignment.
        /// </summary>
        private List<MapRoutePointValue> BuildMapRoutePointValues<TSample>(
            IList<GPSpos> mapPositions,
            IList<TSample> samples,
            Func<TSample, ulong> timestampSelector,
            Func<TSample, double> valueSelector)
        {
            var values = new List<MapRoutePointValue>(mapPositions != null ? mapPositions.Count : 0);
            if (mapPositions == null)
                return values;

            foreach (var position in mapPositions)
            {
                double value;
                if (TryFindNearestSampleValue(samples, position.timestamp, timestampSelector, valueSelector, out value))
                    values.Add(new MapRoutePointValue { HasValue = true, Value = value });
                else
                    values.Add(new MapRoutePointValue());
            }

            return values;
        }
    }
}
