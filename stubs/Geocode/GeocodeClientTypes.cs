// Stand-in for the geocoding client library's public types (MapInfo.MiPro.MiGeocode): the real
// client cannot be had, so these carry only what the add-in calls; the service behind them is the
// in-process gazetteer geocoder in GazetteerGeocodeClient.cs.
using System;
using System.Collections.Generic;

namespace MapInfo.MiPro.MiGeocode
{
    /// <summary>
    /// The address fields the client reads from one request. The client library cannot see the
    /// add-in's own request type, so the add-in's GeocodeRequest implements this interface.
    /// </summary>
    public interface IGeocodeRequest
    {
        string AddressLine1 { get; set; }
        string Municipality { get; set; }
        string CountrySubdivision { get; set; }
        string PostalCode { get; set; }
        string Country { get; set; }
    }

    /// <summary>
    /// One candidate for one request. InputKeyValue is the request's index in its batch (a decimal
    /// string), which is how the add-in finds the record a candidate belongs to.
    /// </summary>
    public interface IGeocodeResponse
    {
        string InputKeyValue { get; }
        IDictionary<string, string> AdditionalFields { get; }
        string AddressLine1 { get; }
        string AddressLine2 { get; }
        string FormattedAddress { get; }
        string Municipality { get; }
        string MunicipalitySubdivision { get; }
        string CountrySubdivision { get; }
        string CountrySecondarySubdivision { get; }
        string PostalCode { get; }
        string SecondaryPostalCode { get; }
        string PlaceName { get; }
        string Country { get; }
        string SrsName { get; }
        double X { get; }
        double Y { get; }
    }

    /// <summary>
    /// What the add-in asks of a geocoding service: geocode a batch, and list the countries it
    /// covers.
    /// </summary>
    public interface IGeocodeClient
    {
        IEnumerable<IGeocodeResponse> Geocode(ServerInfo serverInfo, IGeocodeRequest[] requests, GeocodeConstriants constraints);

        IEnumerable<GeocodeCapability> GetCapabilities(ServerInfo serverInfo, out string oldServerUrl, ref Dictionary<int, bool> statusByCode);
    }

    /// <summary>
    /// One country the service covers; the add-in turns the three-letter code into a display name.
    /// </summary>
    public class GeocodeCapability
    {
        public GeocodeCapability(string country)
        {
            Country = country;
        }

        /// <summary>ISO three-letter country code.</summary>
        public string Country { get; private set; }
    }

    /// <summary>
    /// Hands out a client for a configured service name. Every non-blank name is served by the
    /// in-process gazetteer geocoder; a blank name gets no client, as the add-in expects.
    /// </summary>
    public static class ManagedGeocodeClientFactory
    {
        public static IGeocodeClient GetClient(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                return null;
            }
            return new GazetteerGeocodeClient(Gazetteer.Default);
        }
    }

    /// <summary>
    /// Where and how to reach the service. The in-process service needs only the address, which
    /// tells the cloud service from another; the rest is not kept.
    /// </summary>
    public class ServerInfo
    {
        public ServerInfo(IntPtr windowHandle, string url, string userId, string password, int connectTimeout, int sendTimeout, int receiveTimeout, bool flag)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    /// <summary>
    /// The options sent with every batch (the misspelt name is the one the add-in uses). The
    /// gazetteer geocoder honours GeocodeType, MaxCandidates, MixedCase, CloseMatchesOnly, the two
    /// fallbacks and the MustMatch flags of fields the gazetteer has (country, postal code,
    /// municipality, country subdivision, main address); the rest are accepted and kept.
    /// </summary>
    public class GeocodeConstriants
    {
        public bool CloseMatchesOnly { get; set; }
        public bool MustMatchAddressNumber { get; set; }
        public bool MustMatchMainAddress { get; set; }
        public bool MustMatchCountrySubdivision { get; set; }
        public bool MustMatchCountrySecondarySubdivision { get; set; }
        public bool MustMatchMunicipality { get; set; }
        public bool MustMatchMunicipalitySubdivision { get; set; }
        public bool MustMatchCountry { get; set; }
        public bool MustMatchPostalCode { get; set; }
        public bool MustMatchInput { get; set; }
        public bool FallbackToPostal { get; set; }
        public bool FallbackToGeographic { get; set; }
        public bool UseCASSRules { get; set; }

        /// <summary>False gives every returned text upper-case.</summary>
        public bool MixedCase { get; set; }

        /// <summary>Candidates per request; 0 or less counts as 1.</summary>
        public int MaxCandidates { get; set; }

        public int MaxRanges { get; set; }
        public int MaxRangeUnits { get; set; }
        public int OffsetFromCorner { get; set; }
        public int OffsetFromStreet { get; set; }
        public int DictionaryUsage { get; set; }

        /// <summary>0 street level, 1 city / postal-code level.</summary>
        public int GeocodeType { get; set; }

        public string OffsetFromCornerUnit { get; set; }
        public string OffsetFromStreetUnit { get; set; }
        public string MatchMode { get; set; }
        public Dictionary<string, string> LocalConstraints { get; set; }
    }
}
