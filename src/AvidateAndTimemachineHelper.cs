/*
 * Holds the value types and enums that the import and overview code share. Timestamped samples of
 * position, temperature, speed and DSN values go into the form's lists. Marker entries record a
 * timestamp with a source name. The enums and the version constant select export units,
 * calculation variants and the override XML version.
 */
namespace PelvaNix
{
    public struct AnalogSample
    {
        public ulong timestamp;
        public double ADC1;
        public double ADC2;
        public double ADC4;
    }

    public struct PT1xpos
    {
        public ulong timestamp;
        public double TempADC;  // ADC3
        public double TempMax;  // Max Einstellung Temperaturwarner
        public double ADC1;
        public double ADC2;
    }

    public struct VxPos
    {
        public ulong timestamp;
        public double Velocity;
    }

    public struct DSNEntry
    {
        public ulong timestamp;
        public double ValueX;
        public double ValueY;
        public double ValueZ;
        public double Speed;
        public double DSNvalue;
    }

    internal struct PowerOnMarkerEntry
    {
        public ulong Timestamp;
        public string SourceName;
    }

    internal struct SetMarkerEntry
    {
        public ulong Timestamp;
        public string SourceName;
    }

    public enum ImuExportUnit
    {
        Raw = 0,
        G = 1,
        MetersPerSecondSquared = 2
    }

    public enum CalculationVersion
    {
        GarleraOctober2026 = 0,
        EceNovember2026 = 1
    }

    public static class DataSetOverrideXmlSchema
    {
        public const string CurrentVersion = "1.0";
    }

    /// <summary>
    /// As a struct, an element read from a list is a copy. Changing a field only affects the stored
    /// element once the copy is written back.
    /// </summary>
    public struct GPSpos
    {
        public ulong timestamp;
        public double latpos;
        public double lonpos;
        public double devX;
        public double devY;
        public int numSats;
        public bool fixok;
        public double distanceTo;
        public double disttohome;
        public ulong deltatime;
        public string name;
        public string pubxRaw;

        /// <summary>
        /// Nullable, so a sample can carry no reference speed or course at all.
        /// </summary>
        public double? ReferenceSpeedKilometersPerHour;
        public double? ReferenceCourseDegrees;
    }

    /// <summary>
    /// Produced by GnssAccelerationCalculator.Calculate from the GNSS positions. UpdateData reduces
    /// these entries to the vector sum and the directional maxima.
    /// </summary>
    public struct GnssAccelerationEntry
    {
        public ulong Timestamp;
        public double SpeedMetersPerSecond;
        public double CourseRadians;
        public double LongitudinalMetersPerSecondSquared;
        public double LateralMetersPerSecondSquared;
    }

    public enum AccelerationSectionKind
    {
        Urban,
        Highway,
        Other
    }
}
