/*
 * Maps raw device axes to vehicle longitudinal and lateral values through a per-vehicle
 * orientation row, and reconciles stored rows with the current vehicle IDs. Axis text such as "-X"
 * or "y+" is parsed into an axis letter and a sign, and missing or unparseable text falls back to
 * the defaults. Synchronize returns one row per active vehicle, reusing a stored row where the ID
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaNix
{
	public sealed class DeviceOrientationRow
	{
		public string VehicleId { get; set; }

		public string Longitudinal { get; set; }

		public string Lateral { get; set; }

		public string Notes { get; set; }
	}

	public static class DeviceOrientationAxisTransform
	{
		/// <summary>
		/// Used when the row is null or its axis text cannot be parsed, so an unconfigured device
		/// reads longitudinal as -x and lateral as -y.
		/// </summary>
		private const string DefaultLongitudinalAxis = "-X";

		private const string DefaultLateralAxis = "-Y";

		public static double GetLongitudinalValue(DeviceOrientationRow orientation, double x, double y, double z)
		{
			return GetAxisValue(orientation?.Longitudinal, DefaultLongitudinalAxis, x, y, z);
		}

		public static double GetLateralValue(DeviceOrientationRow orientation, double x, double y, double z)
		{
			return GetAxisValue(orientation?.Lateral, DefaultLateralAxis, x, y, z);
		}

		private static double GetAxisValue(string axisSpecification, string fallbackAxis, double x, double y, double z)
		{
			char axis;
			double sign;
			if (!TryParseAxis(axisSpecification, out axis, out sign))
			{
				// Both fallback constants parse, so axis is not left as '\0' here; the default
				// branch treats any other letter as X.
				TryParseAxis(fallbackAxis, out axis, out sign);
			}
			switch (axis)
			{
			case 'Y':
				return sign * y;
			case 'Z':
				return sign * z;
			default:
				return sign * x;
			}
		}

		private static bool TryParseAxis(string axisSpecification, out char axis, out double sign)
		{
			axis = '\0';
			sign = 1.0;
			// Whitespace is removed and case folded first, so " x - " becomes "X-", which parses
			// as axis X with sign -1.0, while "XY" or "--X" fail.
			string normalized = new string((axisSpecification ?? string.Empty).Where((char character) => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();
			if (normalized.Length == 1 && IsAxis(normalized[0]))
			{
				axis = normalized[0];
				return true;
			}
			if (normalized.Length == 2)
			{
				if (IsSign(normalized[0]) && IsAxis(normalized[1]))
				{
					sign = ((normalized[0] == '-') ? -1.0 : 1.0);
					axis = normalized[1];
					return true;
				}
				if (IsAxis(normalized[0]) && IsSign(normalized[1]))
				{
					axis = normalized[0];
					sign = ((normalized[1] == '-') ? -1.0 : 1.0);
					return true;
				}
			}
			return false;
		}

		private static bool IsAxis(char value)
		{
			if (value != 'X' && value != 'Y')
			{
				return value == 'Z';
			}
			return true;
		}

		private static bool IsSign(char value)
		{
			if (value != '+')
			{
				return value == '-';
			}
			return true;
		}
	}

	public static class DeviceOrientationSynchronizer
	{
		public static List<DeviceOrientationRow> Synchronize(IEnumerable<string> activeVehicleIds, IEnumerable<DeviceOrientationRow> existingRows)
		{
			// Rows with blank IDs are dropped, and among duplicates by trimmed, case-insensitive
			// ID the last row wins; e.g. "abc " then "ABC" keeps the "ABC" row.
			Dictionary<string, DeviceOrientationRow> existingByVehicleId = (existingRows ?? Enumerable.Empty<DeviceOrientationRow>()).Where((DeviceOrientationRow row) => row != null && !string.IsNullOrWhiteSpace(row.VehicleId)).GroupBy((DeviceOrientationRow row) => row.VehicleId.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary((IGrouping<string, DeviceOrientationRow> group) => group.Key, (IGrouping<string, DeviceOrientationRow> group) => group.Last(), StringComparer.OrdinalIgnoreCase);
			return (activeVehicleIds ?? Enumerable.Empty<string>())
				.Select((string vehicleId) => vehicleId?.Trim())
				.Where((string vehicleId) => !string.IsNullOrWhiteSpace(vehicleId))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy((string vehicleId) => vehicleId, StringComparer.CurrentCultureIgnoreCase)
				.Select((string vehicleId) =>
				{
					// A matched stored row is reused and mutated in place, its VehicleId rewritten
					// to the active spelling; stored rows for inactive vehicles are left out of
					// the result.
					if (existingByVehicleId.TryGetValue(vehicleId, out var existing))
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
				})
				.ToList();
		}
	}
}
