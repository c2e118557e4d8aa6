/*
 * Three match modes, Standard, Exact and Relaxed, each carrying a LocalizedDescription resource
 * key.
 */
using GeocodeAddin.Utility;

namespace GeocodeAddin.Model
{
    public enum MatchModes
    {
        [LocalizedDescription("MatchModes_Standard")]
        Standard,
        [LocalizedDescription("MatchModes_Exact")]
        Exact,
        [LocalizedDescription("MatchModes_Relaxed")]
        Relaxed
    }
}
