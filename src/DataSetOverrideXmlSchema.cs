/*
 * Models an XML override file: a versioned root holding Override elements, each with a FilePath
 * and optional Job, Set and VehicleId. Each optional value has a Specified flag that its setter
 * raises and its Clear method lowers. RemoveEmptyValues strips blank values, and ApplyTo copies
 * only flagged values onto a DataOverview.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelvaNix
{
	[XmlRoot("DataSetOverrides")]
	public class DataSetOverrideFile
	{
		[XmlAttribute("Version")]
		public string Version { get; set; } = "1.0";

		[XmlElement("Override")]
		public List<DataSetOverride> Entries { get; set; } = new List<DataSetOverride>();
	}

	public class DataSetOverride
	{
		private string job;

		private string _set;

		private string vehicleId;

		[XmlAttribute("FilePath")]
		public string FilePath { get; set; }

		[XmlAttribute("Job")]
		public string Job
		{
			get
			{
				return job;
			}
			set
			{
				job = value;
				JobSpecified = true;
			}
		}

		/// <summary>
		/// Follows the XmlSerializer XxxSpecified convention, so Job is written only while this is
		/// true; assigning null to Job still leaves it true.
		/// </summary>
		[XmlIgnore]
		public bool JobSpecified { get; set; }

		[XmlAttribute("Set")]
		public string Set
		{
			get
			{
				return _set;
			}
			set
			{
				_set = value;
				SetSpecified = true;
			}
		}

		[XmlIgnore]
		public bool SetSpecified { get; set; }

		[XmlAttribute("VehicleId")]
		public string VehicleId
		{
			get
			{
				return vehicleId;
			}
			set
			{
				vehicleId = value;
				VehicleIdSpecified = true;
			}
		}

		[XmlIgnore]
		public bool VehicleIdSpecified { get; set; }

		[XmlIgnore]
		public bool HasSpecifiedValues
		{
			get
			{
				if (!JobSpecified && !SetSpecified)
				{
					return VehicleIdSpecified;
				}
				return true;
			}
		}

		/// <summary>
		/// Returns true if any specified value was null or whitespace and so was cleared; e.g. Set
		/// = " " is dropped, so it neither serializes nor overwrites a target.
		/// </summary>
		public bool RemoveEmptyValues()
		{
			bool changed = false;
			if (JobSpecified && string.IsNullOrWhiteSpace(job))
			{
				ClearJob();
				changed = true;
			}
			if (SetSpecified && string.IsNullOrWhiteSpace(_set))
			{
				ClearSet();
				changed = true;
			}
			if (VehicleIdSpecified && string.IsNullOrWhiteSpace(vehicleId))
			{
				ClearVehicleId();
				changed = true;
			}
			return changed;
		}

		public void ClearJob()
		{
			job = null;
			JobSpecified = false;
		}

		public void ClearSet()
		{
			_set = null;
			SetSpecified = false;
		}

		public void ClearVehicleId()
		{
			vehicleId = null;
			VehicleIdSpecified = false;
		}

		public void ApplyTo(DataOverview entry)
		{
			if (entry != null)
			{
				if (JobSpecified)
				{
					// A specified but null value blanks the target field instead of leaving it
					// untouched.
					entry.Job = Job ?? string.Empty;
				}
				if (SetSpecified)
				{
					entry.Set = Set ?? string.Empty;
				}
				if (VehicleIdSpecified)
				{
					entry.VehicleId = VehicleId ?? string.Empty;
				}
			}
		}
	}

	public static class DataSetOverrideXmlSchema
	{
		public const string CurrentVersion = "1.0";
	}
}
