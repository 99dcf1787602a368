/*
 * XML root for overview files: a version attribute defaulting to the current schema, plus entries
 * as repeated, unwrapped DataOverview elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelvaNix
{
    [XmlRoot("DataOverviewFile")]
    public class DataOverviewFile
    {
        [XmlAttribute("Version")]
        public string Version { get; set; } = DataOverviewXmlSchema.CurrentVersion;

        [XmlElement("DataOverview")]
        public List<DataOverview> Entries { get; set; } = new();
    }
}
