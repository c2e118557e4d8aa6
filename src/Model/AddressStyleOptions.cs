/*
 * Identifies whether an address is written as several lines or one.
 */
namespace GeocodeAddin.Model
{
    public enum AddressStyleOptions
    {
        Multiline,
        Singleline
    }
}
