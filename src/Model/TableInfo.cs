/*
 * Gathers facts about an open MapInfo table: alias, file path, table type, data format and whether
 * it can be browsed. Each fact comes from formatting a MapBasic TableInfo command and evaluating
 * it through MapBasicUtility. One constructor starts from a numeric table id and resolves the
 * alias first, then queries format and type by that alias. The other starts from the alias
 * directly. Every value is a snapshot taken during construction, and each one costs a separate
 * MapBasic evaluation.
 */
using MapInfo.Types.Data;

namespace GeocodeAddin.Model
{
    public class TableInfo
    {
        public string Name { get; set; }

        public string AbsolutePath { get; set; }

        public bool IsBrowsable { get; set; }

        public TableType TableType { get; set; }

        public DataFormat DataFormat { get; set; }

        public string OldName { get; set; }

        public TableInfo(int tableId)
        {
            Init(tableId);
        }

        public TableInfo(string tableAlias)
        {
            Name = tableAlias;
            // string.Format puts the alias and the query code into the command template, and the
            // evaluated reply is stored as the path unchanged.
            var command = string.Format(MapBasicCommands.Tableinfo, tableAlias, TableInfoQuery.TablePath);
            AbsolutePath = MapBasicUtility.EvalMapBasicCommand(command);
            IsBrowsable = IsBrowsableTableType(tableAlias);
            DataFormat = GetTableDataFormat(tableAlias);
            // GetTableType runs here and again inside IsBrowsableTableType, so this constructor
            // queries the table type twice.
            TableType = GetTableType(tableAlias);
        }

        private void Init(int tableId)
        {
            Name = GetTableName(tableId);
            AbsolutePath = GetTableAbsolutePath(tableId);
            IsBrowsable = IsBrowsableTableType(tableId);
            // Format and type are queried by the alias that GetTableName just resolved, so Name
            // must be set before these two lines run.
            DataFormat = GetTableDataFormat(Name);
            TableType = GetTableType(Name);
        }

        /// <summary>
        /// When the reply is null, the type stays -1 and is compared against the three excluded
        /// types. A reply that is not null and not numeric makes int.Parse throw FormatException.
        /// </summary>
        private bool IsBrowsableTableType(int tableId)
        {
            int tableType = -1;
            var command = string.Format(MapBasicCommands.Tableinfo, tableId, TableInfoQuery.TableType);
            var tableTypeString = MapBasicUtility.EvalMapBasicCommand(command);
            if (tableTypeString != null)
            {
                tableType = int.Parse(tableTypeString);
            }

            return tableType != (int) TableType.Bigint && tableType != (int) TableType.View &&
                   tableType != (int) TableType.Wms;
        }

        /// <summary>
        /// Delegates to GetTableType, so a null reply is tested as Base against the three excluded
        /// types.
        /// </summary>
        private bool IsBrowsableTableType(string tableAlias)
        {
            TableType tableType = GetTableType(tableAlias);

            return tableType != TableType.Bigint && tableType != TableType.View &&
                   tableType != TableType.Wms;
        }

        /// <summary>
        /// A null reply gives Base. Numeric text is cast to TableType even when no member has that
        /// number, and other text makes int.Parse throw.
        /// </summary>
        private TableType GetTableType(string tableAlias)
        {
            int tableType = (int) TableType.Base;
            var command = string.Format(MapBasicCommands.Tableinfo, tableAlias, TableInfoQuery.TableType);
            var tableTypeString = MapBasicUtility.EvalMapBasicCommand(command);
            if (tableTypeString != null)
            {
                tableType = int.Parse(tableTypeString);
            }
            return (TableType) tableType;
        }

        private string GetTableName(int tableId)
        {
            return MapBasicUtility.EvalMapBasicCommand(string.Format(MapBasicCommands.Tableinfo, tableId,
                                                                     TableInfoQuery.TableAlias));
        }

        private string GetTableAbsolutePath(int tableId)
        {
            return MapBasicUtility.EvalMapBasicCommand(string.Format(MapBasicCommands.Tableinfo, tableId,
                                                                     TableInfoQuery.TablePath));
        }

        /// <summary>
        /// Uses TryParse, unlike the type queries, so a null or non-numeric reply falls back to
        /// Native without throwing.
        /// </summary>
        private DataFormat GetTableDataFormat(string tableAlias)
        {
            var dataFormat = MapInfo.Types.Data.DataFormat.Native;
            var formatString = MapBasicUtility.EvalMapBasicCommand(string.Format(MapBasicCommands.Tableinfo, tableAlias,
                                                                                 TableInfoQuery.TableFormatValue));
            int value;
            if (int.TryParse(formatString, out value))
            {
                dataFormat = (MapInfo.Types.Data.DataFormat) value;
            }
            return dataFormat;
        }
    }
}
