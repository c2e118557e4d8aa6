using MapInfo.AddIns.Common;
using MapInfo.Types.Data;

namespace GeocodeAddin.Model
{
    public static class ITableExtensions
    {
        /// <summary>
        /// False when the capability probe fails. Otherwise true only for exactly Write, so
        /// ReadWrite yields false.
        /// </summary>
        public static bool IsWriteSupportedOnTable(this ITable table)
        {
            bool writable = false;

            TableOperations tableOperations;
            if (MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(table, out tableOperations))
            {
                writable = tableOperations == TableOperations.Write;
            }
            return writable;
        }

        /// <summary>
        /// False when the probe fails. Otherwise accepts Read, ReadMemory and Write by exact value,
        /// so ReadWrite yields false.
        /// </summary>
        public static bool IsReadOrWriteSupportedOnTable(this ITable table)
        {
            bool readOrWritable = false;

            TableOperations tableOperations;
            if (MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(table, out tableOperations))
            {
                readOrWritable = tableOperations == TableOperations.Read || tableOperations == TableOperations.ReadMemory ||
                                 tableOperations == TableOperations.Write;
            }
            return readOrWritable;
        }
    }
}
