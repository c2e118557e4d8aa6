// Stand-in for the data-access library's rows, columns and its one SQL query: the real library
// cannot be had, so these carry table rows of the stand-in's table files (TableFile) to the add-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MapInfo.Engine;
using MapInfo.Geometry;

namespace MapInfo.Data
{
    public enum MIDbType
    {
        Char,
        Integer,
        Float,
        Decimal,
        Logical,
        Date,
        FeatureGeometry,
        Style
    }

    public class Column
    {
        internal Column(string alias, MIDbType dataType)
        {
            Alias = alias;
            DataType = dataType;
        }

        public string Alias { get; }

        public MIDbType DataType { get; }
    }

    /// <summary>
    /// A table's columns in file order; a clone can lose columns to shape new rows.
    /// </summary>
    public class Columns : IEnumerable<Column>
    {
        private readonly List<Column> _columns;

        internal Columns(IEnumerable<Column> columns)
        {
            _columns = columns.ToList();
        }

        public int Count => _columns.Count;

        public Column this[int index] => _columns[index];

        public Columns Clone()
        {
            return new Columns(_columns);
        }

        public void RemoveAt(int index)
        {
            _columns.RemoveAt(index);
        }

        /// <summary>
        /// Column names are case-insensitive, as in the host.
        /// </summary>
        internal int IndexOf(string alias)
        {
            return _columns.FindIndex(c => string.Equals(c.Alias, alias, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<Column> GetEnumerator()
        {
            return _columns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One row: a copy of a table row (with the table and row id that Update writes back to) or a
    /// new row for InsertFeatures.
    /// </summary>
    public class Feature
    {
        private readonly Table _table;
        private readonly int _rowId;

        public Feature(Columns columns)
            : this(columns, new object[columns.Count], null, 0)
        {
        }

        internal Feature(Columns columns, object[] values, Table table, int rowId)
        {
            Columns = columns;
            Values = values;
            _table = table;
            _rowId = rowId;
            Attributes = Enumerable.Range(0, columns.Count).Select(i => new FeatureAttribute(this, i)).ToList();
        }

        public Columns Columns { get; }

        public IReadOnlyList<FeatureAttribute> Attributes { get; }

        internal object[] Values { get; }

        /// <summary>
        /// A value set goes through the file's text into the column's type, so it reads back as it
        /// will be stored ("x" in a Float column throws).
        /// </summary>
        public object this[string alias]
        {
            get { return Values[IndexOf(alias)]; }
            set
            {
                int index = IndexOf(alias);
                Values[index] = TableFile.Parse(TableFile.Format(value), Columns[index].DataType);
            }
        }

        /// <summary>
        /// Writes the row back through its table (file or transaction file); the flag is not used.
        /// </summary>
        public void Update(bool flag)
        {
            _table.UpdateRow(_rowId, this);
        }

        /// <summary>
        /// The row in the target's columns: this feature's values where it has them, else the given.
        /// </summary>
        internal object[] Merge(Columns target, object[] values)
        {
            values = (object[])values.Clone();
            for (int i = 0; i < target.Count; i++)
            {
                int mine = Columns.IndexOf(target[i].Alias);
                if (mine >= 0)
                    values[i] = Values[mine];
            }
            return values;
        }

        private int IndexOf(string alias)
        {
            int index = Columns.IndexOf(alias);
            if (index < 0)
                throw new ArgumentException("The feature has no column " + alias + ".");
            return index;
        }
    }

    /// <summary>
    /// One value of a feature, reached by column position.
    /// </summary>
    public class FeatureAttribute
    {
        private readonly Feature _feature;
        private readonly int _index;

        internal FeatureAttribute(Feature feature, int index)
        {
            _feature = feature;
            _index = index;
        }

        public bool IsNull => _feature.Values[_index] == null;

        public void SetFeatureGeometry(FeatureGeometry geometry)
        {
            _feature.Values[_index] = geometry;
        }
    }

    public interface IFeatureCollection : IEnumerable<Feature>
    {
        void Add(Feature feature);
    }

    /// <summary>
    /// New rows for InsertFeatures. Each feature carries its own columns, so the collection keeps
    /// none.
    /// </summary>
    public class FeatureCollection : List<Feature>, IFeatureCollection
    {
        public FeatureCollection(Columns columns)
        {
        }
    }

    public interface IResultSetFeatureCollection : IEnumerable<Feature>
    {
        int Count { get; }

        Feature this[int index] { get; }
    }

    internal class ResultSet : List<Feature>, IResultSetFeatureCollection
    {
    }

    /// <summary>
    /// A connection to the current session's catalog; there is nothing to open or close.
    /// </summary>
    public class MIConnection : IDisposable
    {
        public MICommand CreateCommand()
        {
            return new MICommand();
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Runs the only SQL the add-in sends, select * from "alias", on the current session's catalog.
    /// </summary>
    public class MICommand : IDisposable
    {
        private static readonly Regex SelectAll = new Regex("^\\s*select\\s+\\*\\s+from\\s+\"([^\"]+)\"\\s*$", RegexOptions.IgnoreCase);

        public string CommandText { get; set; }

        public IResultSetFeatureCollection ExecuteFeatureCollection()
        {
            Match match = SelectAll.Match(CommandText ?? "");
            if (!match.Success)
                throw new NotSupportedException("The stand-in data-access library runs only select * from \"alias\", not: " + CommandText);
            Table table = Session.Current.Catalog.GetTable(match.Groups[1].Value);
            if (table == null)
                throw new InvalidOperationException("No open table " + match.Groups[1].Value + ".");
            return table.Select();
        }

        public void Dispose()
        {
        }
    }
}
