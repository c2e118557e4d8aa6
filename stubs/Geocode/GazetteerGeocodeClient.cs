// Stand-in for the geocoding client and the service it calls: instead of sending requests over the
// network, it geocodes them in-process against gazetteer.txt, so every answer comes from the
// request and that file. Like the cloud service, it serves only a signed-in caller.
//
// Result codes (AdditionalFields["RESULT_CODE"]):
//   S  street match: house number and street name of a gazetteer row; that row's coordinates.
//   Z  postal-code match: the centre (mean) of the gazetteer rows with that postal code.
//   G  city match: the centre (mean) of the gazetteer rows of that city.
// The add-in itself writes N for a record that gets no candidate, so N is not used here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using MapInfo.MiPro.micm;
using MapInfo.MiPro.MiLiApiClient;

namespace MapInfo.MiPro.MiGeocode
{
    /// <summary>
    /// The gazetteer geocoder. Per request it tries tiers in order and answers from the first one
    /// that keeps a candidate: GeocodeType 0 tries the street, then (street missed) the postal-code
    /// centre if FallbackToPostal, then the city centre if FallbackToGeographic; GeocodeType 1 tries
    /// the postal-code centre, then the city centre. Within a tier, a candidate that differs from a
    /// given request field is dropped when that field must match, and otherwise ranked below
    /// candidates with fewer differences (file order among equals).
    /// </summary>
    internal sealed class GazetteerGeocodeClient : IGeocodeClient
    {
        public const string StreetMatch = "S";
        public const string PostalMatch = "Z";
        public const string CityMatch = "G";

        private readonly Gazetteer _gazetteer;

        public GazetteerGeocodeClient(Gazetteer gazetteer)
        {
            _gazetteer = gazetteer;
        }

        /// <summary>
        /// Gives up to MaxCandidates responses per request (at least 1), each keyed by the request's
        /// index in this batch; a request that matches nothing gives none.
        /// </summary>
        public IEnumerable<IGeocodeResponse> Geocode(ServerInfo serverInfo, IGeocodeRequest[] requests, GeocodeConstriants constraints)
        {
            CheckSignedIn(serverInfo);
            int maxCandidates = Math.Max(constraints.MaxCandidates, 1);
            var responses = new List<IGeocodeResponse>();
            for (int i = 0; i < requests.Length; i++)
            {
                string inputKey = i.ToString(CultureInfo.InvariantCulture);
                string resultCode;
                List<Place> places = Match(new Query(requests[i], _gazetteer), constraints, out resultCode);
                foreach (Place place in places.Take(maxCandidates))
                {
                    responses.Add(new GazetteerResponse(inputKey, place, resultCode, constraints.MixedCase));
                }
            }
            return responses;
        }

        /// <summary>
        /// The gazetteer's countries, in file order. The in-process service never moves, so there
        /// is no old server address, and it has no status codes to report.
        /// </summary>
        public IEnumerable<GeocodeCapability> GetCapabilities(ServerInfo serverInfo, out string oldServerUrl, ref Dictionary<int, bool> statusByCode)
        {
            CheckSignedIn(serverInfo);
            oldServerUrl = null;
            return _gazetteer.Rows.Select(r => r.Country).Distinct().Select(c => new GeocodeCapability(c)).ToList();
        }

        /// <summary>
        /// The cloud service is paid for in credits, so it refuses a caller whose "LiApiToken"
        /// credential for its base address is missing or carries no token.
        /// </summary>
        private static void CheckSignedIn(ServerInfo serverInfo)
        {
            if (!CommerceCloudApiUris.BaseUri.IsBaseOf(new Uri(serverInfo.Url)))
            {
                return;
            }
            NetworkCredential credential = CredentialManager.DefaultCredentialManager.Credentials.GetCredential(CommerceCloudApiUris.BaseUri, "LiApiToken");
            if (string.IsNullOrEmpty(credential?.Password))
            {
                throw new CommerceCloudException("The geocoding service refused the request: you are not signed in.");
            }
        }

