/*
 * Stores manual overrides of job, set, vehicle and driver for a file path, saved as XML. Each
 * overridable value carries a flag that its setter raises, so a value counts as an override even
 * when null or empty. An untouched value stays out of the XML and out of ApplyTo.
 * RemoveEmptyValues drops blank overrides, and ApplyTo copies only flagged values onto a
 * DataOverview entry.
 */
using System;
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
        public List<DataSetOverride> Entries { get; set; } = new();
    }

    public class DataSetOverride
    {
        private string? job;
        private string? set;
        private string? vehicleId;
        private string? driver;

        [XmlAttribute("FilePath")]
        public string? FilePath { get; set; }

        [XmlAttribute("Job")]
        public string? Job
        {
            get => job;
            set
            {
                job = value;
                JobSpecified = true;
            }
        }

        /// <summary>
        /// XmlSerializer reads this NameSpecified property to decide whether to write the Job
        /// attribute. The Job setter raises it, so reading a file that has the attribute also marks
        /// it, and only ClearJob lowers it.
        /// </summary>
        [XmlIgnore]
        public bool JobSpecified { get; set; }

        [XmlAttribute("Set")]
        public string? Set
        {
            get => set;
            set
            {
                set = value;
                SetSpecified = true;
            }
        }

        [XmlIgnore]
        public bool SetSpecified { get; set; }

        [XmlAttribute("VehicleId")]
        public string? VehicleId
        {
            get => vehicleId;
            set
            {
                vehicleId = value;
                VehicleIdSpecified = true;
            }
        }

        [XmlIgnore]
        public bool VehicleIdSpecified { get; set; }

        [XmlAttribute("Driver")]
        public string? Driver
        {
            get => driver;
            set
            {
                driver = value;
                DriverSpecified = true;
            }
        }

        [XmlIgnore]
        public bool DriverSpecified { get; set; }

        /// <summary>
        /// True when any of the four values is flagged; an override with none changes nothing in
        /// ApplyTo.
        /// </summary>
        [XmlIgnore]
        public bool HasSpecifiedValues => JobSpecified || SetSpecified || VehicleIdSpecified || DriverSpecified;

        /// <summary>
        /// Clears each flagged value that is null, empty or whitespace and reports whether anything
        /// changed. For example, Job set to "  " is cleared and true is returned, while an unset
        /// Job is left alone.
        /// </summary>
        public bool RemoveEmptyValues()
        {
            bool changed = false;

            if (JobSpecified && string.IsNullOrWhiteSpace(job))
            {
                ClearJob();
                changed = true;
            }

            if (SetSpecified && string.IsNullOrWhiteSpace(set))
            {
                ClearSet();
                changed = true;
            }

            if (VehicleIdSpecified && string.IsNullOrWhiteSpace(vehicleId))
            {
                ClearVehicleId();
                changed = true;
            }

            if (DriverSpecified && string.IsNullOrWhiteSpace(driver))
            {
                ClearDriver();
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
            set = null;
            SetSpecified = false;
        }

        public void ClearVehicleId()
        {
            vehicleId = null;
            VehicleIdSpecified = false;
        }

        public void ClearDriver()
        {
            driver = null;
            DriverSpecified = false;
        }

        /// <summary>
        /// A null entry is ignored. A flagged null becomes an empty string, so a flagged value
        /// always overwrites, while unflagged values keep the entry's own value.
        /// </summary>
        public void ApplyTo(DataOverview entry)
        {
            if (entry == null)
            {
                return;
            }

            if (JobSpecified)
            {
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

            if (DriverSpecified)
            {
                entry.Driver = Driver ?? string.Empty;
            }
        }
    }
}
