/*
 * Defines three geocode levels, each tagged with a LocalizedDescription key; Address carries the
 * Street key and Basic the Postal key.
 */
using GeocodeAddin.Utility;

namespace GeocodeAddin
{
    public enum GeocodeLevelsEnum
    {
        [LocalizedDescription("GeoCodeLevel_Street")]
        Address,
        [LocalizedDescription("GeoCodeLevel_Best")]
        Best,
        [LocalizedDescription("GeoCodeLevel_Postal")]
        Basic
    }
}
