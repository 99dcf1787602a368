/*
 * Draws a recorded GPS track on the GMap.NET map and can colour it by speed, IMU acceleration or
 * temperature, with a legend panel and hover tooltips. AddRoute clears the old overlays and
 * caches, builds the map positions, and then either splits the track into colour-bucketed route
 * pieces or draws one orange route, before adding start, end, gap and coordinate markers. For
 * colouring, each GPS point is matched by timestamp to the nearest telemetry sample through a
 * binary search. Each segment's value is mapped to a bucket, and the bucket's colour is
 * interpolated from a palette. The legend gradient is painted from mapRouteLegendColorMode.
 * Tooltips use lastMapMouseLocation, hoveredMapRoute and the sample lists cached by AddRoute, and
 * the legend and tooltip helpers do nothing while their controls are null.
 */
#nullable disable
#pragma warning disable SYSLIB0014 // Type or member is obsolete
#pragma warning disable CS0436 // Type conflicts with imported type

using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.Collections;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;
using System.Linq;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.MapProviders;
using GMap.NET.WindowsForms.ToolTips;
using GMap.NET.WindowsForms.Markers;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using System.Windows.Forms.DataVisualization.Charting.ChartTypeRegistries;
using GMap.NET.Projections;
using PdfSharp.Fonts;
using PdfSharp.Drawing;
using System.DirectoryServices;
using TimelineExtractor;
using System.Diagnostics.CodeAnalysis;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Creates the shared tooltip used for route hover text; ShowMapRouteToolTip does nothing
        /// until this has run.
        /// </summary>
        private void InitializeMapRouteTooltip()
        {
            // ShowAlways lets the tip appear even when the form is not the active window; the 5000
            // ms pop delay matches the duration passed to Show later.
            mapRouteToolTip = new ToolTip
            {
                AutoPopDelay = 5000,
                InitialDelay = 150,
                ReshowDelay = 100,
                ShowAlways = true
            };
        }

        /// <summary>
        /// Builds the legend once, as a child of the map control, hidden until ShowMapRouteLegend
        /// fills it.
        /// </summary>
        private void InitializeMapRouteLegend()
        {
            // Without the map there is nothing to attach to, and a non-null panel means the legend
            // already exists, so repeated calls do not stack duplicate panels.
            if (gmap == null || mapRouteLegendPanel != null)
            {
                return;
            }

            // The 260x70 size is the basis for the child layout below and for the bottom-right
            // placement in PositionMapRouteLegend.
            mapRouteLegendPanel = new Panel
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Size = new Size(260, 70),
                Visible = false
            };

            // The title gets a bold copy of the form font; AutoEllipsis truncates long titles such
            // as "Speed (km/h)" that overflow the 242 px width.
            mapRouteLegendTitleLabel = new Label
            {
                AutoEllipsis = true,
                Font = new Font(Font, FontStyle.Bold),
                Location = new Point(8, 6),
                Size = new Size(242, 17),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The gradient strip draws nothing by itself; its colours come entirely from the Paint
            // handler attached next.
            mapRouteLegendGradientPanel = new Panel
            {
                BackColor = Color.Transparent,
                Location = new Point(10, 28),
                Size = new Size(238, 14)
            };
            mapRouteLegendGradientPanel.Paint += MapRouteLegendGradientPanel_Paint;
            // The three value labels are each 88 px wide, at x = 8, 85 and 164, so they span 8 to
            // 252 px under the 238 px gradient, left-, centre- and right-aligned to its ends and
            // middle.
            mapRouteLegendMinLabel = CreateMapRouteLegendValueLabel(new Point(8, 46), ContentAlignment.MiddleLeft);
            mapRouteLegendMidLabel = CreateMapRouteLegendValueLabel(new Point(85, 46), ContentAlignment.MiddleCenter);
            mapRouteLegendMaxLabel = CreateMapRouteLegendValueLabel(new Point(164, 46), ContentAlignment.MiddleRight);

            mapRouteLegendPanel.Controls.Add(mapRouteLegendTitleLabel);
            mapRouteLegendPanel.Controls.Add(mapRouteLegendGradientPanel);
            mapRouteLegendPanel.Controls.Add(mapRouteLegendMinLabel);
            mapRouteLegendPanel.Controls.Add(mapRouteLegendMidLabel);
            mapRouteLegendPanel.Controls.Add(mapRouteLegendMaxLabel);
            // Because the legend is a child of the map, its Location is in map client coordinates.
            gmap.Controls.Add(mapRouteLegendPanel);

            // Repositions on every map resize so the legend stays anchored to the bottom-right
            // corner.
            gmap.Resize += (sender, args) => PositionMapRouteLegend();
            PositionMapRouteLegend();
        }

        /// <summary>
        /// Shared factory for the min, mid and max labels; only position and alignment differ
        /// between them.
        /// </summary>
        private Label CreateMapRouteLegendValueLabel(Point location, ContentAlignment alignment)
        {
            return new Label
            {
                AutoEllipsis = true,
                Font = new Font(Font.FontFamily, 8f, FontStyle.Regular),
                Location = location,
                Size = new Size(88, 16),
                TextAlign = alignment
            };
        }

        /// <summary>
        /// Pins the legend to the map's bottom-right corner.
        /// </summary>
        private void PositionMapRouteLegend()
        {
            if (gmap == null || mapRouteLegendPanel == null)
            {
                return;
            }

            const int margin = 12;
            // With an 800x600 client area the panel lands at (800-260-12, 600-70-12) = (528, 518);
            // Math.Max keeps it at least 8 px from the top and left edges when the map is smaller
            // than the panel plus margin.
            mapRouteLegendPanel.Location = new Point(
                Math.Max(8, gmap.ClientSize.Width - mapRouteLegendPanel.Width - margin),
                Math.Max(8, gmap.ClientSize.Height - mapRouteLegendPanel.Height - margin));
            // Keeps the legend above the other child controls of the map after it moves.
            mapRouteLegendPanel.BringToFront();
        }

        /// <summary>
        /// Fills and shows the legend for a colour mode and value range; mode None hides it
        /// instead.
        /// </summary>
        private void ShowMapRouteLegend(MapRouteColorMode colorMode, double minimumValue, double maximumValue)
        {
            if (mapRouteLegendPanel == null || colorMode == MapRouteColorMode.None)
            {
                HideMapRouteLegend();
                return;
            }

            MapRouteValueInfo valueInfo = GetMapRouteValueInfo(colorMode);
            // The mode must be stored before the Invalidate below, because the Paint handler reads
            // it to pick the palette.
            mapRouteLegendColorMode = colorMode;
            // The unit is appended only when present, e.g. "Acc-X (g)", while the fallback "Route"
            // info has no unit and shows just its label.
            mapRouteLegendTitleLabel.Text = string.IsNullOrWhiteSpace(valueInfo.Unit)
                ? valueInfo.Label
                : valueInfo.Label + " (" + valueInfo.Unit + ")";
            mapRouteLegendMinLabel.Text = FormatMapRouteLegendValue(minimumValue, valueInfo.Unit);
            // The middle label is the plain arithmetic mean, e.g. 0 and 120 give 60.0.
            mapRouteLegendMidLabel.Text = FormatMapRouteLegendValue((minimumValue + maximumValue) / 2.0, valueInfo.Unit);
            mapRouteLegendMaxLabel.Text = FormatMapRouteLegendValue(maximumValue, valueInfo.Unit);
            mapRouteLegendPanel.Visible = true;
            // Forces the gradient to repaint with the new mode's palette.
            mapRouteLegendGradientPanel.Invalidate();
            PositionMapRouteLegend();
        }

        /// <summary>
        /// Besides hiding the panel, the mode is reset so any later paint of the gradient returns
        /// early.
        /// </summary>
        private void HideMapRouteLegend()
        {
            if (mapRouteLegendPanel != null)
            {
                mapRouteLegendPanel.Visible = false;
            }
            mapRouteLegendColorMode = MapRouteColorMode.None;
        }

        /// <summary>
        /// Acceleration in g gets two decimals; every other unit gets one. The "N" formats use the
        /// current culture's separators.
        /// </summary>
        private string FormatMapRouteLegendValue(double value, string unit)
        {
            string numberFormat = string.Equals(unit, "g", StringComparison.OrdinalIgnoreCase) ? "N2" : "N1";
            return value.ToString(numberFormat);
        }

        /// <summary>
        /// Paints the legend strip as one coloured block per colour bucket, using the same
        /// GetMapRouteColor as the route segments so legend and track match.
        /// </summary>
        private void MapRouteLegendGradientPanel_Paint(object sender, PaintEventArgs e)
        {
            if (mapRouteLegendColorMode == MapRouteColorMode.None)
            {
                return;
            }

            Rectangle rect = mapRouteLegendGradientPanel.ClientRectangle;
            // A zero-sized strip, e.g. while the map is minimised, would give empty rectangles, so
            // painting stops here.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            for (int bucket = 0; bucket < MapRouteColorBucketCount; bucket++)
            {
                // Floor for the left edge and Ceiling for the right edge make neighbouring blocks
                // touch or overlap by a pixel, so fractional widths never leave gaps; Math.Max(1,
                // …) keeps each bucket at least 1 px wide.
                int x = (int)Math.Floor(bucket * rect.Width / (double)MapRouteColorBucketCount);
                int nextX = (int)Math.Ceiling((bucket + 1) * rect.Width / (double)MapRouteColorBucketCount);
                using SolidBrush brush = new SolidBrush(GetMapRouteColor(mapRouteLegendColorMode, bucket));
                e.Graphics.FillRectangle(brush, x, 0, Math.Max(1, nextX - x), rect.Height);
            }

            using Pen borderPen = new Pen(Color.FromArgb(128, 128, 128));
            // The border is drawn one pixel inside the width and height so its right and bottom
            // edges stay within the client area.
            e.Graphics.DrawRectangle(borderPen, 0, 0, rect.Width - 1, rect.Height - 1);
        }

        /// <summary>
        /// Configures the map provider, start view, drag button and route hover events once; the
        /// mapInitialized flag turns later calls into no-ops so event handlers are not attached
        /// twice.
        /// </summary>
        private void InitializeMap()
        {
            LogStartup("InitializeMap enter");
            if (mapInitialized)
            {
                LogStartup("InitializeMap skipped | already initialized");
                return;
            }

            // Choose map provider
            gmap.MapProvider = GoogleMapProvider.Instance;
            // ServerAndCache fetches tiles online and also reads and writes the local tile cache.
            GMaps.Instance.Mode = AccessMode.ServerAndCache;           // online mode with cache

            // Set initial location (e.g., Berlin)
            gmap.Position = new PointLatLng(52.5200, 13.4050);
            // Zoom is bounded to levels 2 through 18, and the starting zoom of 10 lies inside that
            // range.
            gmap.MinZoom = 2;
            gmap.MaxZoom = 18;
            gmap.Zoom = 10;
            gmap.ShowCenter = false;
            gmap.DragButton = MouseButtons.Left;
            // These three handlers feed lastMapMouseLocation and hoveredMapRoute, which the
            // tooltip code depends on.
            gmap.MouseMove += Gmap_MouseMove;
            gmap.OnRouteEnter += Gmap_OnRouteEnter;
            gmap.OnRouteLeave += Gmap_OnRouteLeave;
            mapInitialized = true;
            LogStartup("InitializeMap exit");
        }
        /// <summary>
        /// Rebuilds the whole map view from GPSposList and gpsCoordinates: clears old overlays,
        /// legend and tooltip caches, draws the route, centres the view and adds markers.
        /// </summary>
        private void AddRoute()
        {
            while (gmap.Overlays.Count > 0)
            {
                // Remove the first overlay from the GMap map
                gmap.Overlays.RemoveAt(0);
            }

            // The tooltip caches are emptied together with the overlays so that hovering during
            // the rebuild cannot use samples from the previous data set.
            gmap.Overlays.Clear();
            gmap.Refresh();
            HideMapRouteLegend();
            mapTooltipPositions.Clear();
            mapTooltipVelocitySamples.Clear();
            mapTooltipDsnSamples.Clear();
            mapTooltipTemperatureSamples.Clear();
            if (!IsFastGraphImportActive)
            {
                // Outside fast graph import, pending UI messages are pumped so the cleared map is
                // shown before the rebuild continues.
                Application.DoEvents();
                Thread.Sleep(1);
            }

            // With neither track points nor named coordinates there is nothing to draw; a note is
            // logged and the map stays empty.
            if (GPSposList.Count() == 0 && gpsCoordinates.Count() == 0)
            {
                SysLog.Text += "Note: No valid GPS/GNSS entries found\r\n";
                return;
            }

            List<GPSpos> mapPositions = BuildMapGpsPositions(GPSposList, 2.0);
            // The filtered position list can be empty even when GPSposList was not, so the same
            // check is repeated on the result.
            if (mapPositions.Count == 0 && gpsCoordinates.Count() == 0)
            {
                SysLog.Text += "Note: No valid GPS/GNSS entries found\r\n";
                return;
            }
            GMapOverlay routesOverlay = new GMapOverlay("routes");
            // These caches are captured once per rebuild and then reused by every tooltip lookup,
            // instead of being fetched again on each mouse move.
            mapTooltipPositions = mapPositions.Count > 0 ? mapPositions : new List<GPSpos>();
            mapTooltipVelocitySamples = GetOrderedVelocitySamples();
            mapTooltipDsnSamples = GetOrderedDsnSamples();
            mapTooltipTemperatureSamples = GetOrderedTemperatureSamples();

            if (mapPositions.Count > 0)
            {
                MapRouteColorMode colorMode = GetSelectedMapRouteColorMode();
                // The single orange route is the fallback both when no colour channel is selected
                // and when colouring gives up, e.g. with fewer than two points, no matching
                // samples or a flat value range.
                if (colorMode == MapRouteColorMode.None || !TryAddColorizedMapRoutes(routesOverlay, mapPositions, colorMode))
                {
                    AddDefaultMapRoute(routesOverlay, mapPositions);
                }
            }
            else
            {
                // add route from GPS lists. BSM etc. should be in same sequence with same timestamps
                AddDefaultMapRoute(routesOverlay, gpsCoordinates);
            }
            // The view is centred on the midpoint of the first and last points, not on the track's
            // bounding box; a track from (52.0, 13.0) to (53.0, 14.0) centres at (52.5, 13.5).
            if (mapPositions.Count > 0)
                gmap.Position = new PointLatLng((mapPositions[0].latpos + mapPositions[mapPositions.Count - 1].latpos) / 2,
                                            (mapPositions[0].lonpos + mapPositions[mapPositions.Count - 1].lonpos) / 2);
            else
                gmap.Position = new PointLatLng((gpsCoordinates[0].latpos + gpsCoordinates[gpsCoordinates.Count - 1].latpos) / 2,
                                            (gpsCoordinates[0].lonpos + gpsCoordinates[gpsCoordinates.Count - 1].lonpos) / 2);
            // Start, end and hourly markers are placed only for the filtered track, not for the
            // named coordinate list.
            if (mapPositions.Count > 0)
            {
                AddMarker(mapPositions[0].latpos, mapPositions[0].lonpos, "Start", GMarkerGoogleType.green);
                AddMarker(mapPositions[mapPositions.Count - 1].latpos, mapPositions[mapPositions.Count - 1].lonpos, "End", GMarkerGoogleType.red_dot);
                AddHourlyMarkers(mapPositions);
            }
            // Each filtered position whose distanceTo exceeds 20 gets a yellow marker labelled
            // with that distance, rounded to a whole number.
            if (ShowGaps.Checked)
            {
                foreach (GPSpos pos in mapPositions)
                {
                    if (pos.distanceTo > 20)
                        AddMarker(pos.latpos, pos.lonpos, "Gap: " + pos.distanceTo.ToString("N0"), GMarkerGoogleType.yellow);
                }
            }

            // Named coordinates always get a blue marker with their name, whether or not a track
            // was drawn.
            foreach (GPSpos pos in gpsCoordinates)
            {
                AddMarker(pos.latpos, pos.lonpos, pos.name, GMarkerGoogleType.blue_dot);
            }

            // The overlay just built is kept as PreviousroutesOverlay before being added to the
            // map.
            PreviousroutesOverlay = routesOverlay;
            gmap.Overlays.Add(routesOverlay);
            gmap.Refresh();
            // The zoom is set to 9, UI messages may be pumped, and then the zoom is set to 10, so
            // the view ends at zoom 10 after the rebuild.
            gmap.Zoom = 9;
            this.Refresh();
            if (!IsFastGraphImportActive)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }
            gmap.Zoom = 10;
        }

        /// <summary>
        /// Orange is used for uncoloured routes and for segments that have no telemetry value.
        /// </summary>
        private Color GetDefaultMapRouteColor()
        {
            return Color.Orange;
        }

        /// <summary>
        /// Returns an empty route with a 3 px stroke of the given colour; the constructor is given
        /// one placeholder point, which is removed again, so callers add every point themselves.
        /// </summary>
        private GMapRoute CreateMapRoute(string name, Color color)
        {
            PointLatLng dummy = new PointLatLng(52.5200, 13.4050);
            GMapRoute route = new GMapRoute(new PointLatLng[] { dummy }, name)
            {
                // IsHitTestVisible is required for the OnRouteEnter and OnRouteLeave events that
                // drive the tooltips.
                Stroke = new Pen(color, 3),
                IsHitTestVisible = true
            };
            route.Points.Clear();
            return route;
        }

        /// <summary>
        /// Draws the positions as one continuous route in the default colour; the route has no tag,
        /// so its own tooltip text is empty unless telemetry text is found.
        /// </summary>
        private void AddDefaultMapRoute(GMapOverlay routesOverlay, IEnumerable<GPSpos> positions)
        {
            if (routesOverlay == null || positions == null)
            {
                return;
            }

            GMapRoute route = CreateMapRoute("Route R117", GetDefaultMapRouteColor());
            foreach (GPSpos position in positions)
            {
                route.Points.Add(new PointLatLng(position.latpos, position.lonpos));
            }

            // A route with no points is not added, so an empty sequence leaves the overlay
            // unchanged.
            if (route.Points.Count > 0)
            {
                routesOverlay.Routes.Add(route);
            }
        }

        /// <summary>
        /// Splits the track into consecutive runs of segments that share a colour bucket and adds
        /// one route per run. It returns false, leaving the caller to draw the default route, when
        /// there are fewer than two points, no valid values or a flat data range.
        /// </summary>
        private bool TryAddColorizedMapRoutes(GMapOverlay routesOverlay, IList<GPSpos> mapPositions, MapRouteColorMode colorMode)
        {
            if (routesOverlay == null || mapPositions == null || mapPositions.Count < 2)
                return false;

            MapRouteValueInfo valueInfo = GetMapRouteValueInfo(colorMode);
            // pointValues has exactly one entry per map position, so pointValues[i] below lines up
            // with mapPositions[i].
            List<MapRoutePointValue> pointValues = BuildMapRoutePointValues(mapPositions, colorMode);
            List<double> validValues = pointValues
                .Where(value => value.HasValue)
                .Select(value => value.Value)
                .ToList();
            if (validValues.Count == 0)
                return false;

            double minimumValue = validValues.Min();
            double maximumValue = validValues.Max();
            // Acc-X and Acc-Y use a fixed colour range instead of the data's min and max, so
            // colours stay comparable between recordings.
            if (TryGetFixedMapRouteColorRange(colorMode, out double fixedMinimumValue, out double fixedMaximumValue))
            {
                minimumValue = fixedMinimumValue;
                maximumValue = fixedMaximumValue;
            }
            // Only data-derived ranges are checked for flatness: a spread under 1e-6 would make
            // every bucket the same, so colouring is abandoned.
            if (!TryGetFixedMapRouteColorRange(colorMode, out _, out _) && Math.Abs(maximumValue - minimumValue) < 0.000001)
                return false;

            // The legend is shown with the same range that the buckets use below.
            ShowMapRouteLegend(colorMode, minimumValue, maximumValue);

            GMapRoute currentRoute = null;
            MapRouteSegmentTag currentRouteTag = null;
            int currentBucket = int.MinValue;
            // Each iteration handles the segment from point index-1 to index, so n points give n-1
            // segments.
            for (int index = 1; index < mapPositions.Count; index++)
            {
                bool hasSegmentValue = TryGetSegmentValue(pointValues[index - 1], pointValues[index], out double segmentValue);
                // Segments without a value get bucket -1, so consecutive no-data segments merge
                // into one default-coloured route and never join a coloured one.
                int bucket = hasSegmentValue ? GetMapRouteColorBucket(segmentValue, minimumValue, maximumValue) : -1;
                // A new route begins whenever the bucket changes. It starts at the previous point,
                // so the new piece joins the old one without a visual gap.
                if (currentRoute == null || bucket != currentBucket)
                {
                    Color routeColor = hasSegmentValue
                        ? GetMapRouteColor(colorMode, bucket)
                        : GetDefaultMapRouteColor();
                    currentRoute = CreateMapRoute(valueInfo.Label, routeColor);
                    currentRoute.Points.Add(new PointLatLng(mapPositions[index - 1].latpos, mapPositions[index - 1].lonpos));
                    currentRoute.Points.Add(new PointLatLng(mapPositions[index].latpos, mapPositions[index].lonpos));
                    currentRouteTag = new MapRouteSegmentTag
                    {
                        Label = valueInfo.Label,
                        Unit = valueInfo.Unit
                    };
                    currentRoute.Tag = currentRouteTag;
                    routesOverlay.Routes.Add(currentRoute);
                    currentBucket = bucket;
                }
                else
                {
                    // Segments in the same bucket only extend the current route by their end
                    // point.
                    currentRoute.Points.Add(new PointLatLng(mapPositions[index].latpos, mapPositions[index].lonpos));
                }

                // Every segment value in the run is added to the route's tag, so the tooltip
                // fallback can show the min and max of that run.
                if (hasSegmentValue && currentRouteTag != null)
                {
                    currentRouteTag.AddValue(segmentValue);
                }
            }

            return routesOverlay.Routes.Count > 0;
        }

        /// <summary>
        /// Value for one segment: the mean of both end values when both exist (40 and 60 give 50),
        /// otherwise whichever end has a value, preferring the end point, otherwise none.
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
        /// Reads the colour choice from the MapItemColor box, falling back to its typed text when
        /// nothing is selected; the comparison is case-insensitive and ignores surrounding spaces.
        /// </summary>
        private MapRouteColorMode GetSelectedMapRouteColorMode()
        {
            string selectedMapItem = MapItemColor?.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selectedMapItem))
            {
                selectedMapItem = MapItemColor?.Text;
            }

            switch ((selectedMapItem ?? string.Empty).Trim().ToUpperInvariant())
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
                    // Any other text, including empty, turns colouring off.
                    return MapRouteColorMode.None;
            }
        }

        /// <summary>
        /// Label and unit per mode. The unit "g" also selects the finer number formats in the
        /// legend and tooltip, so changing it changes formatting.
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
        /// Supplies a fixed colour range for Acc-X and Acc-Y only; the other modes return false and
        /// use the data's own min and max.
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
                    // Acc-Y starts at 0 because its values are converted as absolute g, so they
                    // are never negative.
                    minimumValue = 0.0;
                    maximumValue = MapAccelerationYColorMaximumG;
                    return true;
                default:
                    minimumValue = 0.0;
                    maximumValue = 0.0;
                    return false;
            }
        }

        /// <summary>
        /// Scales a raw IMU reading so that a reading of ImuDigitalHalfRange becomes 2.0 g and half
        /// of it becomes 1.0 g; useAbsoluteValue drops the sign.
        /// </summary>
        internal static double ConvertImuDigitalToG(double digitalValue, bool useAbsoluteValue)
        {
            double valueInG = digitalValue / ImuDigitalHalfRange * 2.0;
            return useAbsoluteValue ? Math.Abs(valueInG) : valueInG;
        }

        private List<MapRoutePointValue> BuildMapRoutePointValues(IList<GPSpos> mapPositions, MapRouteColorMode colorMode)
        {
            switch (colorMode)
            {
                case MapRouteColorMode.Speed:
                    return BuildMapRoutePointValues(mapPositions, GetOrderedVelocitySamples(), sample => sample.timestamp, sample => sample.Velocity);
                case MapRouteColorMode.AccX:
                    // Acc-X keeps its sign for colouring, while Acc-Y and Acc-Z below use absolute
                    // values.
                    return BuildMapRoutePointValues(mapPositions, GetOrderedDsnSamples(), sample => sample.timestamp, sample => ConvertImuDigitalToG(sample.ValueX, false));
                case MapRouteColorMode.AccY:
                    return BuildMapRoutePointValues(mapPositions, GetOrderedDsnSamples(), sample => sample.timestamp, sample => ConvertImuDigitalToG(sample.ValueY, true));
                case MapRouteColorMode.AccZ:
                    return BuildMapRoutePointValues(mapPositions, GetOrderedDsnSamples(), sample => sample.timestamp, sample => ConvertImuDigitalToG(sample.ValueZ, true));
                case MapRouteColorMode.Temp:
                    // The temperature variant flag is read once, before mapping, rather than once
                    // per point.
                    bool useTempMax = ShouldUseTempMaxTemperature();
                    return BuildMapRoutePointValues(mapPositions, GetOrderedTemperatureSamples(), sample => sample.timestamp, sample => GetTemperatureValue(sample, useTempMax));
                default:
                    // For mode None every position gets an empty value, so the list still matches
                    // the positions one to one.
                    return mapPositions.Select(position => new MapRoutePointValue()).ToList();
            }
        }

        /// <summary>
        /// Looks up a value for each position, in order, from the nearest sample by timestamp;
        /// positions without a usable sample get an empty entry rather than being skipped.
        /// </summary>
        private List<MapRoutePointValue> BuildMapRoutePointValues<TSample>(
            IList<GPSpos> mapPositions,
            IList<TSample> samples,
            Func<TSample, ulong> timestampSelector,
            Func<TSample, double> valueSelector)
        {
            List<MapRoutePointValue> pointValues = new List<MapRoutePointValue>(mapPositions != null ? mapPositions.Count : 0);
            if (mapPositions == null)
            {
                return pointValues;
            }

            foreach (GPSpos position in mapPositions)
            {
                if (TryFindNearestSampleValue(samples, position.timestamp, timestampSelector, valueSelector, out double value))
                {
                    pointValues.Add(new MapRoutePointValue { HasValue = true, Value = value });
                }
                else
                {
                    pointValues.Add(new MapRoutePointValue());
                }
            }

            return pointValues;
        }

        /// <summary>
        /// Like TryFindNearestSample but also extracts the value; a NaN or infinite result counts
        /// as missing, even though the out value is still set.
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

            if (!TryFindNearestSample(samples, timestamp, timestampSelector, out TSample sample))
            {
                return false;
            }

            value = valueSelector(sample);
            return IsValidMapRouteValue(value);
        }

        /// <summary>
        /// Binary search for the sample nearest in time. It assumes samples are sorted by ascending
        /// timestamp and returns false for empty input or for a timestamp outside the first-to-last
        /// range, so values are never taken from beyond the ends of the sample list.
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
            if (timestamp < firstTimestamp || timestamp > lastTimestamp)
            {
                return false;
            }

            int low = 0;
            int high = samples.Count - 1;
            while (low <= high)
            {
                // The low + (high - low) / 2 form avoids int overflow that low + high could cause
                // on very large lists.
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

            // After a miss, low is the index of the first sample later than the timestamp. Samples
            // 100, 200 and 300 with a query of 240 end with low = 2, so 200 (delta 40) and 300
            // (delta 60) are compared and 200 wins.
            int upperIndex = Math.Min(low, samples.Count - 1);
            int lowerIndex = Math.Max(upperIndex - 1, 0);
            ulong lowerTimestamp = timestampSelector(samples[lowerIndex]);
            ulong upperTimestamp = timestampSelector(samples[upperIndex]);
            // Absolute differences are computed by branch because subtracting a larger ulong would
            // wrap around instead of going negative.
            ulong lowerDelta = timestamp >= lowerTimestamp ? timestamp - lowerTimestamp : lowerTimestamp - timestamp;
            ulong upperDelta = timestamp >= upperTimestamp ? timestamp - upperTimestamp : upperTimestamp - timestamp;
            // On a tie the earlier sample is chosen.
            int nearestIndex = lowerDelta <= upperDelta ? lowerIndex : upperIndex;
            sample = samples[nearestIndex];
            return true;
        }

        private bool IsValidMapRouteValue(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Maps a value onto buckets 0 to count-1 after clamping to the range; with 11 buckets, 25
        /// in 0..100 gives 0.25 * 10 = 2.5, which Math.Round (round half to even) turns into 2.
        /// </summary>
        private int GetMapRouteColorBucket(double value, double minimumValue, double maximumValue)
        {
            double normalized = (value - minimumValue) / (maximumValue - minimumValue);
            normalized = Math.Max(0.0, Math.Min(1.0, normalized));
            return (int)Math.Round(normalized * (MapRouteColorBucketCount - 1));
        }

        /// <summary>
        /// Converts a bucket to a colour by linear RGB interpolation along a palette: Acc-X runs
        /// green, blue, red, and the other modes run blue, cyan, green, yellow, red.
        /// </summary>
        private Color GetMapRouteColor(MapRouteColorMode colorMode, int bucket)
        {
            double normalized = Math.Max(0, Math.Min(MapRouteColorBucketCount - 1, bucket)) / (double)(MapRouteColorBucketCount - 1);
            Color[] palette = colorMode == MapRouteColorMode.AccX
                ? new[]
                {
                    Color.LimeGreen,
                    Color.RoyalBlue,
                    Color.Red
                }
                : new[]
                {
                    Color.RoyalBlue,
                    Color.Cyan,
                    Color.LimeGreen,
                    Color.Yellow,
                    Color.Red
                };

            // With the five-colour palette, normalized 0.6 gives scaled 2.4, so LimeGreen
            // (50,205,50) is blended 40% toward Yellow (255,255,0), giving (132,225,30);
            // normalized 1.0 clamps upperIndex to 4 and gives pure Red.
            double scaled = normalized * (palette.Length - 1);
            int lowerIndex = (int)Math.Floor(scaled);
            int upperIndex = Math.Min(lowerIndex + 1, palette.Length - 1);
            double blend = scaled - lowerIndex;
            Color lower = palette[lowerIndex];
            Color upper = palette[upperIndex];

            int red = (int)Math.Round(lower.R + (upper.R - lower.R) * blend);
            int green = (int)Math.Round(lower.G + (upper.G - lower.G) * blend);
            int blue = (int)Math.Round(lower.B + (upper.B - lower.B) * blend);
            return Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Stores the cursor position for the tooltip and refreshes the tip while over a route, so
        /// the tooltip follows the mouse and its telemetry text updates.
        /// </summary>
        private void Gmap_MouseMove(object sender, MouseEventArgs e)
        {
            lastMapMouseLocation = e.Location;
            if (hoveredMapRoute != null)
            {
                ShowMapRouteToolTip(hoveredMapRoute);
            }
        }
        private void Gmap_OnRouteEnter(GMapRoute item)
        {
            // The route event carries no coordinates, so the screen cursor position is converted
            // to map client coordinates.
            lastMapMouseLocation = gmap.PointToClient(Cursor.Position);
            hoveredMapRoute = item;
            ShowMapRouteToolTip(item);
        }

        private void Gmap_OnRouteLeave(GMapRoute item)
        {
            // The hovered route is cleared only if it is the one being left, so an enter on a new
            // route that arrives first is not undone; the tooltip is hidden either way.
            if (hoveredMapRoute == item)
            {
                hoveredMapRoute = null;
            }
            mapRouteToolTip?.Hide(gmap);
        }

        /// <summary>
        /// Shows the tip 12 px right and 18 px below the last mouse position for 5000 ms; empty
        /// text shows nothing.
        /// </summary>
        private void ShowMapRouteToolTip(GMapRoute route)
        {
            if (mapRouteToolTip == null || gmap == null || route == null)
            {
                return;
            }

            string text = GetMapRouteToolTipText(route);
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            mapRouteToolTip.Show(text, gmap, lastMapMouseLocation.X + 12, lastMapMouseLocation.Y + 18, 5000);
        }

        /// <summary>
        /// Telemetry at the nearest track point takes precedence; the segment tag's min and max are
        /// used only when no such point is found.
        /// </summary>
        private string GetMapRouteToolTipText(GMapRoute route)
        {
            if (TryGetMapRouteTelemetryToolTipText(out string telemetryToolTipText))
            {
                return telemetryToolTipText;
            }

            MapRouteSegmentTag tag = route?.Tag as MapRouteSegmentTag;
            if (tag == null)
            {
                return string.Empty;
            }

            if (!tag.HasValue)
            {
                return tag.Label + ": no data";
            }

            // Values in g use three decimals and a 0.005 tolerance, others one decimal and 0.05.
            // When min and max differ by less than the tolerance, one value is shown, e.g. 1.20
            // and 1.23 km/h give "Speed: 1.2 km/h".
            string numberFormat = string.Equals(tag.Unit, "g", StringComparison.OrdinalIgnoreCase) ? "N3" : "N1";
            double roundingTolerance = string.Equals(tag.Unit, "g", StringComparison.OrdinalIgnoreCase) ? 0.005 : 0.05;
            string valueText = Math.Abs(tag.MaxValue - tag.MinValue) < roundingTolerance
                ? tag.MinValue.ToString(numberFormat)
                : tag.MinValue.ToString(numberFormat) + " - " + tag.MaxValue.ToString(numberFormat);
            return string.IsNullOrWhiteSpace(tag.Unit)
                ? tag.Label + ": " + valueText
                : tag.Label + ": " + valueText + " " + tag.Unit;
        }

        /// <summary>
        /// Builds a multi-line tooltip with date, time, the three acceleration axes, speed and
        /// temperature for the track point nearest the mouse; each value is looked up independently
        /// in the cached sample lists.
        /// </summary>
        private bool TryGetMapRouteTelemetryToolTipText(out string tooltipText)
        {
            tooltipText = string.Empty;
            if (!TryFindNearestMapTooltipPosition(lastMapMouseLocation, out GPSpos mapPosition))
            {
                return false;
            }

            // Track timestamps are treated as Unix epoch milliseconds and shown in local time.
            DateTime localTime = DateTimeOffset.FromUnixTimeMilliseconds((long)mapPosition.timestamp).LocalDateTime;
            bool hasVelocity = TryFindNearestSample(mapTooltipVelocitySamples, mapPosition.timestamp, sample => sample.timestamp, out VxPos velocitySample);
            bool hasDsn = TryFindNearestSample(mapTooltipDsnSamples, mapPosition.timestamp, sample => sample.timestamp, out DSNEntry dsnSample);
            bool useTempMax = ShouldUseTempMaxTemperature();
            bool hasTemperature = TryFindNearestSample(mapTooltipTemperatureSamples, mapPosition.timestamp, sample => sample.timestamp, out PT1xpos temperatureSample);

            StringBuilder tooltipBuilder = new StringBuilder();
            tooltipBuilder.AppendLine(string.Format("Datum: {0:dd.MM.yyyy}", localTime));
            tooltipBuilder.AppendLine(string.Format("Uhrzeit: {0:HH:mm:ss.fff}", localTime));
            // The tooltip shows signed g on all three axes, unlike route colouring, which uses
            // absolute values for Y and Z.
            tooltipBuilder.AppendLine("Acc X: " + FormatMapTooltipValue(hasDsn, hasDsn ? ConvertImuDigitalToG(dsnSample.ValueX, false) : 0.0, "N3", "g"));
            tooltipBuilder.AppendLine("Acc Y: " + FormatMapTooltipValue(hasDsn, hasDsn ? ConvertImuDigitalToG(dsnSample.ValueY, false) : 0.0, "N3", "g"));
            tooltipBuilder.AppendLine("Acc Z: " + FormatMapTooltipValue(hasDsn, hasDsn ? ConvertImuDigitalToG(dsnSample.ValueZ, false) : 0.0, "N3", "g"));
            tooltipBuilder.AppendLine("Speed: " + FormatMapTooltipValue(hasVelocity, hasVelocity ? velocitySample.Velocity : 0.0, "N1", "km/h"));
            tooltipBuilder.AppendLine("Temperatur: " + FormatMapTooltipValue(hasTemperature, hasTemperature ? GetTemperatureValue(temperatureSample, useTempMax) : 0.0, "N1", "C"));

            // TrimEnd removes the newline left by the last AppendLine.
            tooltipText = tooltipBuilder.ToString().TrimEnd();
            return true;
        }
    }
}
