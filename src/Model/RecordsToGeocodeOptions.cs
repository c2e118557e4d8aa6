/*
 * Scope of records to geocode: every row or only selected rows.
 */
namespace GeocodeAddin.Model
{
    public enum RecordsToGeocodeOptions
    {
        All,
        Selection
    }
}
