/*
 * Checks what GeocodeAddInUtility gets from the geocoding service for a signed-in host: the
 * countries a level supports, and the unit cost and server each level uses.
 */
using System.Linq;
using Xunit;

namespace GeocodeAddin.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void CountriesComeFromTheServiceSortedByName()
        {
            using (var session = new HostSession().Load())
            {
                var countries = new GeocodeAddInUtility(session.Host).GetCountries(GeocodeLevelsEnum.Best);

                // The codes come back in country-name order, not code order, so DEU follows FRA.
                Assert.Equal(new[] { "CAN", "FRA", "DEU", "GBR", "USA" }, countries.Select(c => c.ThreeLetterIsoRegionName));
                Assert.Equal(countries.Select(c => c.CountryName).OrderBy(n => n), countries.Select(c => c.CountryName));
            }
        }

        /// <summary>
        /// The city/postal level is the cheap one and uses the basic server; the others cost the
        /// premium rate.
        /// </summary>
        [Fact]
        public void UnitCostFollowsTheLevel()
        {
            using (var session = new HostSession().Load())
            {
                var utility = new GeocodeAddInUtility(session.Host);

                // Each call also returns the server, built from BaseUrl plus a level suffix,
                // through its out parameter.
                Assert.Equal(Constants.BasicGeocodingCost, utility.GetGeocodeUnitCost(GeocodeLevelsEnum.Basic, out var basicServer));
                Assert.Equal(Constants.PremiumGeocodingCost, utility.GetGeocodeUnitCost(GeocodeLevelsEnum.Best, out var premiumServer));
                Assert.Equal(GeocodeAddInUtility.BaseUrl + "basic", basicServer);
                Assert.Equal(GeocodeAddInUtility.BaseUrl + "premium", premiumServer);
                // The overload without a level gives the premium cost and sets isLiApi to true.
                Assert.Equal(Constants.PremiumGeocodingCost, utility.GetGeocodeUnitCost(out var isLiApi));
                Assert.True(isLiApi);
            }
        }
    }
}
