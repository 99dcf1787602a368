// Plain stand-in for GMap.NET (no registry serves GMap.NET and its tile servers are out of reach),
// used by PelvaNix's route map. Only the members the program calls are provided.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using GMap.NET.WindowsForms.ToolTips;

namespace GMap.NET.WindowsForms
{
    /// <summary>A collection that reports every item put in or taken out.</summary>
    internal sealed class NotifyingCollection<T> : Collection<T>
    {
        private readonly Action<T> added;
        private readonly Action<T> removed;

        public NotifyingCollection(Action<T> added, Action<T> removed)
        {
            this.added = added;
            this.removed = removed;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            added(item);
        }

        protected override void SetItem(int index, T item)
        {
            T old = this[index];
            base.SetItem(index, item);
            removed(old);
            added(item);
        }

        protected override void RemoveItem(int index)
        {
            T old = this[index];
            base.RemoveItem(index);
            removed(old);
        }

        protected override void ClearItems()
        {
            List<T> old = this.ToList();
            base.ClearItems();
            foreach (T item in old)
                removed(item);
        }
    }

    /// <summary>A named layer of routes and markers; a control draws its overlays in list order.</summary>
    public class GMapOverlay : IDisposable
    {
        public GMapOverlay(string id)
        {
            Id = id;
            Routes = new NotifyingCollection<GMapRoute>(route => Control?.Invalidate(), route => Control?.Invalidate());
            Markers = new NotifyingCollection<GMapMarker>(
                marker => { marker.Overlay = this; Control?.Invalidate(); },
                marker => { marker.Overlay = null; Control?.Invalidate(); });
        }

        public string Id { get; }

        public Collection<GMapRoute> Routes { get; }

        public Collection<GMapMarker> Markers { get; }

        /// <summary>The control showing this overlay, or null.</summary>
        internal GMapControl Control { get; set; }

        /// <summary>Releases the routes' pens and the markers' bitmaps and empties the overlay.</summary>
        public void Dispose()
        {
            foreach (GMapRoute route in Routes)
                route.Stroke.Dispose();
            foreach (GMapMarker marker in Markers)
                marker.DisposeImage();
            Routes.Clear();
            Markers.Clear();
        }
    }

    /// <summary>A polyline through geographic points, drawn with its Stroke pen.</summary>
    public class GMapRoute
    {
        public GMapRoute(IEnumerable<PointLatLng> points, string name)
        {
            Points = new List<PointLatLng>(points);
            Name = name;
        }

        public List<PointLatLng> Points { get; }

        public string Name { get; }

        public Pen Stroke { get; set; } = new Pen(Color.MidnightBlue, 3);

        /// <summary>When true, the control raises OnRouteEnter and OnRouteLeave for this route.</summary>
        public bool IsHitTestVisible { get; set; }

        public object Tag { get; set; }
    }

    public enum MarkerTooltipMode
    {
        OnMouseOver,
        Always
    }

    /// <summary>
    /// A marker at a geographic position. Its body covers Size pixels, placed Offset pixels from
    /// the position's screen point.
    /// </summary>
    public abstract class GMapMarker
    {
        protected GMapMarker(PointLatLng position)
        {
            Position = position;
        }

        public PointLatLng Position { get; set; }

        public Point Offset { get; set; }

        public Size Size { get; internal set; }

        /// <summary>The overlay holding this marker, or null.</summary>
        public GMapOverlay Overlay { get; internal set; }

        public string ToolTipText { get; set; }

        public MarkerTooltipMode ToolTipMode { get; set; } = MarkerTooltipMode.OnMouseOver;

        public GMapToolTip ToolTip { get; set; } = new GMapToolTip();

        /// <summary>Draws the body into bounds, the rectangle given by Offset and Size.</summary>
        internal abstract void Draw(Graphics g, Rectangle bounds);

        internal virtual void DisposeImage()
        {
        }
    }
}

namespace GMap.NET.WindowsForms.Markers
{
    public enum GMarkerGoogleType
    {
        green,
        red,
        yellow,
        blue,
        blue_dot
    }

    /// <summary>A coloured pin (a small dot for blue_dot), or a marker showing a given bitmap.</summary>
    public class GMarkerGoogle : GMapMarker
    {
        private readonly Bitmap bitmap;
        private readonly Color color;
        private readonly bool dot;

        public GMarkerGoogle(PointLatLng position, GMarkerGoogleType type)
            : base(position)
        {
            dot = type == GMarkerGoogleType.blue_dot;
            switch (type)
            {
                case GMarkerGoogleType.green: color = Color.LimeGreen; break;
                case GMarkerGoogleType.red: color = Color.Red; break;
                case GMarkerGoogleType.yellow: color = Color.Gold; break;
                default: color = Color.DodgerBlue; break;
            }

            // A pin's tip and a dot's centre sit on the position.
            Size = dot ? new Size(12, 12) : new Size(18, 28);
            Offset = dot ? new Point(-6, -6) : new Point(-9, -28);
        }

        /// <summary>The marker takes ownership of the bitmap; its bottom centre sits on the position.</summary>
        public GMarkerGoogle(PointLatLng position, Bitmap bitmap)
            : base(position)
        {
            this.bitmap = bitmap;
            Size = bitmap.Size;
            Offset = new Point(-bitmap.Width / 2, -bitmap.Height);
        }

        internal override void Draw(Graphics g, Rectangle bounds)
        {
            if (bitmap != null)
            {
                g.DrawImage(bitmap, bounds);
                return;
            }

            using (var fill = new SolidBrush(color))
            using (var outline = new Pen(ControlPaint.Dark(color), 1))
            {
                if (dot)
                {
                    g.FillEllipse(fill, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                    g.DrawEllipse(Pens.White, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                    return;
                }

                // A round head as wide as the marker, above a triangle pointing at the position.
                int width = bounds.Width - 1;
                var path = new GraphicsPath();
                path.AddArc(bounds.X, bounds.Y, width, width, 150, 240);
                path.AddLine(bounds.X + width / 2f, bounds.Bottom, bounds.X + width / 2f, bounds.Bottom);
                path.CloseFigure();
                g.FillPath(fill, path);
                g.DrawPath(outline, path);
                g.FillEllipse(Brushes.White, bounds.X + width / 2f - 3, bounds.Y + width / 2f - 3, 6, 6);
                path.Dispose();
            }
        }

        internal override void DisposeImage()
        {
            bitmap?.Dispose();
        }
    }
}

namespace GMap.NET.WindowsForms.ToolTips
{
    /// <summary>The text box drawn beside a marker.</summary>
    public class GMapToolTip
    {
        public Brush Fill { get; set; } = Brushes.White;

        public Brush Foreground { get; set; } = Brushes.Navy;

        /// <summary>Draws text in a box whose left edge is at anchor.X, centred on anchor.Y.</summary>
        internal void Draw(Graphics g, Point anchor, string text, Font font)
        {
            SizeF textSize = g.MeasureString(text, font);
            var box = new RectangleF(anchor.X, anchor.Y - (textSize.Height + 6) / 2, textSize.Width + 8, textSize.Height + 6);
            g.FillRectangle(Fill, box);
            g.DrawRectangle(Pens.Gray, box.X, box.Y, box.Width, box.Height);
            g.DrawString(text, font, Foreground, box.X + 4, box.Y + 3);
        }
    }
}
