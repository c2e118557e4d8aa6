/*
 * Holds a country name with its three-letter ISO region code. ToString returns only the code, so
 * formatting the object as text shows the code, not the name.
 */
namespace GeocodeAddin.Model
{
    public class CountryInfo
    {
        public string CountryName { get; set; }
        public string ThreeLetterIsoRegionName { get; set; }

        public CountryInfo(string countryName, string threeLetterIsoRegionName)
        {
            CountryName = countryName;
            ThreeLetterIsoRegionName = threeLetterIsoRegionName;
        }

        public override string ToString()
        {
            return ThreeLetterIsoRegionName;
        }
    }
}
