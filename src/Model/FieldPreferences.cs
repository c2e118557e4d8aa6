using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace GeocodeAddin.Model
{
    /// <summary>
    /// Column names the add-in tries, in order, when it maps a table's columns by itself, and the
    /// prefixes that tell input columns from output columns.
    /// </summary>
    [XmlRoot("FieldMappingPreferences")]
    public class FieldPreferences
    {
        public InputFieldPreferences InputTableFieldPreferences { get; set; }

        public OutputFieldPreferences OutputTableFieldPreferences { get; set; }
    }

    public class InputFieldPreferences
    {
        public string Prefix { get; set; }

        [XmlArrayItem("Name")]
        public List<string> Address { get; set; }

        [XmlArrayItem("Name")]
        public List<string> Address2 { get; set; }

        [XmlArrayItem("Name")]
        public List<string> CityOrTown { get; set; }

        [XmlArrayItem("Name")]
        public List<string> StateOrProvince { get; set; }

        [XmlArrayItem("Name")]
        public List<string> PostalCode { get; set; }

        [XmlArrayItem("Name")]
        public List<string> Country { get; set; }
    }

    /// <summary>
    /// The output side also maps the result code and the coordinates.
    /// </summary>
    public class OutputFieldPreferences : InputFieldPreferences
    {
        [XmlArrayItem("Name")]
        public List<string> ResultCode { get; set; }

        [XmlArrayItem("Name")]
        public List<string> Latitude { get; set; }

        [XmlArrayItem("Name")]
        public List<string> Longitude { get; set; }
    }

    public static class IOFieldPreferencesSerializer
    {
        public static FieldPreferences Read(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (FieldPreferences)new XmlSerializer(typeof(FieldPreferences)).Deserialize(stream);
            }
        }
    }
}
