// Stand-in for the host application itself: the whole GIS application cannot be had, so this plays
// its part for the add-in on the stand-in's table files: a catalog, exactly the MapBasic statements
// and functions the add-in issues, events, a background task runner, and no sign-in or billing
// beyond a token a test sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using MapInfo.AddIns.Common;
using MapInfo.Data;
using MapInfo.MiPro.MiLiApiClient;
using MapInfo.Types.Data;
using MapInfo.Types.MapBasic;

namespace MapInfo.Types
{
    /// <summary>
    /// The stand-in host. Its extras let tests and the example act as the user would (select, rename,
    /// sign in) and see the commands the add-in gave it.
    /// </summary>
    public class MapInfoProHost : IMapInfoPro, IBackgroundTaskManager
    {
        /// <summary>
        /// Guards the lists below, which the task's thread and a test's thread may both touch.
        /// </summary>
        private readonly object _sync = new object();
        private readonly HostCatalog _catalog;
        private readonly List<KeyValuePair<string, ICommand>> _commands = new List<KeyValuePair<string, ICommand>>();
        private readonly List<KeyValuePair<Regex, Func<Match, string>>> _functions = new List<KeyValuePair<Regex, Func<Match, string>>>();
        private readonly List<KeyValuePair<Regex, Func<Match, string>>> _statements = new List<KeyValuePair<Regex, Func<Match, string>>>();
        private string _lastTableFolder;
        private string _liApiAccessToken;

        /// <summary>
        /// GetPreference answers by "section,item": batch size, default map projection.
        /// </summary>
        private readonly Dictionary<string, string> _preferences = new Dictionary<string, string>
        {
            { "15,21", "50" },
            { "4,26", "CoordSys Earth Projection 1, 104" }
        };

