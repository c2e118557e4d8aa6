using GeocodeAddin.Utility;
using MapInfo.Data;
using MapInfo.MiPro.MiGeocode;

namespace GeocodeAddin.Model
{
    /// <summary>
    /// Used twice: as the input column mapping, where each field names the table column that holds
    /// that part of the address, and as one record's request, where each field holds the value.
    /// Every public property is written to the task log under its description, so it has no
    /// properties other than the address fields.
    /// </summary>
    public class GeocodeRequest : IGeocodeRequest
    {
        public GeocodeRequest()
        {
        }

        /// <summary>
        /// Reads one record's address through the column mapping. Unmapped fields and fields mapped
        /// to the empty-field entry stay empty. The country column is read only for a
        /// multi-country run; otherwise the task's country is used.
        /// </summary>
        public GeocodeRequest(GeocodeRequest mapping, Feature feature, GeocodingTaskParams taskParams)
        {
            AddressLine1 = ReadValue(feature, mapping.AddressLine1);
            AddressLine2 = ReadValue(feature, mapping.AddressLine2);
            Municipality = ReadValue(feature, mapping.Municipality);
            MunicipalitySubdivision = ReadValue(feature, mapping.MunicipalitySubdivision);
            CountrySubdivision = ReadValue(feature, mapping.CountrySubdivision);
            PostalCode = ReadValue(feature, mapping.PostalCode);
            SecondaryPostalCode = ReadValue(feature, mapping.SecondaryPostalCode);
            Country = taskParams.IsMultiCountry ? ReadValue(feature, mapping.Country) : taskParams.CountryCode;
        }

        [LocalizedDescription("Label_AddressLine1")]
        public string AddressLine1 { get; set; }

        [LocalizedDescription("Label_AddressLine2")]
        public string AddressLine2 { get; set; }

        [LocalizedDescription("Label_Municipality")]
        public string Municipality { get; set; }

        [LocalizedDescription("Label_MunicipalitySubdivision")]
        public string MunicipalitySubdivision { get; set; }

        [LocalizedDescription("Label_CountrySubdivision")]
        public string CountrySubdivision { get; set; }

        [LocalizedDescription("Label_PostalCode")]
        public string PostalCode { get; set; }

        [LocalizedDescription("Label_SecondaryPostalCode")]
        public string SecondaryPostalCode { get; set; }

        [LocalizedDescription("Label_Country")]
        public string Country { get; set; }

        private static string ReadValue(Feature feature, string columnName)
        {
            if (string.IsNullOrEmpty(columnName) || columnName == Properties.Resources.EmptyField_Text)
            {
                return string.Empty;
            }
            return feature[columnName]?.ToString() ?? string.Empty;
        }
    }
}
