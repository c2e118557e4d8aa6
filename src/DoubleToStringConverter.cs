using System;
using System.Globalization;
using System.Windows.Data;

namespace GeocodeAddin
{
    /// <summary>
    /// double? to string - convert according to the current culture, so the value shown on the geocoding window will
    /// match the format that should apply to the current region (1,234.56 for en-US, vs. 1.234,56 for pt-BR for example)
    /// While the value is bound as "double?", it will take as input a string (bound to TextBox.Text) and will convert back 
    /// to Nullable double only if it can be converted (as a way to validate the next in the TextBox)
    /// </summary>
    public class DoubleToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null input yields null, so an empty double? shows as an empty TextBox rather than
            // a zero.
            return ((double?)value)?.ToString(CultureInfo.CurrentCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // AllowDecimalPoint alone rejects a sign, a group separator and surrounding
            // whitespace, so "-1" or "1,234.5" in en-US returns null and the bound value is
            // cleared. An empty string also returns null.
            if (double.TryParse((string)value, NumberStyles.AllowDecimalPoint,
                CultureInfo.CurrentCulture, out double res))
                return res;
            else
                return null;
        }
    }

}
