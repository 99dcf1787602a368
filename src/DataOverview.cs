/*
 * Holds one test drive's summary, mostly as strings, and prepares it for XML writing.
 * PrepareForSave optionally stamps the current schema version, then SanitizeForXml replaces
 * characters XML cannot carry in every string field. Both change this same instance and return it
 * for chaining.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace PelvaNix
{
    public class DataOverview
    {
        public string? Version { get; set; }
        public string? Job { get; set; }
        public string? Set { get; set; }
        public string? VehicleId { get; set; }
        public string? Driver { get; set; }
        public string? MeasDate { get; set; }
        public TimeSpan MeasTime { get; set; }
        public string? RouteID { get; set; }
        public string? Distance { get; set; }
        public string? VMax { get; set; }
        public string? VMean { get; set; }
        public string? TempMax { get; set; }
        public string? TempMin { get; set; }
        public string? Route { get; set; }
        public string? DataLogger { get; set; }
        public string? SumGpsG { get; set; }
        public string? MaxLeft { get; set; }
        public string? MaxRight { get; set; }
        public string? MaxBrake { get; set; }
        public string? MaxAcc { get; set; }
        public string? Dateipfad { get; set; }
        public string? GPShz { get; set; }
        public string Notes { get; set; } = string.Empty;
        public int Anzahl { get; set; }

        /// <summary>
        /// The version is set before sanitizing, so it is cleaned too; pass false to keep the
        /// entry's existing version string.
        /// </summary>
        public DataOverview PrepareForSave(bool setCurrentVersion = true)
        {
            if (setCurrentVersion)
            {
                Version = DataOverviewXmlSchema.CurrentVersion;
            }

            return SanitizeForXml();
        }

        /// <summary>
        /// MeasTime and Anzahl are not strings and stay as they are; null and empty strings pass
        /// through unchanged.
        /// </summary>
        public DataOverview SanitizeForXml()
        {
            Version = ReplaceInvalidXmlChars(Version);
            Job = ReplaceInvalidXmlChars(Job);
            Set = ReplaceInvalidXmlChars(Set);
            VehicleId = ReplaceInvalidXmlChars(VehicleId);
            Driver = ReplaceInvalidXmlChars(Driver);
            MeasDate = ReplaceInvalidXmlChars(MeasDate);
            RouteID = ReplaceInvalidXmlChars(RouteID);
            Distance = ReplaceInvalidXmlChars(Distance);
            VMax = ReplaceInvalidXmlChars(VMax);
            VMean = ReplaceInvalidXmlChars(VMean);
            TempMax = ReplaceInvalidXmlChars(TempMax);
            TempMin = ReplaceInvalidXmlChars(TempMin);
            Route = ReplaceInvalidXmlChars(Route);
            DataLogger = ReplaceInvalidXmlChars(DataLogger);
            SumGpsG = ReplaceInvalidXmlChars(SumGpsG);
            MaxLeft = ReplaceInvalidXmlChars(MaxLeft);
            MaxRight = ReplaceInvalidXmlChars(MaxRight);
            MaxBrake = ReplaceInvalidXmlChars(MaxBrake);
            MaxAcc = ReplaceInvalidXmlChars(MaxAcc);
            Dateipfad = ReplaceInvalidXmlChars(Dateipfad);
            GPShz = ReplaceInvalidXmlChars(GPShz);
            Notes = ReplaceInvalidXmlChars(Notes);

            return this;
        }

        private static string? ReplaceInvalidXmlChars(string? input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            var builder = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char character = input[i];
                if (i + 1 < input.Length && XmlConvert.IsXmlSurrogatePair(input[i + 1], character))
                {
                    builder.Append(character).Append(input[i + 1]);
                    i++;
                    continue;
                }

                builder.Append(XmlConvert.IsXmlChar(character) ? character : '*');
            }

            return builder.ToString();
        }
    }
}
