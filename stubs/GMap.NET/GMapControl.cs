// Plain stand-in for GMap.NET (no registry serves GMap.NET and its tile servers are out of reach),
// used by PelvaNix's route map. Only the members the program calls are provided.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using GMap.NET.MapProviders;

namespace GMap.NET.WindowsForms
{
    /// <summary>
    /// A map view without tiles: a light background with the overlays' routes, markers and
    /// tooltips on top. Positions use the Web Mercator projection on 256-pixel tiles, so the world
    /// is 256 * 2^Zoom pixels wide, and Position is drawn at the middle of the control.
    /// </summary>
    public class GMapControl : Control
    {
        private const double MaxLatitude = 85.05112878;

        private PointLatLng position;
        private double zoom;
        private bool dragging;
        private Point dragStart;
        private (double X, double Y) dragStartCentre;
        private GMapMarker hoveredMarker;
        private GMapRoute hoveredRoute;

        public GMapControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(242, 239, 233);
            Overlays = new NotifyingCollection<GMapOverlay>(
                overlay => { overlay.Control = this; Invalidate(); },
                overlay => { overlay.Control = null; Invalidate(); });
        }

        public event Action OnMapZoomChanged;

        public event Action<GMapRoute> OnRouteEnter;

        public event Action<GMapRoute> OnRouteLeave;

        /// <summary>Drawn in list order, so later overlays lie on top.</summary>
        public Collection<GMapOverlay> Overlays { get; }

        /// <summary>
        /// Stored only; nothing in this stub reads it. In GMap.NET, setting the provider switches
        /// the tile source and reloads the map.
        /// </summary>
        public GMapProvider MapProvider { get; set; }

        public int MinZoom { get; set; } = 0;

        public int MaxZoom { get; set; } = 18;

        public bool ShowCenter { get; set; } = true;

        /// <summary>
        /// GMap.NET defaults this to the right button, but this stub defaults to the left, so a
        /// plain left drag pans here.
        /// </summary>
        public MouseButtons DragButton { get; set; } = MouseButtons.Left;

        /// <summary>The geographic position shown at the middle of the control.</summary>
        public PointLatLng Position
        {
            get { return position; }
            set { SetView(value, zoom); }
        }

        /// <summary>Clamped to MinZoom..MaxZoom; a change raises OnMapZoomChanged.</summary>
        public double Zoom
        {
            get { return zoom; }
            set { SetView(position, value); }
        }

        public GPoint FromLatLngToLocal(PointLatLng point)
        {
            (double x, double y) = ToLocal(point);
            return new GPoint((long)Math.Round(x), (long)Math.Round(y));
        }

        public PointLatLng FromLocalToLatLng(int x, int y)
        {
            (double centreX, double centreY) = ToWorld(position, zoom);
            return FromWorld(centreX + x - Width / 2.0, centreY + y - Height / 2.0, zoom);
        }

        /// <summary>Screen positions are computed while painting, so this only asks for a repaint.</summary>
        public void UpdateRouteLocalPosition(GMapRoute route)
        {
            Invalidate();
        }

        /// <summary>Screen positions are computed while painting, so this only asks for a repaint.</summary>
        public void UpdateMarkerLocalPosition(GMapMarker marker)
        {
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var background = new SolidBrush(BackColor))
                g.FillRectangle(background, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            foreach (GMapOverlay overlay in Overlays)
            {
                foreach (GMapRoute route in overlay.Routes.Where(route => route.Points.Count > 1))
                    g.DrawLines(route.Stroke, route.Points.Select(ToLocalF).ToArray());
            }

            foreach (GMapMarker marker in Overlays.SelectMany(overlay => overlay.Markers))
                marker.Draw(g, MarkerBounds(marker));

            // Tooltips come last so that no route or marker covers them.
            foreach (GMapMarker marker in Overlays.SelectMany(overlay => overlay.Markers))
            {
                bool shown = marker.ToolTipMode == MarkerTooltipMode.Always || marker == hoveredMarker;
                if (shown && !string.IsNullOrEmpty(marker.ToolTipText))
                {
                    Rectangle bounds = MarkerBounds(marker);
                    marker.ToolTip.Draw(g, new Point(bounds.Right + 4, bounds.Top + bounds.Height / 2), marker.ToolTipText, Font);
                }
            }

            if (ShowCenter)
            {
                int x = Width / 2, y = Height / 2;
                g.DrawLine(Pens.Red, x - 5, y, x + 5, y);
                g.DrawLine(Pens.Red, x, y - 5, x, y + 5);
            }

            base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (e.Button == DragButton)
            {
                dragging = true;
                dragStart = e.Location;
                dragStartCentre = ToWorld(position, zoom);
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == DragButton)
                dragging = false;
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                PointLatLng centre = FromWorld(
                    dragStartCentre.X - (e.X - dragStart.X),
                    dragStartCentre.Y - (e.Y - dragStart.Y),
                    zoom);
                SetView(centre, zoom);
            }

