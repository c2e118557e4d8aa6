/*
 * Lists two automatic geocode modes, each paired with a LocalizedDescription resource key.
 */
using GeocodeAddin.Utility;

namespace GeocodeAddin
{
    public enum GeocodeModesEnum
    {
        [LocalizedDescription("GeoCodeMode_First")]
        AutomaticAcceptFirst,
        [LocalizedDescription("GeoCodeMode_DoNotMatch")]
        AutomaticDonotMatch
    }
}
