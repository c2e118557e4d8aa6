using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GeocodeAddin.Properties;
using MapInfo.Types;
using MapInfo.Types.Data;

namespace GeocodeAddin.Model
{
    /// <summary>
    /// The one live list of the host's open tables, shared by every table list of the panel. It is
    /// filled when the add-in starts and kept current from the host's table events, which it
    /// passes on to the lists as TableAddRemoveEvent and TableSelectionChangedEvent.
    /// </summary>
    public class MiTableListManager
    {
        private static readonly MiTableListManager _instance = new MiTableListManager();
        private readonly List<GeoCodeTable> _tableList = new List<GeoCodeTable>();
        private readonly object _syncLock = new object();
        private IMapInfoPro _pro;

        public static MiTableListManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// A copy, so a list may be filled from it while host events change the original.
        /// </summary>
        public IEnumerable<GeoCodeTable> TableList
        {
            get
            {
                lock (_syncLock)
                {
                    return _tableList.ToList();
                }
            }
        }

        public event EventHandler<TableActionEventArgs> TableAddRemoveEvent;

        public event EventHandler<GeoCodeTable> TableSelectionChangedEvent;

        /// <summary>
        /// Lists the browsable tables the host has open, by table number, and starts following the
        /// host's table events.
        /// </summary>
        public void Start()
        {
            _pro = MiApplication.MiApp;
            var numTables = int.Parse(MapBasicUtility.EvalMapBasicCommand("NumTables()"), CultureInfo.InvariantCulture);
            lock (_syncLock)
            {
                _tableList.Clear();
                for (int tableId = 1; tableId <= numTables; tableId++)
                {
                    var tableInfo = new TableInfo(tableId);
                    if (tableInfo.IsBrowsable)
                    {
                        _tableList.Add(CreateTable(tableInfo.Name));
                    }
                }
            }
            _pro.TableOpened += Pro_TableOpened;
            _pro.TableClosed += Pro_TableClosed;
            _pro.TableRenamed += Pro_TableRenamed;
            _pro.TableSelectionChanged += Pro_TableSelectionChanged;
        }

        /// <summary>
        /// Stops following the host, so an unloaded add-in no longer reacts to it.
        /// </summary>
        public void Stop()
        {
            if (_pro == null)
            {
                return;
            }
            _pro.TableOpened -= Pro_TableOpened;
            _pro.TableClosed -= Pro_TableClosed;
            _pro.TableRenamed -= Pro_TableRenamed;
            _pro.TableSelectionChanged -= Pro_TableSelectionChanged;
            _pro = null;
            lock (_syncLock)
            {
                _tableList.Clear();
            }
        }

        public bool InputTablePredicate(ITable table)
        {
            return table.IsReadOrWriteSupportedOnTable();
        }

        public bool OutputTablePredicate(ITable table)
        {
            return table.IsWriteSupportedOnTable();
        }

        /// <summary>
        /// Tells a user who browsed to a table file whether it can be geocoded; the warning says
        /// why not.
        /// </summary>
        public bool IsTableSupportedForInputTable(string fileName, out string warning)
        {
            var table = FindByPath(fileName);
            var supported = table != null && table.CanTableBeUsedForInputTable();
            warning = supported ? string.Empty : Resources.Mdal_tableReadAccess_Error;
            return supported;
        }

        /// <summary>
        /// Tells a user who browsed to a table file whether results can be written into it.
        /// </summary>
        public bool IsTableSupportedForOutputTable(string fileName, out string warning)
        {
            var table = FindByPath(fileName);
            var supported = table != null && table.IsWriteSupportedOnTable();
            warning = supported ? string.Empty : Resources.Mdal_tableWriteAccess_Error;
            return supported;
        }

        private GeoCodeTable CreateTable(string alias)
        {
            return new GeoCodeTable(_pro.Catalog.Tables[alias], alias, false);
        }

        private GeoCodeTable FindByPath(string fileName)
        {
            return TableList.FirstOrDefault(t => t.FullPath == fileName);
        }

        private int IndexOf(string alias)
        {
            return _tableList.FindIndex(t => t.Alias == alias);
        }

        private GeoCodeTable Find(string alias)
        {
            return TableList.FirstOrDefault(t => t.Alias == alias);
        }

        private void Pro_TableOpened(object sender, TableEventArgs e)
        {
            if (!new TableInfo(e.Alias).IsBrowsable)
            {
                return;
            }
            var table = CreateTable(e.Alias);
            lock (_syncLock)
            {
                _tableList.Add(table);
            }
            TableAddRemoveEvent?.Invoke(this, new TableActionEventArgs(TableActionType.TableAdded, table));
        }

        private void Pro_TableClosed(object sender, TableEventArgs e)
        {
            var table = Find(e.Alias);
            if (table == null)
            {
                return;
            }
            lock (_syncLock)
            {
                _tableList.Remove(table);
            }
            TableAddRemoveEvent?.Invoke(this, new TableActionEventArgs(TableActionType.TableRemoved, table));
        }

        /// <summary>
        /// A renamed table gets a new entry that remembers its old name, so each list can find and
        /// replace the old entry in place.
        /// </summary>
        private void Pro_TableRenamed(object sender, TableEventArgs e)
        {
            var table = CreateTable(e.Alias);
            table.OldName = e.OldAlias;
            lock (_syncLock)
            {
                var index = IndexOf(e.OldAlias);
                if (index < 0)
                {
                    return;
                }
                _tableList[index] = table;
            }
            TableAddRemoveEvent?.Invoke(this, new TableActionEventArgs(TableActionType.TableUpdated, table));
        }

        private void Pro_TableSelectionChanged(object sender, TableEventArgs e)
        {
            var table = Find(e.Alias);
            if (table == null)
            {
                return;
            }
            table.SelectedRowCount = e.SelectedRowCount;
            TableSelectionChangedEvent?.Invoke(this, table);
        }
    }
}