        private List<Place> Match(Query query, GeocodeConstriants constraints, out string resultCode)
        {
            var tiers = new List<KeyValuePair<string, IEnumerable<Place>>>();
            IEnumerable<Place> postal = _gazetteer.PostalCentres.Where(c => query.PostalKey.Length > 0 && c.PostalKeys.Contains(query.PostalKey));
            IEnumerable<Place> city = _gazetteer.CityCentres.Where(c => query.CityKey.Length > 0 && c.CityKey == query.CityKey);
            if (constraints.GeocodeType == 1)
            {
                tiers.Add(new KeyValuePair<string, IEnumerable<Place>>(PostalMatch, postal));
                tiers.Add(new KeyValuePair<string, IEnumerable<Place>>(CityMatch, city));
            }
            else
            {
                string street = query.Street + " ";
                tiers.Add(new KeyValuePair<string, IEnumerable<Place>>(StreetMatch,
                    _gazetteer.Rows.Where(r => query.Street.Length > 0 && r.StreetKeys.Any(k => street.StartsWith(k + " ", StringComparison.Ordinal)))));

                // A centre has no street line, so it cannot stand in for a street that must match.
                bool streetMustMatch = constraints.MustMatchMainAddress && query.Street.Length > 0;
                if (constraints.FallbackToPostal && !streetMustMatch)
                {
                    tiers.Add(new KeyValuePair<string, IEnumerable<Place>>(PostalMatch, postal));
                }
                if (constraints.FallbackToGeographic && !streetMustMatch)
                {
                    tiers.Add(new KeyValuePair<string, IEnumerable<Place>>(CityMatch, city));
                }
            }

            foreach (var tier in tiers)
            {
                List<Place> ranked = Rank(tier.Value, query, constraints);
                if (ranked.Count > 0)
                {
                    resultCode = tier.Key;
                    return ranked;
                }
            }
            resultCode = null;
            return new List<Place>();
        }

        /// <summary>
        /// Compares the request's country, postal code, city and subdivision (those it gives) with
        /// each candidate; orders the kept ones by the number of differences.
        /// </summary>
        private static List<Place> Rank(IEnumerable<Place> places, Query query, GeocodeConstriants constraints)
        {
            var kept = new List<KeyValuePair<int, Place>>();
            foreach (Place place in places)
            {
                int differences = 0;
                bool keep = Keep(query.Country.Length > 0 && !query.Country.Equals(place.Country, StringComparison.OrdinalIgnoreCase), constraints.MustMatchCountry, ref differences)
                    && Keep(query.PostalKey.Length > 0 && !place.PostalKeys.Contains(query.PostalKey), constraints.MustMatchPostalCode, ref differences)
                    && Keep(query.CityKey.Length > 0 && query.CityKey != place.CityKey, constraints.MustMatchMunicipality, ref differences)
                    && Keep(query.SubdivisionKey.Length > 0 && query.SubdivisionKey != place.SubdivisionKey, constraints.MustMatchCountrySubdivision, ref differences);
                if (keep && !(constraints.CloseMatchesOnly && differences > 0))
                {
                    kept.Add(new KeyValuePair<int, Place>(differences, place));
                }
            }
            return kept.OrderBy(k => k.Key).Select(k => k.Value).ToList();
        }

        private static bool Keep(bool differs, bool mustMatch, ref int differences)
        {
            if (differs)
            {
                differences++;
            }
            return !(differs && mustMatch);
        }

