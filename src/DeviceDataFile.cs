/*
 * XML root holding a version attribute and the device list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelvaNix
{
    [XmlRoot("DeviceDataFile")]
    public class DeviceDataFile
    {
        // XML Attribut für die Version
        [XmlAttribute("Version")]
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// Written as a Devices element wrapping one Device element per item.
        /// </summary>
        public List<Device> Devices { get; set; } = new();
    }
}
