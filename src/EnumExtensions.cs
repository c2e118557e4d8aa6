/*
 * Returns an enum value's Description attribute text, or the value's name when no such attribute
 * exists.
 */
using System;
using System.ComponentModel;

namespace GeocodeAddin
{
    public static class EnumExtensions
    {
        public static string GetEnumDescription(this Enum value)
        {
            // Reads attributes from the field named by the value, so GetField returns null for a
            // combined flag value.
            DescriptionAttribute[] attributes = (DescriptionAttribute[])value
                .GetType()
                .GetField(value.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }
}
