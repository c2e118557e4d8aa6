// Stand-in for the host application's catalog of open tables: the host cannot be had, so its tables
// are the stand-in's table files (MapInfo.Data.TableFile), the same files the stand-in data-access
// library opens, plus query tables made from a selection.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MapInfo.Data;
using MapInfo.Geometry;

namespace MapInfo.Types.Data
{
    public interface ITable
    {
        string Alias { get; }

        string FullPath { get; }

        string CoordSys { get; }

        string CoordSysName { get; }

        TableType TableType { get; }

        DataFormat DataFormat { get; }

        IEnumerable<IColumn> Columns { get; }

        IReadOnlyDictionary<string, string> Metadata { get; }

        bool IsMappable { get; }

        long RowCount();

        bool PendingEdits();

        bool InUse();

        void AdoptTransactions();

        void Close();
    }

    public interface ICatalog
    {
        ITableCollection Tables { get; }

        ITable OpenTable(string path);

        ITable ConvertSelectionToTable();
    }

    public interface ITableCollection : IEnumerable<ITable>
    {
        ITable this[string alias] { get; }

        ITable GetByPath(string path);
    }

    public interface IColumn
    {
        string Name { get; }

        int Num { get; }

        ColumnType Type { get; }
    }

    public enum ColumnType
    {
        Char,
        Integer,
        Float,
        Decimal,
        Logical,
        Date,
        Object
    }

    public enum TableType
    {
        Base,
        Native,
        Query,
        View,
        Wms,
        Bigint
    }

    public enum DataFormat
    {
        Native
    }

    internal class HostColumn : IColumn
    {
        public HostColumn(Column column, int num)
        {
            Name = column.Alias;
            Num = num;
            Type = column.DataType == MIDbType.FeatureGeometry ? ColumnType.Object : (ColumnType)Enum.Parse(typeof(ColumnType), column.DataType.ToString());
        }

        public string Name { get; }

        public int Num { get; }

        public ColumnType Type { get; }
    }

    /// <summary>
    /// An open table of the host. It reads its file whenever asked, so it shows what the data-access
    /// side wrote; adopted edits wait here for commit or rollback. A query shows some base rows.
    /// </summary>
    internal class HostTable : ITable
    {
        private readonly HostCatalog _catalog;
        private readonly int[] _queryRowIds;
        private readonly List<(int RowId, object[] Values)> _pendingEdits = new List<(int RowId, object[] Values)>();
        private readonly ConcurrentDictionary<string, bool> _locks = new ConcurrentDictionary<string, bool>();

        public HostTable(HostCatalog catalog, string alias, string fullPath, int[] queryRowIds)
        {
            _catalog = catalog;
            _queryRowIds = queryRowIds;
            Alias = alias;
            FullPath = fullPath;
        }

        public string Alias { get; set; }

        public string FullPath { get; }

        public string CoordSys => TableFile.Load(FullPath).CoordSys;

        public string CoordSysName
        {
            get
            {
                string coordSys = CoordSys;
                return CoordSysFactory.IsLonLatWgs84(coordSys) ? "Longitude / Latitude (WGS 84)" : coordSys;
            }
        }

        public TableType TableType => _queryRowIds == null ? TableType.Native : TableType.Query;

        public DataFormat DataFormat => DataFormat.Native;

        public IEnumerable<IColumn> Columns
        {
            get
            {
                List<Column> columns = TableFile.Load(FullPath).Columns;
                return Enumerable.Range(0, columns.Count).Where(i => columns[i].DataType != MIDbType.Style).Select(i => new HostColumn(columns[i], i + 1)).ToList();
            }
        }

        public IReadOnlyDictionary<string, string> Metadata => TableFile.Load(FullPath).Metadata;

        public bool IsMappable => CoordSys != null;

        /// <summary>
        /// The file's row ids of this table's rows (pending inserts have none yet).
        /// </summary>
        public int[] RowIds => _queryRowIds ?? Enumerable.Range(1, TableFile.Load(FullPath).Rows.Count).ToArray();

        public long RowCount()
        {
            return Contents().Rows.Count;
        }

        public bool PendingEdits()
        {
            lock (_pendingEdits)
            {
                return _pendingEdits.Count > 0;
            }
        }

        public bool InUse()
        {
            return !_locks.IsEmpty;
        }

