/*
 * Kinds of table-list change: removal, addition, or an update such as a rename.
 */
namespace GeocodeAddin
{
    public enum TableActionType
    {
        TableRemoved,
        TableAdded,
        TableUpdated
    }
}
