/*
 * Wraps a MapInfo table for geocoding, holding its alias, display name and what the data access
 * helper reports about how the table can be opened. The open capabilities and query flag are
 * computed once in the constructor and are not refreshed later. FullPath and TotalRecords read
 * through Source on every call. Changing DisplayName raises PropertyChanged, which
 * TablesCollection.UpdateDefaultTable relies on when it relabels entries.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MapInfo.AddIns.Common;
using MapInfo.Types.Data;

namespace GeocodeAddin.Model
{
    public class GeoCodeTable : INotifyPropertyChanged
    {
        private string _displayName;
        private ITable _sourceTable;
        private readonly ICatalog _catalog;

        public string Alias { get; set; }

        public TableOperations MdalSupportedOperations { get; private set; }

        public bool TableOpenCapabilities { get; private set; }

        public bool IsSelectionTable { get; private set; }

        public bool IsQuerytable { get; private set; }

        /// <summary>
        /// Updated by TablesCollection when the table list manager reports a selection change for
        /// this alias.
        /// </summary>
        public long SelectedRowCount { get; set; }

        /// <summary>
        /// Read by TablesCollection on a TableUpdated event to find this entry under its previous
        /// alias.
        /// </summary>
        public string OldName { get; set; }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                // Setting the same name raises no PropertyChanged, so resetting every entry to its
                // alias only notifies for names that actually change.
                if (value == _displayName) return;
                _displayName = value;
                OnPropertyChanged();
            }
        }

        public string FullPath
        {
            get { return Source.FullPath; }
        }

        public long TotalRecords
        {
            get { return Source.RowCount(); }
        }

        public ITable Source
        {
            get
            {
                // A selection table with no wrapped table asks the catalog to convert the current
                // selection and caches the result for later reads.
                if (IsSelectionTable && _sourceTable == null)
                {
                    _sourceTable = _catalog.ConvertSelectionToTable();
                }
                return _sourceTable;
            }
        }

        public GeoCodeTable(ITable source, string displayName, bool isSelectionTable)
        {
            // Selection tables take a fixed alias from resources instead of the table's own alias,
            // and TablesCollection matches entries by this alias.
            Alias = isSelectionTable ? Properties.Resources.Selection_Table_Alias_String : source.Alias;
            _catalog = MiApplication.MiApp.Catalog;
            _sourceTable = source;
            IsSelectionTable = isSelectionTable;
            DisplayName = displayName;
            // A query table passes CanTableBeUsedForInputTable whatever operations the helper
            // reports.
            IsQuerytable = source.TableType == TableType.Query;
            MdalSupportedOperations = GetTableOperations(source);
        }

        private TableOperations GetTableOperations(ITable table)
        {
            TableOperations tableOperations = TableOperations.None;
            // The helper's return value is kept as TableOpenCapabilities and the operations come
            // back through the out parameter, which overwrites the None start value.
            TableOpenCapabilities = MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(table, out tableOperations);
            return tableOperations;
        }

        /// <summary>
        /// Accepts a query table, any of four operation values compared exactly, or any table whose
        /// capability probe returned false.
        /// </summary>
        public bool CanTableBeUsedForInputTable()
        {
            return IsQuerytable || MdalSupportedOperations == TableOperations.Read ||
                   MdalSupportedOperations == TableOperations.ReadMemory ||
                   MdalSupportedOperations == TableOperations.Write ||
                   MdalSupportedOperations == TableOperations.ReadWrite ||
                   !TableOpenCapabilities;
        }

        public bool IsWriteSupportedOnTable()
        {
            // Exact comparison: Write and ReadWrite count.
            return MdalSupportedOperations == TableOperations.Write || MdalSupportedOperations == TableOperations.ReadWrite;
        }

        /// <summary>
        /// Converts the current selection on every call, without the caching that Source does.
        /// </summary>
        public ITable GetSelectionTable()
        {
            return _catalog.ConvertSelectionToTable();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Copying the handler to a local
        /// first means a handler removed between the null check and the call is not invoked through
        /// null.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
