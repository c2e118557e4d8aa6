using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GeocodeAddin.Model;
using MapInfo.Data;
using MapInfo.Types;
using Xunit;

namespace GeocodeAddin.Tests
{
    /// <summary>
    /// The host with the add-in loaded, as a user has it: table files in a folder of their own,
    /// opened in the stand-in host before the add-in starts. Unloads the add-in when disposed.
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        /// <summary>
        /// Address columns an input table has; the output columns let it take results in place.
        /// </summary>
        public const string Customers = "!columns\tName:Char\tAddress:Char\tCity:Char\tState:Char\tPostalCode:Char\tCountry:Char\tOUT_Address:Char\tResultCode:Char\tLatitude:Float\tLongitude:Float\tOBJ:Object\tMI_STYLE:Style\n!coordsys\tCoordSys Earth Projection 1, 104";

        public const string Results = "!columns\tOUT_Address:Char\tOUT_City:Char\tOUT_State:Char\tOUT_PostalCode:Char\tResultCode:Char\tLatitude:Float\tLongitude:Float\tOBJ:Object\tMI_STYLE:Style\n!coordsys\tCoordSys Earth Projection 1, 104";

        public HostSession()
        {
            Folder = Path.Combine(Path.GetTempPath(), "geocode-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Host = new MapInfoProHost();
        }

        public string Folder { get; }

        public MapInfoProHost Host { get; }

        public GeocodeAddIn AddIn { get; private set; }

        /// <summary>
        /// Loads the add-in into the host, as the host does at start-up, and signs the user in.
        /// </summary>
        public HostSession Load()
        {
            AddIn = new GeocodeAddIn();
            AddIn.Initialize(Host, "GeocodeAddin.mbx");
            Host.LiApiAccessToken = "test-token";
            return this;
        }

        /// <summary>
        /// Signs out first, so no token stays registered for the next test.
        /// </summary>
        public void Unload()
        {
            Host.LiApiAccessToken = null;
            AddIn.Unload();
            AddIn = null;
        }

        /// <summary>
        /// Writes a table file and opens it in the host, as a user does.
        /// </summary>
        public string Open(string name, string header, params string[] rows)
        {
            var path = WriteTable(name, header, rows);
            Host.Catalog.OpenTable(path);
            return path;
        }

        /// <summary>
        /// Writes a table file: the header, then one line per row with TAB-separated values.
        /// </summary>
        public string WriteTable(string name, string header, params string[] rows)
        {
            var path = Path.Combine(Folder, name + ".tab");
            File.WriteAllLines(path, new[] { header }.Concat(rows));
            return path;
        }

        public GeoCodeTable Table(string alias)
        {
            return MiTableListManager.Instance.TableList.Single(t => t.Alias == alias);
        }

        /// <summary>
        /// The task's settings as the panel gathers them when the user picks these tables and
        /// leaves the rest as it is: mappings from metadata, else from the preferences file.
        /// </summary>
        public GeocodingTaskParams TaskParams(string inputAlias, string outputAlias)
        {
            var input = Table(inputAlias);
            var output = Table(outputAlias);
            var utility = new GeocodeAddInUtility(Host);
            utility.LoadFieldPreferences();
            return new GeocodingTaskParams
            {
                InputTablePath = input.FullPath,
                InputTableAlias = inputAlias,
                OutputTable = output.Source,
                OutputTableFormat = output.Source.DataFormat,
                OutputTableCoordSys = output.Source.CoordSys,
                UpdateTable = inputAlias == outputAlias,
                InputTableColGeocodeRequestMapping = utility.SelectColumnsUsingInputTableMetadata(input.Source) ?? utility.SelectColumnsUsingInputDefaults(new FieldsCollection(input)),
                OutputTableColGeocodeResponseMapping = utility.SelectColumnsUsingOutputTableMetadata(output.Source) ?? utility.SelectColumnsUsingOutputDefaults(new FieldsCollection(output)),
                GeoCodeMode = GeocodeModesEnum.AutomaticAcceptFirst,
                GeocodeLevel = GeocodeLevelsEnum.Address,
                IsMultiCountry = true,
                CreatePoints = true,
                OverwritePoints = true,
                BatchSize = 50,
                NumberOfRecords = input.TotalRecords,
                ServiceName = Constants.LiApiGeocodingServiceName,
                IsServiceLiApi = true
            };
        }

        /// <summary>
        /// Hands the task to the host's task runner; started runs on the task's worker as it
        /// begins. Waits for the end unless told not to.
        /// </summary>
        public CreateGeocodingTask Start(GeocodingTaskParams taskParams, Action<CreateGeocodingTask> started = null, bool wait = true)
        {
            CreateGeocodingTask task = null;
            task = new CreateGeocodingTask(taskParams, p => started?.Invoke(task), p => { }, MapInfoProAddInBase.LogEvent);
            Host.BackgroundTasks.AddTask(task);
            if (wait)
            {
                Assert.True(task.Wait(30000));
            }
            return task;
        }

        /// <summary>
        /// What the panel does with the output when the task ends, then the user's Save.
        /// </summary>
        public void AdoptAndCommit(string alias)
        {
            Host.Catalog.Tables[alias].AdoptTransactions();
            Host.RunMapBasicCommand("commit table " + alias, false);
        }

        /// <summary>
        /// The rows of a table file, read the way the geocoding task reads its input.
        /// </summary>
        public List<Feature> Rows(string path)
        {
            var table = MapInfo.Engine.Session.Current.Catalog.OpenTable(path);
            var features = new GeocodeAddInUtility(Host).ReadTable(table);
            table.Close();
            return features.ToList();
        }

        public void Dispose()
        {
            if (AddIn != null)
            {
                Unload();
            }
            Directory.Delete(Folder, true);
        }
    }
}