            UpdateHover(e.Location);
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            UpdateHover(null);
            base.OnMouseLeave(e);
        }

        /// <summary>Zooms one whole level per wheel step and keeps the point under the pointer in place.</summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            double newZoom = Math.Max(MinZoom, Math.Min(MaxZoom, Math.Round(zoom) + Math.Sign(e.Delta)));
            if (newZoom != zoom)
            {
                (double x, double y) = ToWorld(FromLocalToLatLng(e.X, e.Y), newZoom);
                SetView(FromWorld(x - (e.X - Width / 2.0), y - (e.Y - Height / 2.0), newZoom), newZoom);
                UpdateHover(e.Location);
            }

            base.OnMouseWheel(e);
        }

        private void SetView(PointLatLng centre, double newZoom)
        {
            newZoom = Math.Max(MinZoom, Math.Min(MaxZoom, newZoom));
            bool zoomChanged = newZoom != zoom;
            position = centre;
            zoom = newZoom;
            Invalidate();
            if (zoomChanged)
                OnMapZoomChanged?.Invoke();
        }

        /// <summary>
        /// Finds the topmost marker and hit-testable route under the pointer (a route counts when
        /// the pointer is within half its pen width plus 3 pixels of a segment) and raises
        /// OnRouteLeave and OnRouteEnter when the route changes.
        /// </summary>
        private void UpdateHover(Point? location)
        {
            GMapMarker marker = null;
            GMapRoute route = null;
            if (location.HasValue)
            {
                Point p = location.Value;
                foreach (GMapOverlay overlay in Overlays)
                {
                    foreach (GMapRoute candidate in overlay.Routes.Where(r => r.IsHitTestVisible))
                    {
                        if (IsNearRoute(candidate, p, candidate.Stroke.Width / 2 + 3))
                            route = candidate;
                    }

                    foreach (GMapMarker candidate in overlay.Markers)
                    {
                        if (MarkerBounds(candidate).Contains(p))
                            marker = candidate;
                    }
                }
            }

            if (marker != hoveredMarker)
            {
                hoveredMarker = marker;
                Invalidate();
            }

            if (route != hoveredRoute)
            {
                GMapRoute left = hoveredRoute;
                hoveredRoute = route;
                if (left != null)
                    OnRouteLeave?.Invoke(left);
                if (route != null)
                    OnRouteEnter?.Invoke(route);
            }
        }

        private bool IsNearRoute(GMapRoute route, Point p, double tolerance)
        {
            PointF[] points = route.Points.Select(ToLocalF).ToArray();
            for (int i = 1; i < points.Length; i++)
            {
                double dx = points[i].X - points[i - 1].X;
                double dy = points[i].Y - points[i - 1].Y;
                double lengthSquared = dx * dx + dy * dy;
                double t = lengthSquared > 0
                    ? ((p.X - points[i - 1].X) * dx + (p.Y - points[i - 1].Y) * dy) / lengthSquared
                    : 0;
                t = Math.Max(0, Math.Min(1, t));
                double offsetX = p.X - (points[i - 1].X + t * dx);
                double offsetY = p.Y - (points[i - 1].Y + t * dy);
                if (offsetX * offsetX + offsetY * offsetY <= tolerance * tolerance)
                    return true;
            }

            return false;
        }

        private Rectangle MarkerBounds(GMapMarker marker)
        {
            GPoint local = FromLatLngToLocal(marker.Position);
            return new Rectangle((int)local.X + marker.Offset.X, (int)local.Y + marker.Offset.Y, marker.Size.Width, marker.Size.Height);
        }

        private PointF ToLocalF(PointLatLng point)
        {
            (double x, double y) = ToLocal(point);
            return new PointF((float)x, (float)y);
        }

        private (double X, double Y) ToLocal(PointLatLng point)
        {
            (double x, double y) = ToWorld(point, zoom);
            (double centreX, double centreY) = ToWorld(position, zoom);
            return (x - centreX + Width / 2.0, y - centreY + Height / 2.0);
        }

        /// <summary>Web Mercator: pixel coordinates in a world 256 * 2^zoom pixels square.</summary>
        private static (double X, double Y) ToWorld(PointLatLng point, double zoom)
        {
            double size = 256.0 * Math.Pow(2.0, zoom);
            double sin = Math.Sin(Math.Max(-MaxLatitude, Math.Min(MaxLatitude, point.Lat)) * Math.PI / 180.0);
            double x = (point.Lng + 180.0) / 360.0 * size;
            double y = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * size;
            return (x, y);
        }

        private static PointLatLng FromWorld(double x, double y, double zoom)
        {
            double size = 256.0 * Math.Pow(2.0, zoom);
            double lng = x / size * 360.0 - 180.0;
            double lat = 90.0 - 360.0 * Math.Atan(Math.Exp((y / size - 0.5) * 2 * Math.PI)) / Math.PI;
            return new PointLatLng(lat, lng);
        }
    }
}
