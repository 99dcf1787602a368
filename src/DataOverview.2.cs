/*
 * Holds the summary values of one measurement record, mostly as text, and cleans them for XML
 * storage. PrepareForSave can stamp the version and then runs SanitizeForXml, which passes each
 * string property through ReplaceInvalidXmlChars. Both return the same instance, so calls can be
 * chained.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

namespace PelvaNix
{
    public class DataOverview
    {
        public string Version { get; set; }
        public string Job { get; set; }
        public string Set { get; set; }
        public string Driver { get; set; }
        public string MeasDate { get; set; }
        public TimeSpan MeasTime { get; set; }
        public string RouteID { get; set; }
        public string Distance { get; set; }
        public string VMax { get; set; }
        public string VMean { get; set; }
        public string TempMax { get; set; }
        public string TempMin { get; set; }
        public string Route { get; set; }
        public string DataLogger { get; set; }
        public string SumGpsG { get; set; }
        public string Dateipfad { get; set; }
        public string GPShz { get; set; }
        public int Anzahl { get; set; }
        /// <summary>
        /// Notes starts as an empty string, while the other string properties start as null.
        /// </summary>
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Erzwingt die aktuelle XML-Version (2.3) für neu angelegte Datensätze
        /// und räumt XML-ungültige Zeichen weg, bevor gespeichert wird.
        /// </summary>
        public DataOverview PrepareForSave(bool setCurrentVersion = true)
        {
            // With false, the stored version is kept and only sanitized.
            if (setCurrentVersion)
            {
                Version = "2.3";
            }

            return SanitizeForXml();
        }
        
        /// <summary>
        /// Entfernt invalide XML-Zeichen aus allen Textfeldern zur Laufzeit,
        /// ohne bestehende Dateien zu migrieren.
        /// </summary>
        public DataOverview SanitizeForXml()
        {
            // MeasTime and Anzahl are not strings and are left unchanged.
            Version = ReplaceInvalidXmlChars(Version);
            Job = ReplaceInvalidXmlChars(Job);
            Set = ReplaceInvalidXmlChars(Set);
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
            Dateipfad = ReplaceInvalidXmlChars(Dateipfad);
            GPShz = ReplaceInvalidXmlChars(GPShz);
            Notes = ReplaceInvalidXmlChars(Notes);

            return this;
        }

        private static string ReplaceInvalidXmlChars(string input)
        {
            // Null and empty strings are returned as they are, so null fields stay null.
            if (string.IsNullOrEmpty(input)) return input;

            var sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // IsXmlSurrogatePair takes the low char first, so this checks c as a high
                // surrogate followed by a low one. A valid pair is copied whole, and i skips its
                // second half.
                if (i + 1 < input.Length && XmlConvert.IsXmlSurrogatePair(input[i + 1], c))
                {
                    sb.Append(c).Append(input[i + 1]);
                    i++;
                    continue;
                }

                sb.Append(XmlConvert.IsXmlChar(c) ? c : '*');
            }

            return sb.ToString();
        }
    }
}
