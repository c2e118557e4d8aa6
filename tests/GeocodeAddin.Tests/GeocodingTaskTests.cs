/*
 * Runs CreateGeocodingTask end to end through the host's background task runner, against table
 * files written by HostSession, then reads the rows back. Results reach a table as transactions:
 * the file stays unchanged until the host table adopts them and a commit table command runs, which
 * is why most tests call AdoptAndCommit before Rows. In these tests the service matches WhiteHouse
 * and Tower but never Nowhere. Most tests change one setting from TaskParams' defaults and check
 * its effect: country, mode, case, match mode, level, address style, selection, pause, cancel and
 * batch size.
 */
using System.IO;
using System.Linq;
using GeocodeAddin.Model;
using MapInfo.Types;
using Xunit;

namespace GeocodeAddin.Tests
{
    public class GeocodingTaskTests
    {
        /// <summary>
        /// Fields follow the Customers header: Name, Address, City, State, PostalCode, Country. The
        /// output columns after them are left empty.
        /// </summary>
        private const string WhiteHouse = "White House\t1600 Pennsylvania Ave NW\tWashington\tDC\t20500\tUSA";
        private const string Tower = "Tower\t350 5th Ave\tNew York\tNY\t10118\tUSA";
        /// <summary>
        /// Never matched here, so it shows up as code N, a null coordinate or a missing output row.
        /// </summary>
        private const string Nowhere = "Nowhere\t1 Nowhere Rd\tSpringfield\tIL\t62999\tUSA";

        [Fact]
        public void GeocodesIntoAnOutputTableKeptUntilAdoptedAndCommitted()
        {
            using (var session = new HostSession().Load())
            {
                session.Open("customers", HostSession.Customers, WhiteHouse, Tower, Nowhere);
                var results = session.Open("results", HostSession.Results);

                // Different aliases make UpdateTable false, so results go to the separate results
                // table.
                var task = session.Start(session.TaskParams("customers", "results"));

                Assert.Equal(TaskStatus.Completed, task.CurrentStatus);
                Assert.Equal(2, task.Params.NumberOfRecordsGeocoded);
                // The run's log reports the match mode, indented by four spaces.
                Assert.Contains(task.Messages, m => m.Message == "    " + Properties.Resources.MATCH + ": " + Properties.Resources.GeoCodeMode_First);
                // The file is still empty, and the host table has no pending edits either, because
                // the results are transactions it has not yet taken over.
                Assert.Empty(session.Rows(results));
                Assert.False(session.Host.Catalog.Tables["results"].PendingEdits());

                // Adopting moves the edits onto the host table, so PendingEdits turns true. The
                // file stays empty until the commit below.
                session.Host.Catalog.Tables["results"].AdoptTransactions();
                Assert.True(session.Host.Catalog.Tables["results"].PendingEdits());
                Assert.Empty(session.Rows(results));
                session.Host.RunMapBasicCommand("commit table results", false);

                var rows = session.Rows(results);
                // Only two rows: the unmatched Nowhere record adds no row to a separate output
                // table.
                Assert.Equal(new object[] { "1600 Pennsylvania Ave NW", "350 5th Ave" }, rows.Select(r => r["OUT_Address"]));
                // These are the first row's values in column order. ResultCode S marks a match,
                // and the same longitude and latitude form the point object checked next.
                Assert.Equal(new object[] { "Washington", "DC", "20500", "S", -77.0365, 38.8977 }, new[] { "OUT_City", "OUT_State", "OUT_PostalCode", "ResultCode", "Longitude", "Latitude" }.Select(c => rows[0][c]));
                Assert.Equal("POINT -77.0365 38.8977", rows[0]["OBJ"].ToString());
                // CreatePoints is on, so the point gets the symbol style from settings.
                Assert.Equal(Settings.Default.DT_SYMBOL, rows[0]["MI_STYLE"].ToString());
            }
        }

        /// <summary>
        /// A task run while signed in registers the token; signing out with no panel open must
        /// drop it again.
        /// </summary>
        [Fact]
        public void SignedOutTaskFailsWithTheServiceMessageAndWritesNothing()
        {
            using (var session = new HostSession().Load())
            {
                var customers = session.Open("customers", HostSession.Customers, WhiteHouse);
                session.Open("results", HostSession.Results);
                // Runs once while signed in, so a token is registered before LiApiAccessToken is
                // cleared.
                Assert.Equal(TaskStatus.Completed, session.Start(session.TaskParams("customers", "results")).CurrentStatus);
                session.Host.LiApiAccessToken = null;

                // Input and output are the same table here, and the failed run must leave no
                // transaction file next to it.
                var task = session.Start(session.TaskParams("customers", "customers"));

                Assert.Equal(TaskStatus.Failed, task.CurrentStatus);
                Assert.Contains(task.Messages, m => m.Message.Contains("not signed in") && m.Severity == MessageSeverity.Error);
                Assert.False(File.Exists(customers + ".txn"));
            }
        }