        public void AdoptTransactions()
        {
            var edits = TableFile.Load(FullPath).TakeTransaction(FullPath);
            lock (_pendingEdits)
            {
                _pendingEdits.AddRange(edits);
            }
        }

        public void Close()
        {
            _catalog.Close(this);
        }

        /// <summary>
        /// The table as the host shows it: the file with the pending edits applied, and for a query
        /// only the query's rows.
        /// </summary>
        public TableFile Contents()
        {
            TableFile file = TableFile.Load(FullPath);
            lock (_pendingEdits)
            {
                file.Apply(_pendingEdits);
            }
            if (_queryRowIds != null)
                file.Rows = _queryRowIds.Select(id => file.Rows[id - 1]).ToList();
            return file;
        }

        public void Commit()
        {
            lock (_pendingEdits)
            {
                TableFile.Edit(FullPath, file => file.Apply(_pendingEdits));
                _pendingEdits.Clear();
            }
        }

        public void Rollback()
        {
            lock (_pendingEdits)
            {
                _pendingEdits.Clear();
            }
        }

        /// <summary>
        /// ReadAccess and WriteAccess take a lock under the guid, Off releases that guid's lock.
        /// </summary>
        public void SetInUse(string access, string guid)
        {
            if (string.Equals(access, "Off", StringComparison.OrdinalIgnoreCase))
                _locks.TryRemove(guid, out bool _);
            else
                _locks[guid] = true;
        }
    }

    /// <summary>
    /// The host's open tables in opening order (a table number is the 1-based position), and the
    /// current selection. Aliases are case-insensitive, as in MapBasic.
    /// </summary>
    internal class HostCatalog : ICatalog, ITableCollection
    {
        private readonly MapInfoProHost _host;
        private readonly List<HostTable> _tables = new List<HostTable>();
        private string _selectionAlias;
        private int[] _selectedRows = new int[0];
        private int _queryCount;

        public HostCatalog(MapInfoProHost host)
        {
            _host = host;
        }

        public ITableCollection Tables => this;

        public ITable this[string alias] => Find(alias);

        /// <summary>
        /// A base table before a query on the same file.
        /// </summary>
        public ITable GetByPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            lock (_tables)
            {
                return _tables.Where(t => t.FullPath == fullPath).OrderBy(t => t.TableType == TableType.Query).FirstOrDefault();
            }
        }

        public HostTable Find(string alias)
        {
            lock (_tables)
            {
                return _tables.FirstOrDefault(t => string.Equals(t.Alias, alias, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// An open file gives its table; otherwise the file is read (a bad file fails here).
        /// </summary>
        public ITable OpenTable(string path)
        {
            HostTable table;
            lock (_tables)
            {
                if (GetByPath(path) is HostTable open && open.TableType != TableType.Query)
                    return open;
                string fullPath = Path.GetFullPath(path);
                TableFile.Load(fullPath);
                table = new HostTable(this, TableFile.UniqueAlias(Path.GetFileNameWithoutExtension(fullPath), a => Find(a) != null), fullPath, null);
                _tables.Add(table);
            }
            _host.OnTableOpened(table);
            return table;
        }

        /// <summary>
        /// A new query table QueryN of the selected rows; null when nothing is selected.
        /// </summary>
        public ITable ConvertSelectionToTable()
        {
            HostTable table;
            lock (_tables)
            {
                HostTable source = _selectionAlias == null ? null : Find(_selectionAlias);
                if (source == null || _selectedRows.Length == 0)
                    return null;
                string alias;
                do
                {
                    alias = "Query" + ++_queryCount;
                }
                while (Find(alias) != null);
                table = new HostTable(this, alias, source.FullPath, _selectedRows);
                _tables.Add(table);
            }
            _host.OnTableOpened(table);
            return table;
        }

        public void Select(string alias, int[] rowIds)
        {
            lock (_tables)
            {
                _selectionAlias = alias;
                _selectedRows = rowIds;
            }
        }

        public void Close(HostTable table)
        {
            bool removed;
            lock (_tables)
            {
                removed = _tables.Remove(table);
            }
            if (removed)
                _host.OnTableClosed(table);
        }

        public IEnumerator<ITable> GetEnumerator()
        {
            lock (_tables)
            {
                return _tables.ToList<ITable>().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
