using System;
using System.Globalization;
using System.Windows.Data;

namespace GeocodeAddin.View
{
    /// <summary>
    /// The view model offers the geocode modes as plain Enum values, which WPF would show by their
    /// member names; no binding path reaches a description, so the panel converts each value
    /// through GetEnumDescription.
    /// </summary>
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as Enum)?.GetEnumDescription();
        }

        /// <summary>
        /// Not supported: the panel binds descriptions one way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
