using MapInfo.AddIns.Common;
using MapInfo.Types.Data;

namespace GeocodeAddin.Model
{
    public static class ITableExtensions
    {
        /// <summary>
        /// False when the capability probe fails. Otherwise true for Write and ReadWrite.
        /// </summary>
        public static bool IsWriteSupportedOnTable(this ITable table)
        {
            bool writable = false;

            TableOperations tableOperations;
            if (MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(table, out tableOperations))
            {
                writable = tableOperations == TableOperations.Write || tableOperations == TableOperations.ReadWrite;
            }
            return writable;
        }

        /// <summary>
        /// False when the probe fails. Otherwise accepts Read, ReadMemory, Write and ReadWrite by
        /// exact value.
        /// </summary>
        public static bool IsReadOrWriteSupportedOnTable(this ITable table)
        {
            bool readOrWritable = false;

            TableOperations tableOperations;
            if (MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(table, out tableOperations))
            {
                readOrWritable = tableOperations == TableOperations.Read || tableOperations == TableOperations.ReadMemory ||
                                 tableOperations == TableOperations.Write || tableOperations == TableOperations.ReadWrite;
            }
            return readOrWritable;
        }
    }
}
