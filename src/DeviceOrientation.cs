/*
 * Maps the three raw logger axes onto the vehicle's longitudinal and lateral directions using
 * per-vehicle rows, and keeps those rows in line with the vehicles in use. Axis text such as "-X"
 * or "y+" is parsed into an axis and a sign. A missing or unreadable entry falls back to -X for
 * longitudinal and -Y for lateral. Synchronize returns one row per active vehicle, reusing
 * matching rows and creating blank ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaNix;

public sealed class DeviceOrientationRow
{
    public string? VehicleId { get; set; }
    public string? Longitudinal { get; set; }
    public string? Lateral { get; set; }
    public string? Notes { get; set; }
}

public static class DeviceOrientationAxisTransform
{
    private const string DefaultLongitudinalAxis = "-X";
    private const string DefaultLateralAxis = "-Y";

    public static double GetLongitudinalValue(DeviceOrientationRow? orientation, double x, double y, double z)
        => GetAxisValue(orientation?.Longitudinal, DefaultLongitudinalAxis, x, y, z);

    public static double GetLateralValue(DeviceOrientationRow? orientation, double x, double y, double z)
        => GetAxisValue(orientation?.Lateral, DefaultLateralAxis, x, y, z);

    /// <summary>
    /// For example, Lateral "z -" parses as Z with sign -1 and returns -z; Lateral "XY" fails, so
    /// the default -Y applies and -y is returned.
    /// </summary>
    private static double GetAxisValue(string? axisSpecification, string fallbackAxis, double x, double y, double z)
    {
        if (!TryParseAxis(axisSpecification, out char axis, out double sign))
        {
            TryParseAxis(fallbackAxis, out axis, out sign);
        }

        double axisValue = axis switch
        {
            'X' => x,
            'Y' => y,
            'Z' => z,
            _ => x
        };
        return sign * axisValue;
    }

    /// <summary>
    /// Whitespace is removed and case is folded first, and the sign defaults to +1, so "x" means
    /// +X. Sign and letter may come in either order; anything else, such as "--X", returns false.
    /// </summary>
    private static bool TryParseAxis(string? axisSpecification, out char axis, out double sign)
    {
        axis = '\0';
        sign = 1.0;

        string normalized = new((axisSpecification ?? string.Empty)
            .Where(character => !char.IsWhiteSpace(character))
            .ToArray());
        normalized = normalized.ToUpperInvariant();

        if (normalized.Length == 1 && IsAxis(normalized[0]))
        {
            axis = normalized[0];
            return true;
        }

        if (normalized.Length != 2)
        {
            return false;
        }

        if (IsSign(normalized[0]) && IsAxis(normalized[1]))
        {
            sign = normalized[0] == '-' ? -1.0 : 1.0;
            axis = normalized[1];
            return true;
        }

        if (IsAxis(normalized[0]) && IsSign(normalized[1]))
        {
            axis = normalized[0];
            sign = normalized[1] == '-' ? -1.0 : 1.0;
            return true;
        }

        return false;
    }

    private static bool IsAxis(char value)
        => value is 'X' or 'Y' or 'Z';

    private static bool IsSign(char value)
        => value is '+' or '-';
}

public static class DeviceOrientationSynchronizer
{
    /// <summary>
    /// Existing rows are matched by trimmed VehicleId, ignoring case, and the last of any
    /// duplicates wins. Active ids are trimmed, blanks are dropped and duplicates are folded,
    /// keeping the first spelling, then the ids are sorted by current culture. A reused row is the
    /// same instance with its VehicleId rewritten to the active spelling, and rows for inactive
    /// vehicles are left out.
    /// </summary>
    public static List<DeviceOrientationRow> Synchronize(
        IEnumerable<string?> activeVehicleIds,
        IEnumerable<DeviceOrientationRow>? existingRows)
    {
        var existingByVehicleId = (existingRows ?? Enumerable.Empty<DeviceOrientationRow>())
            .Where(row => row != null && !string.IsNullOrWhiteSpace(row.VehicleId))
            .GroupBy(row => row.VehicleId!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last(),
                StringComparer.OrdinalIgnoreCase);

        var vehicleIds = (activeVehicleIds ?? Enumerable.Empty<string?>())
            .Select(vehicleId => vehicleId?.Trim())
            .Where(vehicleId => !string.IsNullOrWhiteSpace(vehicleId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(vehicleId => vehicleId, StringComparer.CurrentCultureIgnoreCase);

        return vehicleIds.Select(vehicleId =>
        {
            if (existingByVehicleId.TryGetValue(vehicleId!, out DeviceOrientationRow? existing))
            {
                existing.VehicleId = vehicleId;
                return existing;
            }

            return new DeviceOrientationRow
            {
                VehicleId = vehicleId,
                Longitudinal = string.Empty,
                Lateral = string.Empty,
                Notes = string.Empty
            };
        }).ToList();
    }
}
