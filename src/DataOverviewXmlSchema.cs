/*
 * Holds the current overview schema version and a case-insensitive check against it.
 */
using System;

namespace PelvaNix;

public static class DataOverviewXmlSchema
{
    public const string CurrentVersion = "2.6";

    public static bool IsCurrentVersion(string version)
        => string.Equals(version, CurrentVersion, StringComparison.OrdinalIgnoreCase);
}
