// Stand-in for the data-access library's tables and catalog: the real library cannot be had, so
// these open the stand-in's table files (TableFile), the same files the stand-in host opens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MapInfo.Data
{
    public enum TableType
    {
        Native,
        SQLite
    }

    public enum TableAccessMode
    {
        Read,
        Insert,
        Import
    }

    public class TableSessionInfo
    {
        /// <summary>
        /// Edits go to a transaction file beside the table instead of the table file, for the host
        /// to adopt (commit or roll back) later.
        /// </summary>
        public bool UseTransaction { get; set; }
    }

    public class TableInfo
    {
        internal TableInfo(Columns columns)
        {
            Columns = columns;
        }

        /// <summary>
        /// Every table file of the stand-in is native.
        /// </summary>
        public TableType TableType => TableType.Native;

        /// <summary>
        /// All columns, geometry (FeatureGeometry) and style (Style) included.
        /// </summary>
        public Columns Columns { get; }
    }

    /// <summary>
    /// Brackets a table access: BeginAccess now, EndAccess on Dispose.
    /// </summary>
    public class TableAccessToken : IDisposable
    {
        private readonly Table _table;

        public TableAccessToken(Table table, TableAccessMode mode)
        {
            _table = table;
            table.BeginAccess(mode);
        }

        public void Dispose()
        {
            _table.EndAccess();
        }
    }

    /// <summary>
    /// A table file opened in a session: its rows are read once at open; every edit is written at
    /// once, to the file or, with a transaction, to the transaction file. A result set table only
    /// shows the given rows.
    /// </summary>
    public class Table
    {
        private readonly Catalog _catalog;
        private readonly bool _useTransaction;
        private readonly List<int> _rowIds;
        private readonly TableFile _file;

        internal Table(Catalog catalog, string path, string alias, bool useTransaction, IEnumerable<int> rowIds)
        {
            _file = TableFile.Load(path);
            _catalog = catalog;
            _useTransaction = useTransaction;
            _rowIds = rowIds?.ToList();
            Path = path;
            Alias = alias;
            TableInfo = new TableInfo(new Columns(_file.Columns));
            IsOpen = true;
        }

        public string Alias { get; }

        public bool IsOpen { get; private set; }

        public TableInfo TableInfo { get; }

        internal string Path { get; }

        public bool SupportsBeginAccess(TableAccessMode mode)
        {
            return true;
        }

        /// <summary>
        /// Nothing to lock: every file write is whole and under one lock already (TableFile.Sync).
        /// </summary>
        public void BeginAccess(TableAccessMode mode)
        {
        }

        public void EndAccess()
        {
        }

        public void InsertFeatures(IFeatureCollection features)
        {
            List<object[]> rows = features.Select(f => f.Merge(TableInfo.Columns, new object[TableInfo.Columns.Count])).ToList();
            Write(rows.Select(row => (0, row)).ToList());
            foreach (object[] row in rows)
            {
                _file.Rows.Add(row);
                _rowIds?.Add(_file.Rows.Count);
            }
        }

        public void Close()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            _catalog.Remove(this);
        }

        internal void UpdateRow(int rowId, Feature feature)
        {
            object[] row = feature.Merge(TableInfo.Columns, _file.Rows[rowId - 1]);
            Write(new List<(int, object[])> { (rowId, row) });
            _file.Rows[rowId - 1] = row;
        }

        internal IResultSetFeatureCollection Select()
        {
            var result = new ResultSet();
            foreach (int rowId in _rowIds ?? Enumerable.Range(1, _file.Rows.Count))
                result.Add(new Feature(TableInfo.Columns, (object[])_file.Rows[rowId - 1].Clone(), this, rowId));
            return result;
        }

        private void Write(List<(int RowId, object[] Values)> edits)
        {
            if (_file.ReadOnly)
                throw new InvalidOperationException("The table " + Alias + " is read-only.");
            if (_useTransaction)
                TableFile.AppendTransaction(Path, edits);
            else
                TableFile.Edit(Path, file => file.Apply(edits));
        }
    }

    /// <summary>
    /// The session's open tables. Every OpenTable opens a new Table, under the alias given or the
    /// file name, with "_2", "_3"... on a clash.
    /// </summary>
    public class Catalog
    {
        private readonly List<Table> _tables = new List<Table>();

        public Table OpenTable(string path)
        {
            return OpenTable(path, null, null);
        }

        public Table OpenTable(string path, string alias, TableSessionInfo sessionInfo)
        {
            return Open(path, alias, sessionInfo != null && sessionInfo.UseTransaction, null);
        }

        public Table GetTableFromPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            lock (_tables)
            {
                return _tables.FirstOrDefault(t => t.Path == fullPath);
            }
        }

        public void CloseAll()
        {
            List<Table> tables;
            lock (_tables)
            {
                tables = _tables.ToList();
            }
            tables.ForEach(t => t.Close());
        }

        /// <summary>
        /// Opens a table file; with row ids, a table that shows only those rows of the file.
        /// </summary>
        internal Table Open(string path, string alias, bool useTransaction, IEnumerable<int> rowIds)
        {
            string fullPath = Path.GetFullPath(path);
            lock (_tables)
            {
                alias = TableFile.UniqueAlias(alias ?? Path.GetFileNameWithoutExtension(fullPath), a => GetTable(a) != null);
                var table = new Table(this, fullPath, alias, useTransaction, rowIds);
                _tables.Add(table);
                return table;
            }
        }

        internal Table GetTable(string alias)
        {
            lock (_tables)
            {
                return _tables.FirstOrDefault(t => string.Equals(t.Alias, alias, StringComparison.OrdinalIgnoreCase));
            }
        }

        internal void Remove(Table table)
        {
            lock (_tables)
            {
                _tables.Remove(table);
            }
        }
    }
}
