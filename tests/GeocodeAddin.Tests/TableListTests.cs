/*
 * Tests that table lists and table descriptions follow what is open in a host session. A
 * parameterless TablesCollection mirrors every open table through opens, renames, selections and
 * closes. A collection built from an input table's source lists that input under the "same as
 * input" name plus later tables, and a read-only table is refused as output with the write-access
 * warning. TableInfo resolves the same table by number or by alias.
 */
using System.Linq;
using GeocodeAddin.Model;
using Xunit;

namespace GeocodeAddin.Tests
{
    public class TableListTests
    {
        /// <summary>
        /// Each test opens tables with this definition; appending the readonly line gives a table
        /// that is refused as output.
        /// </summary>
        private const string Plain = "!columns\tName:Char";

        [Fact]
        public void InputListFollowsTheHostsTables()
        {
            using (var session = new HostSession().Load())
            {
                var inputs = new TablesCollection();
                GeoCodeTable changed = null;
                inputs.TableSelectionChanged += (s, e) => changed = e;

                session.Open("first", Plain, "a", "b", "c");
                session.Open("second", Plain, "d");
                Assert.Equal(new[] { "first", "second" }, inputs.Select(t => t.Alias));

                session.Host.RenameTable("first", "renamed");
                Assert.Equal(new[] { "renamed", "second" }, inputs.Select(t => t.Alias));

                // Selecting rows 1 and 3 gives a selected count of 2 and raises
                // TableSelectionChanged with that list entry.
                session.Host.Select("renamed", 1, 3);
                Assert.Same(inputs[0], changed);
                Assert.Equal(2, inputs[0].SelectedRowCount);

                // Closing through the catalog, not the list, must still drop the entry.
                session.Host.Catalog.Tables["renamed"].Close();
                Assert.Equal(new[] { "second" }, inputs.Select(t => t.Alias));
                inputs.UnRegister();
            }
        }

        [Fact]
        public void OutputListHoldsWritableTablesAndNamesTheInput()
        {
            using (var session = new HostSession())
            {
                session.Open("input", Plain, "a");
                session.Open("readonly", Plain + "\n!readonly", "b");
                // Tables opened both before and after Load reach the output list, as asserted
                // below.
                session.Load();
                session.Open("output", Plain);
                var input = session.Table("input");

                var outputs = new TablesCollection(input.Source);
                outputs.UpdateDefaultTable(input);

                Assert.Equal(new[] { "input", "output" }, outputs.Select(t => t.Alias));
                // UpdateDefaultTable shows the input under the SAME_AS_INPUT resource name while
                // keeping its alias.
                Assert.Equal(new[] { Properties.Resources.SAME_AS_INPUT, "output" }, outputs.Select(t => t.DisplayName));
                Assert.False(MiTableListManager.Instance.IsTableSupportedForOutputTable(session.Table("readonly").FullPath, out var warning));
                Assert.Equal(Properties.Resources.Mdal_tableWriteAccess_Error, warning);
                outputs.UnRegister();
            }
        }

        [Fact]
        public void TableInfoDescribesATableByNumberAndByAlias()
        {
            using (var session = new HostSession().Load())
            {
                var path = session.Open("customers", HostSession.Customers);
                session.Host.Select("customers", 1);
                // The alias Query1 names the table this conversion yields; it is a query table
                // whose path is the customers file.
                session.Host.Catalog.ConvertSelectionToTable();

                var byNumber = new TableInfo(1);
                var byAlias = new TableInfo("Query1");

                Assert.Equal("customers", byNumber.Name);
                Assert.Equal(path, byNumber.AbsolutePath);
                Assert.Equal(MapInfo.Types.Data.TableType.Native, byNumber.TableType);
                Assert.Equal(path, byAlias.AbsolutePath);
                Assert.Equal(MapInfo.Types.Data.TableType.Query, byAlias.TableType);
                Assert.True(byAlias.IsBrowsable);
            }
        }
    }
}
