/*
 * Keeps an observable list of GeoCodeTable entries in step with the shared MiTableListManager. It
 * is seeded from the manager's table list when constructed, then follows the manager's add,
 * remove, rename and selection events until UnRegister is called. A collection built for output
 * holds only tables that pass OutputTablePredicate. An input collection takes every listed table
 * at start but filters later additions through InputTablePredicate. Selection and rename updates
 * find entries by Alias, and GetTable finds them by FullPath.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using MapInfo.Types.Data;
using GeocodeAddin.Properties;

namespace GeocodeAddin.Model
{
    public class TablesCollection : ObservableCollection<GeoCodeTable>
    {
        private ICatalog _catalog;
        private TableCompare _comparer;
        /// <summary>
        /// Label that UpdateDefaultTable puts on the entry matching the input table.
        /// </summary>
        private string _defaultTableDisplayName = Resources.SAME_AS_INPUT;
        private bool _isForOutputTable;

        /// <summary>
        /// Tracks the subscription so UnRegister detaches the handlers only once.
        /// </summary>
        private bool _isEventRegistered;

        /// <summary>
        /// Builds an input collection. A call with no arguments binds here rather than to the
        /// optional-parameter constructor.
        /// </summary>
        public TablesCollection()
        {
            Init(false);
        }

        /// <summary>
        /// Only a non-null defaultTable selects output mode. The table itself is not stored or used
        /// beyond that test.
        /// </summary>
        public TablesCollection(ITable defaultTable = null)
        {
            Init(isForOutputTable : defaultTable != null);            
        }

        private void Init(bool isForOutputTable)
        {
            _isForOutputTable = isForOutputTable;
            _catalog = MiApplication.MiApp.Catalog;
            _comparer = new TableCompare();
            if (isForOutputTable)
            {
                // Output seeding keeps only tables whose Source passes OutputTablePredicate.
                foreach (var table in MiTableListManager.Instance.TableList)
                {
                    if (MiTableListManager.Instance.OutputTablePredicate(table.Source))
                    {
                        this.Add(table);
                    }
                }
            }
            else
            {
                // Input seeding adds every listed table without InputTablePredicate, while later
                // additions are filtered by it.
                foreach (var table in MiTableListManager.Instance.TableList)
                {
                    this.Add(table);
                }
            }
            // Subscribing after seeding avoids handling events for a half-filled list. The
            // singleton manager keeps this instance referenced through its handlers until
            // UnRegister runs.
            Register();
        }

        private void Register()
        {
            MiTableListManager.Instance.TableAddRemoveEvent += MiTableListManager_TableAddRemoveEvent;
            MiTableListManager.Instance.TableSelectionChangedEvent += MiTableListManager_TableSelectionChangedEvent;
            _isEventRegistered = true;
        }

        public void UnRegister()
        {
            if (_isEventRegistered)
            {
                MiTableListManager.Instance.TableAddRemoveEvent -= MiTableListManager_TableAddRemoveEvent;
                MiTableListManager.Instance.TableSelectionChangedEvent -= MiTableListManager_TableSelectionChangedEvent;
                _isEventRegistered = false;
            }
        }

        /// <summary>
        /// Copies the new selected row count onto the entry held under that alias, which may be a
        /// different object from the event's, and reports that held entry. Aliases not in the list
        /// are ignored.
        /// </summary>
        private void MiTableListManager_TableSelectionChangedEvent(object sender, GeoCodeTable e)
        {
            var tableIdx = IndexOf(e.Alias);
            if (tableIdx > -1)
            {
                this[tableIdx].SelectedRowCount = e.SelectedRowCount;
                OnTableSelectionChanged(this[tableIdx]);
            }
        }

        public event EventHandler<GeoCodeTable> TableAddedEvent;
        protected void OnTableAdded(GeoCodeTable table)
        {
            var handler = TableAddedEvent;
            // The sender is the TablesCollection Type object, not the instance, so handlers cannot
            // tell which collection raised the event.
            if (handler != null) handler(typeof (TablesCollection), table);
        }

        public event EventHandler<GeoCodeTable> TableSelectionChanged;
        protected void OnTableSelectionChanged(GeoCodeTable table)
        {
            var handler = TableSelectionChanged;
            if (handler != null) handler(typeof(TablesCollection), table);
        }

        private void MiTableListManager_TableAddRemoveEvent(object sender, TableActionEventArgs e)
        {
            if (e.ActionType == TableActionType.TableAdded)
            {
                // In output mode TableAddedEvent fires even when the predicate keeps the table out
                // of the list. In input mode it fires only when the table is added.
                if (_isForOutputTable)
                {
                    if (MiTableListManager.Instance.OutputTablePredicate(e.Table.Source))
                    {
                        this.Add(e.Table);
                    }
                    OnTableAdded(e.Table);
                }
                else if (MiTableListManager.Instance.InputTablePredicate(e.Table.Source))
                {
                    this.Add(e.Table);
                    OnTableAdded(e.Table);
                }
            }
            if (e.ActionType == TableActionType.TableRemoved)
            {
                // GeoCodeTable does not override Equals, so only the same instance is removed.
                // Otherwise the list is left unchanged.
                this.Remove(e.Table);
            }
            if (e.ActionType == TableActionType.TableUpdated)
            {
                //Table updated means new Name has been assigned to it
                var oldIndex = IndexOf(e.Table.OldName);
                // Replacing the entry at its old index keeps the list order and raises a remove
                // then an insert notification. If the old alias is not present, the renamed table
                // is not added.
                if (oldIndex > -1)
                {                                        
                    this.RemoveAt(oldIndex);
                    this.Insert(oldIndex, e.Table);
                }
            }
        }

        /// <summary>
        /// Linear scan that returns the index of the first alias match, or -1.
        /// </summary>
        private int IndexOf(string tableAlias)
        {
            int index = -1;
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Alias == tableAlias)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Returns the first entry whose FullPath equals the argument under case-sensitive string
        /// equality, or null if none does. Each comparison reads the path through the entry's
        /// Source.
        /// </summary>
        public GeoCodeTable GetTable(string fullpath)
        {
            GeoCodeTable geoCodeTable = null;
            for (int i = 0; i < Count; i++)
            {
                if (this[i].FullPath == fullpath)
                {
                    geoCodeTable = this[i];
                    break;
                }
            }
            return geoCodeTable;
        }

        /// <summary>
        /// With entries A, B and C and a base table aliased B that passes OutputTablePredicate,
        /// display names become A, the default label, and C. If no alias matches, or the base table
        /// fails the predicate, every entry shows its alias. With duplicate aliases the last match
        /// gets the label, because the loop does not stop early.
        /// </summary>
        public void UpdateDefaultTable(GeoCodeTable baseTable)
        {
            if (MiTableListManager.Instance.OutputTablePredicate(baseTable.Source))
            {
                int index = -1;
                //Reset all names back to their alias and mark the one matching the base table as the default
                for (int i = 0; i < Count; i++)
                {
                    if (this[i].Alias == baseTable.Alias)
                    {
                        index = i;
                    }
                    this[i].DisplayName = this[i].Alias;
                }
                if (index > -1)
                {
                    this[index].DisplayName = _defaultTableDisplayName;
                }
            }
            else
            {
                for (int i = 0; i < Count; i++)
                {
                    this[i].DisplayName = this[i].Alias;
                }
            }
        }

        /// <summary>
        /// Always returns true, but it does not block Add, Insert or Remove, which this class calls
        /// itself.
        /// </summary>
        public bool IsReadOnly
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Treats two tables as equal when their aliases match. A null on either side compares unequal,
    /// and GetHashCode throws NullReferenceException for a null table or a null Alias.
    /// </summary>
    class TableCompare : IEqualityComparer<GeoCodeTable>
    {
        public bool Equals(GeoCodeTable x, GeoCodeTable y)
        {
            if (ReferenceEquals(y, null)) return false;
            return x != null && x.Alias == y.Alias;
        }

        public int GetHashCode(GeoCodeTable obj)
        {
            return obj.Alias.GetHashCode();
        }
    }
}
