using System;
using System.Windows.Input;
using MapInfo.Types.Data;

namespace GeocodeAddin.Model
{
    /// <summary>
    /// Everything one geocoding task needs, gathered by the panel when the user starts it, and
    /// the task's results, read back when it ends.
    /// </summary>
    public class GeocodingTaskParams
    {
        public string InputTablePath { get; set; }
        public string InputTableAlias { get; set; }
        public ITable OutputTable { get; set; }
        public DataFormat OutputTableFormat { get; set; }

        /// <summary>
        /// MapBasic CoordSys clause of the output table; null means longitude/latitude WGS 84.
        /// </summary>
        public string OutputTableCoordSys { get; set; }

        public string OutputTableCoordSysName { get; set; }

        /// <summary>
        /// True when the results are written back into the input table.
        /// </summary>
        public bool UpdateTable { get; set; }

        public RecordsToGeocodeOptions RecordsToGeocodeOptions { get; set; }

        /// <summary>
        /// The query's base table paths (Item1) and its rows, for a run on a selection or query.
        /// </summary>
        public Tuple<string[], int[]> QueryTableInfo { get; set; }

        public GeocodeRequest InputTableColGeocodeRequestMapping { get; set; }
        public GeocodeResponse OutputTableColGeocodeResponseMapping { get; set; }
        public GeocodeModesEnum GeoCodeMode { get; set; }
        public GeocodeLevelsEnum GeocodeLevel { get; set; }
        public MatchModes MatchMode { get; set; }
        public Cases OutputDataCase { get; set; }
        public AddressStyleOptions AddressStyle { get; set; }
        public string CountryCode { get; set; }
        public bool IsMultiCountry { get; set; }
        public string ServiceName { get; set; }
        public bool IsServiceLiApi { get; set; }
        public bool CreatePoints { get; set; }
        public bool OverwritePoints { get; set; }
        public bool ConcatenateAddress { get; set; }
        public int BatchSize { get; set; }
        public long NumberOfRecords { get; set; }
        public ICommand CommitOutputCommand { get; set; }
        public ICommand RevertOutputCommand { get; set; }

        public int NumberOfRecordsGeocoded { get; set; }
        public bool HasError { get; set; }
        public string ResultMessage { get; set; }

        /// <summary>
        /// Owner of this task's read lock on the input table; new for every task, so the lock is
        /// released only by the task that took it.
        /// </summary>
        public Guid InputGuid { get; } = Guid.NewGuid();

        /// <summary>
        /// Owner of this task's write lock on the output table.
        /// </summary>
        public Guid OutputGuid { get; } = Guid.NewGuid();
    }
}
