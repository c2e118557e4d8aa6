// Stand-in for the geocoding service's reference data: reads gazetteer.txt (copied beside this
// assembly, into Geocode/) into places, and derives the postal-code and city centres the fallbacks use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MapInfo.MiPro.MiGeocode
{
    /// <summary>
    /// One place the geocoder can answer with: a gazetteer row (with a street line), or the centre
    /// of a postal code or of a city (without one). The *Key fields are the normalised forms that
    /// matching compares, so that it ignores case, accents and a few abbreviations.
    /// </summary>
    internal sealed class Place
    {
        public string Country;
        public string Subdivision;
        public string City;
        public string PostalCode;
        public string StreetLine;
        public double X;
        public double Y;

        public string SubdivisionKey;
        public string CityKey;

        /// <summary>Compact postal codes the place lies in: one for a row or postal centre, all of the city's for a city centre.</summary>
        public HashSet<string> PostalKeys;

        /// <summary>The street line as "number name" and as "name number", so either order matches.</summary>
        public string[] StreetKeys;
    }

    /// <summary>
    /// The gazetteer, read once per process. Rows keep file order, which is the order candidates
    /// of equal rank come out in.
    /// </summary>
    internal sealed class Gazetteer
    {
        private static readonly Lazy<Gazetteer> _default = new Lazy<Gazetteer>(() => Load(Path.Combine(
            Path.GetDirectoryName(typeof(Gazetteer).Assembly.Location), "Geocode", "gazetteer.txt")));

        private static readonly Dictionary<string, string> _abbreviations = new Dictionary<string, string>
        {
            { "ST", "STREET" }, { "AVE", "AVENUE" }, { "AV", "AVENUE" }, { "RD", "ROAD" }, { "DR", "DRIVE" },
            { "BLVD", "BOULEVARD" }, { "PKWY", "PARKWAY" }, { "PL", "PLACE" }, { "SQ", "SQUARE" },
            { "N", "NORTH" }, { "S", "SOUTH" }, { "E", "EAST" }, { "W", "WEST" },
            { "NW", "NORTHWEST" }, { "NE", "NORTHEAST" }, { "SW", "SOUTHWEST" }, { "SE", "SOUTHEAST" },
        };

        public static Gazetteer Default
        {
            get { return _default.Value; }
        }

        public List<Place> Rows { get; private set; }
        public List<Place> PostalCentres { get; private set; }
        public List<Place> CityCentres { get; private set; }

        /// <summary>
        /// Reads the TAB-separated file (lines starting with # are comments) and groups its rows
        /// into postal-code centres (by country and postal code) and city centres (by country,
        /// subdivision and city, so that two cities of one name in different states stay apart).
        /// </summary>
        public static Gazetteer Load(string path)
        {
            var rows = new List<Place>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] f = line.Split('\t');
                var place = new Place
                {
                    Country = f[0].Trim(),
                    Subdivision = f[1].Trim(),
                    City = f[2].Trim(),
                    PostalCode = f[3].Trim(),
                    StreetLine = f[4].Trim(),
                    X = double.Parse(f[5], CultureInfo.InvariantCulture),
                    Y = double.Parse(f[6], CultureInfo.InvariantCulture),
                    PostalKeys = new HashSet<string> { PostalKey(f[3]) },
                    StreetKeys = StreetKeysOf(f[4])
                };
                SetKeys(place);
                rows.Add(place);
            }

            return new Gazetteer
            {
                Rows = rows,
                PostalCentres = Centres(rows, r => r.Country + "|" + PostalKey(r.PostalCode), true),
                CityCentres = Centres(rows, r => r.Country + "|" + r.SubdivisionKey + "|" + r.CityKey, false)
            };
        }

        /// <summary>
        /// Upper-case, without accents, apostrophes or full stops, other punctuation as spaces, "ß"
        /// as "SS", common street abbreviations written out ("St" and "Street" both give STREET,
        /// "Friedrichstr" gives FRIEDRICHSTRASSE), words separated by one space.
        /// </summary>
        public static string Normalise(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            var builder = new StringBuilder();
            foreach (char c in text.Normalize(NormalizationForm.FormD).ToUpperInvariant())
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark || c == '\'' || c == '\u2019' || c == '.')
                {
                    continue;
                }
                if (c == '\u00DF' || c == '\u1E9E')
                {
                    builder.Append("SS");
                }
                else
                {
                    builder.Append(char.IsLetterOrDigit(c) ? c : ' ');
                }
            }
            var words = builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(word =>
            {
                string full;
                if (_abbreviations.TryGetValue(word, out full))
                {
                    return full;
                }
                return word.EndsWith("STR", StringComparison.Ordinal) ? word + "ASSE" : word;
            });
            return string.Join(" ", words);
        }

        /// <summary>
        /// A postal code without spaces, upper-case, cut at a hyphen (so a ZIP+4 code compares by
        /// its ZIP).
        /// </summary>
        public static string PostalKey(string postalCode)
        {
            if (string.IsNullOrWhiteSpace(postalCode))
            {
                return string.Empty;
            }
            int hyphen = postalCode.IndexOf('-');
            string code = hyphen > 0 ? postalCode.Substring(0, hyphen) : postalCode;
            return new string(code.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        private static void SetKeys(Place place)
        {
            place.SubdivisionKey = Normalise(place.Subdivision);
            place.CityKey = Normalise(place.City);
        }

        /// <summary>
        /// The house number is the first word if it starts with a digit, else the last word if that
        /// does; the rest is the street name.
        /// </summary>
        private static string[] StreetKeysOf(string streetLine)
        {
            var words = Normalise(streetLine).Split(' ').ToList();
            string number = string.Empty;
            if (char.IsDigit(words[0][0]))
            {
                number = words[0];
                words.RemoveAt(0);
            }
            else if (char.IsDigit(words[words.Count - 1][0]))
            {
                number = words[words.Count - 1];
                words.RemoveAt(words.Count - 1);
            }
            string name = string.Join(" ", words);
            return number.Length == 0 ? new[] { name } : new[] { number + " " + name, name + " " + number };
        }

        /// <summary>
        /// One centre per group of rows: the mean of their coordinates (rounded to 6 decimals), with
        /// the first row's country, subdivision and city, and the postal code when grouped by it.
        /// </summary>
        private static List<Place> Centres(List<Place> rows, Func<Place, string> key, bool byPostalCode)
        {
            return rows.GroupBy(key).Select(group =>
            {
                Place first = group.First();
                var centre = new Place
                {
                    Country = first.Country,
                    Subdivision = first.Subdivision,
                    City = first.City,
                    PostalCode = byPostalCode ? first.PostalCode : string.Empty,
                    StreetLine = string.Empty,
                    X = Math.Round(group.Average(r => r.X), 6),
                    Y = Math.Round(group.Average(r => r.Y), 6),
                    PostalKeys = new HashSet<string>(group.Select(r => PostalKey(r.PostalCode))),
                    StreetKeys = new string[0]
                };
                SetKeys(centre);
                return centre;
            }).ToList();
        }
    }
}