        [Fact]
        public void GeocodesInPlaceAndMarksUnmatchedRows()
        {
            using (var session = new HostSession().Load())
            {
                var customers = session.Open("customers", HostSession.Customers, WhiteHouse, Nowhere, Tower);

                // The same alias makes UpdateTable true, so results go into the input table's own
                // output columns.
                var task = session.Start(session.TaskParams("customers", "customers"));
                session.AdoptAndCommit("customers");

                Assert.Equal(2, task.Params.NumberOfRecordsGeocoded);
                var rows = session.Rows(customers);
                // Row order is kept: the unmatched middle row stays in place with N and nulls.
                Assert.Equal(new object[] { "S", "N", "S" }, rows.Select(r => r["ResultCode"]));
                Assert.Equal(new object[] { -77.0365, null, -73.9857 }, rows.Select(r => r["Longitude"]));
                Assert.Equal(new object[] { "1600 Pennsylvania Ave NW", null, "350 5th Ave" }, rows.Select(r => r["OUT_Address"]));
            }
        }

        [Fact]
        public void SingleCountryOverridesTheCountryColumn()
        {
            using (var session = new HostSession().Load())
            {
                session.Open("customers", HostSession.Customers, WhiteHouse.Replace("USA", "FRA"));
                // With IsMultiCountry on, each row's Country column is sent, and FRA with this US
                // address matches nothing.
                Assert.Equal(0, session.Start(session.TaskParams("customers", "customers")).Params.NumberOfRecordsGeocoded);

                var taskParams = session.TaskParams("customers", "customers");
                taskParams.IsMultiCountry = false;
                // Single-country mode sends USA for the row, whatever its Country column holds.
                taskParams.CountryCode = "USA";

                Assert.Equal(1, session.Start(taskParams).Params.NumberOfRecordsGeocoded);
            }
        }

        [Fact]
        public void AmbiguousAddressTakesTheFirstCandidateOnlyWhenAcceptingFirst()
        {
            using (var session = new HostSession().Load())
            {
                // Empty cells between tabs leave City, State and PostalCode blank, so only the
                // street and the country are sent.
                var customers = session.Open("customers", HostSession.Customers, "Office\t1500 Market St\t\t\t\tUSA");
                var taskParams = session.TaskParams("customers", "customers");
                // Do-not-match mode refuses the ambiguous result, so the row is marked N.
                taskParams.GeoCodeMode = GeocodeModesEnum.AutomaticDonotMatch;
                session.Start(taskParams);
                session.AdoptAndCommit("customers");
                Assert.Equal("N", session.Rows(customers)[0]["ResultCode"]);

                // TaskParams defaults to accept-first, so a second run over the same row now
                // writes a longitude.
                session.Start(session.TaskParams("customers", "customers"));
                session.AdoptAndCommit("customers");
                Assert.Equal(-75.1656, session.Rows(customers)[0]["Longitude"]);
            }
        }

        [Fact]
        public void UpperCaseOutputIsWrittenInUpperCase()
        {
            using (var session = new HostSession().Load())
            {
                var customers = session.Open("customers", HostSession.Customers, WhiteHouse);
                var taskParams = session.TaskParams("customers", "customers");
                // Upper case applies to the written text, and the expected address is the
                // mixed-case match from the other tests in capitals.
                taskParams.OutputDataCase = Cases.Upper;

                session.Start(taskParams);
                session.AdoptAndCommit("customers");

                Assert.Equal("1600 PENNSYLVANIA AVE NW", session.Rows(customers)[0]["OUT_Address"]);
            }
        }

        /// <summary>
        /// Exact mode makes the mapped postal code a must-match, so a wrong one leaves the row
        /// unmatched; an unmapped postal code is not required.
        /// </summary>
        [Fact]
        public void ExactMatchModeRequiresTheMappedFields()
        {
            using (var session = new HostSession().Load())
            {
                // Postal code 20501 differs from the record's 20500, yet the default match mode
                // still counts one record geocoded.
                session.Open("customers", HostSession.Customers, WhiteHouse.Replace("20500", "20501"));
                var taskParams = session.TaskParams("customers", "customers");
                Assert.Equal(1, session.Start(taskParams).Params.NumberOfRecordsGeocoded);

                taskParams = session.TaskParams("customers", "customers");
                taskParams.MatchMode = MatchModes.Exact;
                Assert.Equal(0, session.Start(taskParams).Params.NumberOfRecordsGeocoded);

                taskParams = session.TaskParams("customers", "customers");
                taskParams.MatchMode = MatchModes.Exact;
                // Mapping PostalCode to the empty-field entry unmaps it, so exact mode stops
                // requiring it.
                taskParams.InputTableColGeocodeRequestMapping.PostalCode = Properties.Resources.EmptyField_Text;
                Assert.Equal(1, session.Start(taskParams).Params.NumberOfRecordsGeocoded);
            }
        }

