// Stand-in for the table storage of the host application and its data-access library: their file
// formats cannot be had, so both stand-ins keep each table in one plain text file of this
// stand-in's own format (see the header of a .tab file it writes), read and written here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MapInfo.Geometry;
using MapInfo.Styles;

namespace MapInfo.Data
{
    /// <summary>
    /// One table file in memory; rows hold typed values in column order, a row id is the 1-based
    /// position. Both sides load it afresh when needed, so each sees what the other wrote.
    /// </summary>
    internal class TableFile
    {
        /// <summary>
        /// Guards all file access: the task writes from its worker while the host reads elsewhere.
        /// </summary>
        public static readonly object Sync = new object();

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public List<Column> Columns = new List<Column>();
        public string CoordSys;
        public Dictionary<string, string> Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool ReadOnly;
        public List<object[]> Rows = new List<object[]>();

        public static TableFile Load(string path)
        {
            var file = new TableFile();
            string[] lines;
            lock (Sync)
            {
                lines = File.ReadAllLines(path, Encoding.UTF8);
            }
            foreach (string line in lines)
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] fields = line.Split('\t');
                switch (line.StartsWith("!") ? fields[0] : "")
                {
                    case "":
                        file.Rows.Add(file.ParseRow(fields, 0));
                        break;
                    case "!columns":
                        file.Columns = fields.Skip(1).Select(ParseColumn).ToList();
                        break;
                    case "!coordsys":
                        file.CoordSys = fields[1];
                        break;
                    case "!meta":
                        file.Metadata[fields[1]] = string.Join("\t", fields.Skip(2));
                        break;
                    case "!readonly":
                        file.ReadOnly = true;
                        break;
                    default:
                        throw new InvalidDataException("Unknown header in table file " + path + ": " + fields[0]);
                }
            }
            return file;
        }

        public void Save(string path)
        {
            var text = new StringBuilder("!columns");
            foreach (Column column in Columns)
                text.Append('\t').Append(column.Alias).Append(':').Append(column.DataType == MIDbType.FeatureGeometry ? "Object" : column.DataType.ToString());
            text.Append('\n');
            if (CoordSys != null)
                text.Append("!coordsys\t").Append(CoordSys).Append('\n');
            foreach (KeyValuePair<string, string> entry in Metadata)
                text.Append("!meta\t").Append(entry.Key).Append('\t').Append(entry.Value).Append('\n');
            if (ReadOnly)
                text.Append("!readonly\n");
            foreach (object[] row in Rows)
                text.Append(FormatRow(row)).Append('\n');
            lock (Sync)
            {
                File.WriteAllText(path, text.ToString(), Utf8);
            }
        }

        /// <summary>
        /// Load, change and save under one lock, so no writer loses another's change. A read-only
        /// table refuses.
        /// </summary>
        public static void Edit(string path, Action<TableFile> change)
        {
            lock (Sync)
            {
                TableFile file = Load(path);
                if (file.ReadOnly)
                    throw new InvalidOperationException("The table " + path + " is read-only.");
                change(file);
                file.Save(path);
            }
        }

        /// <summary>
        /// Applies edits in order: row id 0 appends a row, any other id replaces that row.
        /// </summary>
        public void Apply(IEnumerable<(int RowId, object[] Values)> edits)
        {
            foreach (var edit in edits)
            {
                if (edit.RowId == 0)
                    Rows.Add(edit.Values);
                else
                    Rows[edit.RowId - 1] = edit.Values;
            }
        }

        /// <summary>
        /// Adds a column unless the table has it, with nulls in every row.
        /// </summary>
        public void AddColumn(string name, MIDbType type)
        {
            if (Columns.Any(c => string.Equals(c.Alias, name, StringComparison.OrdinalIgnoreCase)))
                return;
            Columns.Add(new Column(name, type));
            Rows = Rows.Select(row => row.Concat(new object[] { null }).ToArray()).ToList();
        }

        /// <summary>
        /// The transaction file beside a table: one line per edit, "insert" or "update" and the row
        /// id, then the row's values as in the table file.
        /// </summary>
        public static string TransactionPath(string tablePath)
        {
            return tablePath + ".txn";
        }

        public static void AppendTransaction(string tablePath, IEnumerable<(int RowId, object[] Values)> edits)
        {
            var text = new StringBuilder();
            foreach (var edit in edits)
                text.Append(edit.RowId == 0 ? "insert" : "update\t" + edit.RowId).Append('\t').Append(FormatRow(edit.Values)).Append('\n');
            lock (Sync)
            {
                File.AppendAllText(TransactionPath(tablePath), text.ToString(), Utf8);
            }
        }

        /// <summary>
        /// Reads the edits of this table's transaction file and deletes the file, so that they are
        /// taken over once; none when there is no file.
        /// </summary>
        public List<(int RowId, object[] Values)> TakeTransaction(string tablePath)
        {
            var edits = new List<(int RowId, object[] Values)>();
            string path = TransactionPath(tablePath);
            lock (Sync)
            {
                if (!File.Exists(path))
                    return edits;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0))
                {
                    string[] fields = line.Split('\t');
                    bool insert = fields[0] == "insert";
                    edits.Add((insert ? 0 : int.Parse(fields[1], Invariant), ParseRow(fields, insert ? 1 : 2)));
                }
                File.Delete(path);
            }
            return edits;
        }

        /// <summary>
        /// The alias wanted, or with "_2", "_3"... appended while it is taken.
        /// </summary>
        public static string UniqueAlias(string wanted, Func<string, bool> taken)
        {
            string alias = wanted;
            for (int n = 2; taken(alias); n++)
                alias = wanted + "_" + n;
            return alias;
        }

        /// <summary>
        /// The file's text for a value: null is empty, numbers invariant, points and styles their
        /// ToString ("POINT x y", the MapBasic clause).
        /// </summary>
        public static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case double number:
                    return number.ToString("R", Invariant);
                case DateTime date:
                    return date.ToString("yyyy-MM-dd", Invariant);
                case IFormattable formattable:
                    return formattable.ToString(null, Invariant);
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// The typed value (string, int, double, decimal, bool, DateTime, Point, Style) of the text.
        /// </summary>
        public static object Parse(string text, MIDbType type)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            switch (type)
            {
                case MIDbType.Integer:
                    return int.Parse(text, Invariant);
                case MIDbType.Float:
                    return double.Parse(text, Invariant);
                case MIDbType.Decimal:
                    return decimal.Parse(text, NumberStyles.Float, Invariant);
                case MIDbType.Logical:
                    return bool.Parse(text);
                case MIDbType.Date:
                    return DateTime.Parse(text, Invariant);
                case MIDbType.FeatureGeometry:
                    string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3 || parts[0] != "POINT")
                        throw new FormatException("Not a point: " + text);
                    return new Point(null, new DPoint(double.Parse(parts[1], Invariant), double.Parse(parts[2], Invariant)));
                case MIDbType.Style:
                    return new Style(text);
                default:
                    return text;
            }
        }

        private static Column ParseColumn(string field)
        {
            string[] parts = field.Split(':');
            return new Column(parts[0], parts[1] == "Object" ? MIDbType.FeatureGeometry : (MIDbType)Enum.Parse(typeof(MIDbType), parts[1]));
        }

        private object[] ParseRow(string[] fields, int first)
        {
            var row = new object[Columns.Count];
            for (int i = 0; i < row.Length && first + i < fields.Length; i++)
                row[i] = Parse(Regex.Replace(fields[first + i], @"\\([tn\\])", m => m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "n" ? "\n" : "\\"), Columns[i].DataType);
            return row;
        }

        private static string FormatRow(object[] row)
        {
            return string.Join("\t", row.Select(value => Format(value).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n")));
        }
    }
}
