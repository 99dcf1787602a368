/*
 * Declares the XML layout of a saved overview file: a versioned root holding a list of
 * DataOverview entries, plus a case-insensitive check of the version string.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelvaNix
{
    public static class DataOverviewXmlSchema
    {
        public const string CurrentVersion = "2.3";

        public static bool IsCurrentVersion(string version)
        {
            return string.Equals(version, CurrentVersion, StringComparison.OrdinalIgnoreCase);
        }
    }

    [XmlRoot("DataOverviewFile")]
    public class DataOverviewFile
    {
        /// <summary>
        /// New instances carry the current version unless deserialization overwrites it with the
        /// stored attribute.
        /// </summary>
        [XmlAttribute("Version")]
        public string Version { get; set; } = DataOverviewXmlSchema.CurrentVersion;

        [XmlElement("DataOverview")]
        public List<DataOverview> Entries { get; set; } = new List<DataOverview>();
    }
}
