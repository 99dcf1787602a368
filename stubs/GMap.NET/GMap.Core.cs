// Plain stand-in for GMap.NET (no registry serves GMap.NET and its tile servers are out of reach),
// used by PelvaNix's route map. Only the members the program calls are provided.
namespace GMap.NET
{
    /// <summary>A geographic position in degrees.</summary>
    public struct PointLatLng
    {
        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public double Lat { get; set; }

        public double Lng { get; set; }
    }

    /// <summary>A position in pixels relative to the map control's top-left corner.</summary>
    public struct GPoint
    {
        public GPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public long X { get; set; }

        public long Y { get; set; }
    }

    public enum AccessMode
    {
        ServerAndCache
    }

    /// <summary>Global map settings. The mode is only stored; no tiles are ever fetched.</summary>
    public sealed class GMaps
    {
        private GMaps()
        {
        }

        public static GMaps Instance { get; } = new GMaps();

        public AccessMode Mode { get; set; }
    }
}

namespace GMap.NET.MapProviders
{
    /// <summary>A map provider; it has no tiles and only names the chosen source.</summary>
    public sealed class GMapProvider
    {
        internal GMapProvider()
        {
        }
    }

    public static class GMapProviders
    {
        public static GMapProvider GoogleMap { get; } = new GMapProvider();
    }
}