        /// <summary>
        /// A request in the normalised form matching compares. The street is AddressLine1 up to its
        /// first comma. When the request gives neither city nor postal code, AddressLine1 is taken
        /// as a whole single-line address: the city, postal code and (if not given) subdivision are
        /// the longest gazetteer names of the request's country found as whole words in the text
        /// after the first comma (or in the whole line when it has none).
        /// </summary>
        private sealed class Query
        {
            public Query(IGeocodeRequest request, Gazetteer gazetteer)
            {
                Country = (request.Country ?? string.Empty).Trim();
                string line = request.AddressLine1 ?? string.Empty;
                int comma = line.IndexOf(',');
                Street = Gazetteer.Normalise(comma >= 0 ? line.Substring(0, comma) : line);
                CityKey = Gazetteer.Normalise(request.Municipality);
                PostalKey = Gazetteer.PostalKey(request.PostalCode);
                SubdivisionKey = Gazetteer.Normalise(request.CountrySubdivision);

                if (CityKey.Length == 0 && PostalKey.Length == 0)
                {
                    string text = " " + Gazetteer.Normalise(comma >= 0 ? line.Substring(comma + 1) : line) + " ";
                    List<Place> rows = gazetteer.Rows
                        .Where(r => Country.Length == 0 || Country.Equals(r.Country, StringComparison.OrdinalIgnoreCase)).ToList();
                    CityKey = Longest(rows.Select(r => r.CityKey), text);
                    PostalKey = Gazetteer.PostalKey(Longest(rows.Select(r => Gazetteer.Normalise(r.PostalCode)), text));
                    if (SubdivisionKey.Length == 0)
                    {
                        SubdivisionKey = Longest(rows.Select(r => r.SubdivisionKey), text);
                    }
                }
            }

            public string Country { get; private set; }
            public string Street { get; private set; }
            public string CityKey { get; private set; }
            public string PostalKey { get; private set; }
            public string SubdivisionKey { get; private set; }

            private static string Longest(IEnumerable<string> keys, string text)
            {
                return keys.Where(k => k.Length > 0 && text.Contains(" " + k + " "))
                    .OrderByDescending(k => k.Length).FirstOrDefault() ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// One candidate as the add-in reads it: coordinates in EPSG:4326, the place's address fields
    /// (street line empty for a centre, postal code empty for a city centre), and the formatted
    /// parts and result code in AdditionalFields. formattedStreetAddress is present only for a
    /// street match, because the add-in joins the two formatted parts with ", " whenever both keys
    /// exist. Fields the gazetteer has no data for are empty.
    /// </summary>
    internal sealed class GazetteerResponse : IGeocodeResponse
    {
        public GazetteerResponse(string inputKeyValue, Place place, string resultCode, bool mixedCase)
        {
            Func<string, string> text = s => mixedCase ? s : s.ToUpperInvariant();
            string region = string.Join(" ", new[] { place.Subdivision, place.PostalCode }.Where(s => s.Length > 0));
            string location = string.Join(", ", new[] { place.City, region }.Where(s => s.Length > 0));

            InputKeyValue = inputKeyValue;
            AddressLine1 = text(place.StreetLine);
            Municipality = text(place.City);
            CountrySubdivision = text(place.Subdivision);
            PostalCode = text(place.PostalCode);
            Country = text(place.Country);
            FormattedAddress = text(place.StreetLine.Length > 0 ? place.StreetLine + ", " + location : location);
            X = place.X;
            Y = place.Y;
            AdditionalFields = new Dictionary<string, string>();
            if (place.StreetLine.Length > 0)
            {
                AdditionalFields["formattedStreetAddress"] = text(place.StreetLine);
            }
            AdditionalFields["formattedLocationAddress"] = text(location);
            AdditionalFields["RESULT_CODE"] = resultCode;
        }

        public string InputKeyValue { get; private set; }
        public IDictionary<string, string> AdditionalFields { get; private set; }
        public string AddressLine1 { get; private set; }
        public string AddressLine2 { get; private set; } = string.Empty;
        public string FormattedAddress { get; private set; }
        public string Municipality { get; private set; }
        public string MunicipalitySubdivision { get; private set; } = string.Empty;
        public string CountrySubdivision { get; private set; }
        public string CountrySecondarySubdivision { get; private set; } = string.Empty;
        public string PostalCode { get; private set; }
        public string SecondaryPostalCode { get; private set; } = string.Empty;
        public string PlaceName { get; private set; } = string.Empty;
        public string Country { get; private set; }
        public string SrsName { get; private set; } = "EPSG:4326";
        public double X { get; private set; }
        public double Y { get; private set; }
    }
}
