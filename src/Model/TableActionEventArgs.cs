using System;

namespace GeocodeAddin.Model
{
    /// <summary>
    /// Tells the table lists which table was added, removed or renamed.
    /// </summary>
    public class TableActionEventArgs : EventArgs
    {
        public TableActionEventArgs(TableActionType actionType, GeoCodeTable table)
        {
            ActionType = actionType;
            Table = table;
        }

        public TableActionType ActionType { get; private set; }

        public GeoCodeTable Table { get; private set; }
    }
}