        /// <summary>
        /// The MapBasic texts the add-in issues, as whole-command patterns; anything else is refused.
        /// </summary>
        public MapInfoProHost()
        {
            _catalog = new HostCatalog(this);

            Function(@"TableInfo\(\s*(\S+?)\s*,\s*(\d+)\s*\)", m => TableInfo(Table(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
            Function(@"NumTables\(\s*\)", m => _catalog.Count().ToString());
            Function(@"GetMetadata\$\(\s*(\S+)\s*,\s*""(.*)""\s*\)", m => Table(m.Groups[1].Value).Metadata.TryGetValue(Text(m.Groups[2]), out string value) ? value : "");
            Function(@"GetPreference\(\s*(15\s*,\s*21|4\s*,\s*26)\s*\)", m => _preferences.TryGetValue(Regex.Replace(m.Groups[1].Value, @"\s", ""), out string value) ? value : "");
            // Dialogs are not rebuilt: each answers as if the user made no choice.
            Function(@"ChooseSymbol\("".*""\)", m => "");
            Function(@"ChooseProjection\$\(\s*""""\s*,\s*1\s*\)", m => "");
            Function(@"GeocodingServersListDlg\(\s*\)", m => "");

            Statement(@"set\s+table\s+(\S+)\s+inuse\s+(ReadAccess|WriteAccess|Off)\s+""(.*)""", m => Table(m.Groups[1].Value).SetInUse(m.Groups[2].Value, m.Groups[3].Value));
            Statement(@"commit\s+table\s+(\S+)", m => Table(m.Groups[1].Value).Commit());
            Statement(@"rollback\s+table\s+(\S+)", m => Table(m.Groups[1].Value).Rollback());
            Statement(@"open\s+table\s+""(.+)""", m => _catalog.OpenTable(m.Groups[1].Value));
            Statement(@"browse\s+\*\s+from\s+""(.+)""", m => Console.WriteLine("Browser: " + Table(m.Groups[1].Value).Alias));
            Statement(@"note\s+""(.*)""", m => Console.WriteLine("Note: " + Text(m.Groups[1])));
            Statement(@"MetaData\s+Table\s+(\S+)\s+SetKey\s+""(.*?)""\s+To\s+""(.*)""", m => TableFile.Edit(Table(m.Groups[1].Value).FullPath, file => file.Metadata[Text(m.Groups[2])] = Text(m.Groups[3])));
            Statement(@"MetaData\s+Table\s+(\S+)\s+DropKey\s+""(.*)""", m => TableFile.Edit(Table(m.Groups[1].Value).FullPath, file => file.Metadata.Remove(Text(m.Groups[2]))));
            Statement(@"Create\s+Map\s+For\s+(\S+)\s+(CoordSys\s.+)", m => TableFile.Edit(Table(m.Groups[1].Value).FullPath, file =>
            {
                file.CoordSys = m.Groups[2].Value.Trim();
                file.AddColumn("OBJ", MIDbType.FeatureGeometry);
                file.AddColumn("MI_STYLE", MIDbType.Style);
            }));
        }

        public event EventHandler<TableEventArgs> TableOpened;

        public event EventHandler<TableEventArgs> TableClosed;

        public event EventHandler<TableEventArgs> TableRenamed;

        public event EventHandler<TableEventArgs> TableSelectionChanged;

        /// <summary>
        /// Raised when a test signs in or out through LiApiAccessToken, as the host tells its add-ins.
        /// </summary>
        public event EventHandler<LiApiCredentialsEventArgs> LiApiCredentialsChanged;

        public ICatalog Catalog => _catalog;

        /// <summary>
        /// The stand-in has no main window.
        /// </summary>
        public IntPtr MainHwnd => IntPtr.Zero;

        public IBackgroundTaskManager BackgroundTasks => this;

        public IReadOnlyList<KeyValuePair<string, ICommand>> Commands => Copy(_commands);

        /// <summary>
        /// Sign-in is not rebuilt: there is no token unless a test's own call sets one. Setting it
        /// signs in, clearing it signs out.
        /// </summary>
        public string LiApiAccessToken
        {
            get
            {
                return _liApiAccessToken;
            }
            set
            {
                _liApiAccessToken = value;
                LiApiCredentialsChanged?.Invoke(this, new LiApiCredentialsEventArgs(value != null ? LiApiCredentialsEventArgs.LiApiEventType.SignedIn : LiApiCredentialsEventArgs.LiApiEventType.SignedOut));
            }
        }

        public string EvalMapBasicCommand(string command)
        {
            return Execute(_functions, command);
        }

        public void RunMapBasicCommand(string command, bool interactive)
        {
            Execute(_statements, command);
        }

        /// <summary>
        /// The stand-in has no help to show.
        /// </summary>
        public void OpenHelp(int helpId)
        {
        }

        /// <summary>
        /// The folder of the last opened table, or the current directory.
        /// </summary>
        public string GetPreferencePath(PreferencePath path)
        {
            return _lastTableFolder ?? Directory.GetCurrentDirectory();
        }

        public string GetLiApiAccessToken(IntPtr parentWindow)
        {
            return LiApiAccessToken;
        }

        /// <summary>
        /// Billing is not rebuilt: the subscription is unknown.
        /// </summary>
        public LiApiSubscriptionInfo GetLiApiSubscriptionInfo(IntPtr parentWindow)
        {
            return null;
        }

        /// <summary>
        /// Writes the table as the host shows it (pending edits applied, a query's rows only) to a new
        /// writable table file; character set and password do not apply.
        /// </summary>
        public void SaveCopyToNativeX(ITable table, string path, string charSet, string password)
        {
            TableFile copy = ((HostTable)table).Contents();
            copy.ReadOnly = false;
            copy.Save(path);
        }

        public Tuple<string[], int[]> GetQueryTableInfo(string alias)
        {
            HostTable table = Table(alias);
            return Tuple.Create(new[] { table.FullPath }, table.RowIds);
        }

        public void AddCommand(string caption, ICommand command)
        {
            Record(_commands, new KeyValuePair<string, ICommand>(caption, command));
        }

        public IWindowInfo DockWindow(object view, string caption)
        {
            return new DockedWindow();
        }

        void IBackgroundTaskManager.AddTask(TaskBase task)
        {
            task.Start();
        }

        /// <summary>
        /// Selects rows as the user would (ConvertSelectionToTable uses them) and tells the add-in.
        /// </summary>
        public void Select(string alias, params int[] rowIds)
        {
            _catalog.Select(alias, rowIds);
            TableSelectionChanged?.Invoke(this, new TableEventArgs(alias, null, rowIds.Length));
        }

        public void RenameTable(string alias, string newAlias)
        {
            Table(alias).Alias = newAlias;
            TableRenamed?.Invoke(this, new TableEventArgs(newAlias, alias));
        }

        internal void OnTableOpened(ITable table)
        {
            _lastTableFolder = Path.GetDirectoryName(table.FullPath);
            TableOpened?.Invoke(this, new TableEventArgs(table.Alias));
        }

        internal void OnTableClosed(ITable table)
        {
            TableClosed?.Invoke(this, new TableEventArgs(table.Alias));
        }

        private static string Execute(List<KeyValuePair<Regex, Func<Match, string>>> commands, string command)
        {
            foreach (KeyValuePair<Regex, Func<Match, string>> entry in commands)
            {
                Match match = entry.Key.Match(command);
                if (match.Success)
                    return entry.Value(match);
            }
            throw new NotSupportedException("The stand-in host does not carry out: " + command);
        }

        private void Function(string pattern, Func<Match, string> evaluate)
        {
            _functions.Add(new KeyValuePair<Regex, Func<Match, string>>(Pattern(pattern), evaluate));
        }

        private void Statement(string pattern, Action<Match> run)
        {
            _statements.Add(new KeyValuePair<Regex, Func<Match, string>>(Pattern(pattern), m =>
            {
                run(m);
                return null;
            }));
        }

        private static Regex Pattern(string pattern)
        {
            return new Regex(@"^\s*" + pattern + @"\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// A MapBasic string's text: a doubled quote stands for one.
        /// </summary>
        private static string Text(Group group)
        {
            return group.Value.Replace("\"\"", "\"");
        }

        /// <summary>
        /// A table by its number (1-based, in opening order) or its alias.
        /// </summary>
        private HostTable Table(string numberOrAlias)
        {
            HostTable table = int.TryParse(numberOrAlias, out int number) ? (HostTable)_catalog.ElementAtOrDefault(number - 1) : _catalog.Find(numberOrAlias);
            if (table == null)
                throw new InvalidOperationException("Table " + numberOrAlias + " is not open.");
            return table;
        }

        private static string TableInfo(HostTable table, int code)
        {
            switch (code)
            {
                case 1:
                    return table.Alias;
                case 3:
                    return ((int)table.TableType).ToString();
                case 4:
                    return ((int)table.DataFormat).ToString();
                case 19:
                    return table.FullPath;
                default:
                    throw new NotSupportedException("The stand-in host does not answer TableInfo code " + code + ".");
            }
        }

        private void Record<T>(List<T> list, T item)
        {
            lock (_sync)
            {
                list.Add(item);
            }
        }

        private IReadOnlyList<T> Copy<T>(List<T> list)
        {
            lock (_sync)
            {
                return list.ToList();
            }
        }

        /// <summary>
        /// A docked view; closing it raises Closed once.
        /// </summary>
        private class DockedWindow : IWindowInfo
        {
            private bool _closed;

            public event EventHandler Closed;

            public void Close()
            {
                if (_closed)
                    return;
                _closed = true;
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
