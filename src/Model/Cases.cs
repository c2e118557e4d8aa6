/*
 * Output text case choices, mixed or upper, each with a description key.
 */
using GeocodeAddin.Utility;

namespace GeocodeAddin.Model
{
    public enum Cases
    {
        [LocalizedDescription("Cases_Mixed")]
        Mixed,
        [LocalizedDescription("Cases_Upper")]
        Upper
    }
}
