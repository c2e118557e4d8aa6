// The example plays the host's part and no more: it makes the stand-in host, opens a table file,
// loads the add-in, prints what the host saw and unloads the add-in.
using System;
using System.IO;
using System.Linq;
using GeocodeAddin;
using GeocodeAddin.Model;
using MapInfo.Types;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// The table file may be given on the command line; customers.tab beside the program is
        /// opened otherwise.
        /// </summary>
        private static void Main(string[] args)
        {
            var tablePath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "customers.tab"));
            var host = new MapInfoProHost();
            host.Catalog.OpenTable(tablePath);

            var addIn = new GeocodeAddIn();
            addIn.Initialize(host, "GeocodeAddin.mbx");
            Console.WriteLine("Commands the add-in gave the host: " + string.Join(", ", host.Commands.Select(c => c.Key)));
            Console.WriteLine("Tables in the add-in's table list: " + string.Join(", ", MiTableListManager.Instance.TableList.Select(t => t.Alias + " (" + t.TotalRecords + " records)")));
            addIn.Unload();
            Console.WriteLine("Events the add-in logged: " + string.Join(", ", MapInfoProAddInBase.LoggedEvents.Select(e => e.Key)));
        }
    }
}