        /// <summary>
        /// Street level leaves an unknown street unmatched, best level falls back to its postal
        /// code, and city/postal level geocodes a known street to its postal code.
        /// </summary>
        [Fact]
        public void LevelDecidesHowFarMatchingFallsBack()
        {
            using (var session = new HostSession().Load())
            {
                // The first record's street is unknown to the service. The second is the
                // WhiteHouse record.
                var customers = session.Open("customers", HostSession.Customers, "Museum\t7 Unknown St\tWashington\tDC\t20560\tUSA", WhiteHouse);
                var levels = new[] { GeocodeLevelsEnum.Address, GeocodeLevelsEnum.Best, GeocodeLevelsEnum.Basic };
                // Expected codes per level, one pair per row: Address gives N and S, Best gives Z
                // and S, Basic gives Z for both, so Z is the code both fallbacks share.
                var resultCodes = new[] { new object[] { "N", "S" }, new object[] { "Z", "S" }, new object[] { "Z", "Z" } };
                for (int i = 0; i < levels.Length; i++)
                {
                    var taskParams = session.TaskParams("customers", "customers");
                    taskParams.GeocodeLevel = levels[i];
                    session.Start(taskParams);
                    // Each pass geocodes in place and commits, so each later pass overwrites the
                    // earlier results.
                    session.AdoptAndCommit("customers");
                    Assert.Equal(resultCodes[i], session.Rows(customers).Select(r => r["ResultCode"]));
                }

                var rows = session.Rows(customers);
                // These values come from the final Basic pass. The second row's longitude equals
                // the one its match gives in the other tests.
                Assert.Equal(-77.0253, rows[0]["Longitude"]);
                Assert.Equal(-77.0365, rows[1]["Longitude"]);
            }
        }

        /// <summary>
        /// The street is in both cities: only the single line's city may decide which.
        /// </summary>
        [Fact]
        public void SingleLineAddressIsSentAloneAndWrittenWhole()
        {
            using (var session = new HostSession().Load())
            {
                // Address holds the whole single line, while the City, State and PostalCode
                // columns name another city. The expected longitude differs from the -75.1656 that
                // this street gets elsewhere in this file.
                var customers = session.Open("customers", HostSession.Customers, "Office\t1500 Market St, San Francisco, CA 94102\tPhiladelphia\tPA\t19102\tUSA");
                var taskParams = session.TaskParams("customers", "customers");
                taskParams.AddressStyle = AddressStyleOptions.Singleline;
                // ConcatenateAddress makes the single line go into OUT_Address unchanged, as
                // asserted below.
                taskParams.ConcatenateAddress = true;

                session.Start(taskParams);
                session.AdoptAndCommit("customers");

                var row = session.Rows(customers)[0];
                Assert.Equal("1500 Market St, San Francisco, CA 94102", row["OUT_Address"]);
                Assert.Equal(-122.4193, row["Longitude"]);
            }
        }

        [Fact]
        public void GeocodesOnlyTheSelection()
        {
            using (var session = new HostSession().Load())
            {
                var customers = session.Open("customers", HostSession.Customers, WhiteHouse, Tower);
                // Selects row 2 of customers. The query table made from that selection limits the
                // task to that row.
                session.Host.Select("customers", 2);
                var selection = session.Host.Catalog.ConvertSelectionToTable();
                var taskParams = session.TaskParams("customers", "customers");
                taskParams.RecordsToGeocodeOptions = RecordsToGeocodeOptions.Selection;
                taskParams.QueryTableInfo = session.Host.GetQueryTableInfo(selection.Alias);

                session.Start(taskParams);
                session.AdoptAndCommit("customers");

                // The first row is never processed, so its ResultCode stays null.
                Assert.Equal(new object[] { null, "S" }, session.Rows(customers).Select(r => r["ResultCode"]));
            }
        }

