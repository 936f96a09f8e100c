/*
 * Formats a number as text using the binding culture, and parses text back as a decimal. Empty
 * text becomes null for a nullable target and zero otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SolriNix.WPF.Controls
{
    [ValueConversion(typeof(decimal?), typeof(string))]
    [ValueConversion(typeof(decimal), typeof(string))]
    public class NullableIntConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Convert.ToString of null gives an empty string, which ConvertBack reads as empty.
            return System.Convert.ToString(value, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isNullable = targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>);

            var s = (string)value;
            if (string.IsNullOrEmpty(s))
            {
                // Empty text into decimal? gives null, and into decimal gives 0m. The zero is
                // boxed as a decimal whatever the target type.
                return isNullable ? null : (object)0m;
            }

            // Parsing follows the binding culture, so "1,5" is 1.5 under de-DE. Invalid text
            // throws FormatException.
            return decimal.Parse(s, culture);
        }

        #endregion
    }
}
