namespace GeocodeAddin.Model
{
    /// <summary>
    /// The output column mapping: each field names the column that receives that part of the
    /// geocoding result.
    /// </summary>
    public class GeocodeResponse
    {
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string FormattedAddress { get; set; }
        public string Longitude { get; set; }
        public string Latitude { get; set; }
        public string Municipality { get; set; }
        public string MunicipalitySubdivision { get; set; }
        public string CountrySubdivision { get; set; }
        public string CountrySecondarySubdivision { get; set; }
        public string PostalCode { get; set; }
        public string SecondaryPostalCode { get; set; }
        public string PlaceName { get; set; }
        public string Country { get; set; }
        public string ResultCode { get; set; }
    }
}