        [Fact]
        public void PausedTaskWaitsUntilResumed()
        {
            using (var session = new HostSession().Load())
            {
                var customers = session.Open("customers", HostSession.Customers, WhiteHouse);
                // The started callback pauses the task as it begins on its worker. Passing false
                // for wait returns at once, so the test can watch the paused state.
                var task = session.Start(session.TaskParams("customers", "customers"), t => t.PauseAsync(), false);

                // The 500 ms wait timing out shows the task is held, not finished.
                Assert.False(task.Wait(500));
                Assert.Equal(TaskStatus.Suspended, task.CurrentStatus);
                Assert.False(File.Exists(customers + ".txn"));

                // Resuming lets it finish within the same 30-second limit that Start uses.
                task.ResumeAsync();
                Assert.True(task.Wait(30000));
                Assert.Equal(TaskStatus.Completed, task.CurrentStatus);
                Assert.Equal(1, task.Params.NumberOfRecordsGeocoded);
            }
        }

        [Fact]
        public void CancelledTaskWritesNothing()
        {
            using (var session = new HostSession().Load())
            {
                var customers = session.Open("customers", HostSession.Customers, WhiteHouse);
                // The task is paused first, so the cancel lands before any record is counted.
                var task = session.Start(session.TaskParams("customers", "customers"), t => t.PauseAsync(), false);
                Assert.False(task.Wait(500));

                task.CancelAsync();

                Assert.True(task.Wait(30000));
                Assert.Equal(TaskStatus.Cancelled, task.CurrentStatus);
                // Cancelling discards the run: it counts no records and writes no transaction
                // file.
                Assert.Equal(0, task.Params.NumberOfRecordsGeocoded);
                Assert.False(File.Exists(customers + ".txn"));
            }
        }

        /// <summary>
        /// Five records in batches of two: three requests, each reported, and each record gets
        /// its own result.
        /// </summary>
        [Fact]
        public void RecordsAreSentInBatchesOfTheBatchSize()
        {
            using (var session = new HostSession().Load())
            {
                var customers = session.Open("customers", HostSession.Customers, WhiteHouse, Tower, Nowhere, Tower, WhiteHouse);
                var taskParams = session.TaskParams("customers", "customers");
                taskParams.BatchSize = 2;

                var task = session.Start(taskParams);
                session.AdoptAndCommit("customers");

                // Trace for batches 1, 2 and 3: Min(2,5)=2, Min(4,5)=4, Min(6,5)=5, so the last
                // batch reports the fifth record.
                var expected = new[] { string.Format(Properties.Resources.GeocodingTask_Batch_Message, 2) }
                    .Concat(new[] { 1, 2, 3 }.Select(batch => string.Format(Properties.Resources.GeocodingTask_BatchProcessingStart_Message, batch, System.Math.Min(batch * 2, 5))));
                // Filtering the log down to the expected lines checks both their presence and
                // their order, while ignoring any other messages.
                Assert.Equal(expected, task.Messages.Select(m => m.Message).Where(m => expected.Contains(m)));
                // The third record is Nowhere, so batching keeps each result with its own record.
                Assert.Equal(new object[] { -77.0365, -73.9857, null, -73.9857, -77.0365 }, session.Rows(customers).Select(r => r["Longitude"]));
            }
        }

        [Fact]
        public void GeocodeRecordsGeocodesAWholeTable()
        {
            using (var session = new HostSession().Load())
            {
                session.Open("customers", HostSession.Customers, WhiteHouse, Nowhere, Tower);
                var results = session.Open("results", HostSession.Results);
                var taskParams = session.TaskParams("customers", "results");
                var utility = new GeocodeAddInUtility(session.Host);
                // Sets the constraints from the match mode and both mappings on the utility, then
                // calls GeocodeRecords directly, without a task.
                utility.CreateGeocodeConstraintsMapping(taskParams.InputTableColGeocodeRequestMapping, taskParams.MatchMode, true);
                utility.SetInputTableColGeocodeRequestMapping(taskParams.InputTableColGeocodeRequestMapping);
                utility.SetOutputTableColGeocodeResponseMapping(taskParams.OutputTableColGeocodeResponseMapping);

                utility.GeocodeRecords(taskParams, taskParams.OutputTable);

                Assert.Equal(new object[] { "1600 Pennsylvania Ave NW", "350 5th Ave" }, session.Rows(results).Select(r => r["OUT_Address"]));
                // Without a task status, GeocodeRecords reports through HasError and ResultMessage
                // on taskParams.
                Assert.False(taskParams.HasError);

                session.Host.LiApiAccessToken = null;
                // Once signed out, the same call sets HasError and the service's message instead
                // of throwing.
                utility.GeocodeRecords(taskParams, taskParams.OutputTable);

                Assert.True(taskParams.HasError);
                Assert.Contains("not signed in", taskParams.ResultMessage);
            }
        }
    }
}
