/*
 * Checks how GeocodeAddInUtility decides which columns feed the geocode request and which receive
 * the response. It tries metadata keys on the table, then names from the preferences file, and
 * gives null when neither fits. Each test loads the add-in first, so the utility works against a
 * signed-in host.
 */
using GeocodeAddin.Model;
using Xunit;

namespace GeocodeAddin.Tests
{
    public class ColumnMappingTests
    {
        [Fact]
        public void MappingComesFromTableMetadataBeforeThePreferencesFile()
        {
            using (var session = new HostSession().Load())
            {
                // The Street key names Addr, which exists. The City key names Town, which this
                // table lacks, so metadata leaves Municipality unset even though a City column is
                // present.
                session.Open("customers", "!columns\tName:Char\tAddr:Char\tCity:Char\n!meta\t\\Geocode\\Input\\Street\tAddr 2\n!meta\t\\Geocode\\Input\\City\tTown 3");
                var table = session.Table("customers");
                var utility = new GeocodeAddInUtility(session.Host);
                utility.LoadFieldPreferences();

                var fromMetadata = utility.SelectColumnsUsingInputTableMetadata(table.Source);
                // Defaults match column names, so the City column fills the Municipality that
                // metadata left empty.
                var fromPreferences = utility.SelectColumnsUsingInputDefaults(new FieldsCollection(table));

                Assert.Equal("Addr", fromMetadata.AddressLine1);
                Assert.Null(fromMetadata.Municipality);
                Assert.Equal("City", fromPreferences.Municipality);
            }
        }

        /// <summary>
        /// The county key maps the county, so a table that names both its city and its county
        /// column keeps both.
        /// </summary>
        [Fact]
        public void OutputMetadataMapsOnlyExistingColumns()
        {
            using (var session = new HostSession().Load())
            {
                // The Longitude key names Lon, which is none of Town, Shire and Lat, so it stays
                // unmapped.
                session.Open("results", "!columns\tTown:Char\tShire:Char\tLat:Float\n!meta\t\\Geocode\\Output\\City\tTown 1\n!meta\t\\Geocode\\Output\\County\tShire 2\n!meta\t\\Geocode\\Output\\Longitude\tLon 4");

                var mapping = new GeocodeAddInUtility(session.Host).SelectColumnsUsingOutputTableMetadata(session.Table("results").Source);

                Assert.Equal("Town", mapping.Municipality);
                Assert.Equal("Shire", mapping.CountrySecondarySubdivision);
                Assert.Null(mapping.Longitude);
            }
        }

        /// <summary>
        /// Exact names beat partial ones whatever the candidates' order, the side's own prefix beats
        /// no prefix, and a column with the other side's prefix is never taken for a partial name.
        /// </summary>
        [Fact]
        public void DefaultColumnsFollowTheSearchOrder()
        {
            using (var session = new HostSession().Load())
            {
                var utility = new GeocodeAddInUtility(session.Host);
                utility.LoadFieldPreferences();
                var empty = Properties.Resources.EmptyField_Text;

                // Street wins over HomeAddress although it is listed later. IN_City carries the
                // input prefix and beats plain City. OUT_Zip carries the output prefix, so nothing
                // fills PostalCode.
                var input = utility.SelectColumnsUsingInputDefaults(new FieldsCollection { empty, "HomeAddress", "Street", "City", "IN_City", "OUT_Zip" });
                // There is no plain Latitude column. IN_Latitude has the input prefix, so
                // Latitude_Result is taken. IN_Longitude is the only longitude-like name, and it
                // is refused for the same reason.
                var output = utility.SelectColumnsUsingOutputDefaults(new FieldsCollection { empty, "IN_Latitude", "Latitude_Result", "IN_Longitude" });

                Assert.Equal("Street", input.AddressLine1);
                Assert.Equal("IN_City", input.Municipality);
                Assert.Null(input.PostalCode);
                Assert.Equal("Latitude_Result", output.Latitude);
                Assert.Null(output.Longitude);
                // A table with no address-like column yields null, not an empty mapping.
                Assert.Null(utility.SelectColumnsUsingInputDefaults(new FieldsCollection { empty, "Name" }));
            }
        }
    }
}
