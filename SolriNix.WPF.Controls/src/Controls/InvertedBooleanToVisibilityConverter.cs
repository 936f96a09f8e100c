/*
 * Maps a bool to Visibility with the meaning reversed, so true hides the element, and maps
 * Collapsed and Visible back to true and false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolriNix.WPF.Controls
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null passes through as null instead of becoming a Visibility.
            if (value == null)
                return null;

            // Hidden is never produced, and true collapses the element, so it takes no layout
            // space.
            return (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            var visibility = (Visibility)value;

            // ReSharper disable SwitchStatementMissingSomeCases
            switch (visibility)
            // ReSharper restore SwitchStatementMissingSomeCases
            {
                case Visibility.Collapsed:
                    return true;
                case Visibility.Visible:
                    return false;
            }

            // Visibility.Hidden has no bool mapping and ends here with an exception.
            throw new ArgumentOutOfRangeException("value");
        }
    }
}
