/*
 * Maps whether a bound value is non-null to a bool, or to a Visibility when the target type is
 * Visibility. The converter parameter acts as a switch: "-1" inverts the result, and "hide" turns
 * a collapsed result into Hidden. The class derives from DependencyObject so that the design-mode
 * check can be passed the converter itself.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SolriNix.WPF.Controls
{
    [ValueConversion(typeof(object), typeof(bool))]
    [ValueConversion(typeof(object), typeof(Visibility))]
    public sealed class ObjectReferenceToBooleanConverter : DependencyObject, IValueConverter
    {
        private static readonly BooleanToVisibilityConverter boolToVisConv = new BooleanToVisibilityConverter();

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                // make the elements visible when they are normally created outside of DataContext, which doesn't give a nice behavior in Visual Studio designer
                return true;
            }
            // result holds true for a non-null value before the parameter is applied; a null
            // value with parameter "-1" therefore yields true.
            var result = value != null;
            var xorParam = Convert.ToString(parameter);
            if (xorParam == "-1")
            {
                result = !result;
            }
            if (targetType == typeof(Visibility))
            {
                // BooleanToVisibilityConverter maps true to Visible and false to Collapsed.
                // Because the parameter is a single string, "-1" and "hide" cannot be combined.
                var visCandidate = (Visibility)boolToVisConv.Convert(result, targetType, parameter, culture);
                if (visCandidate == Visibility.Collapsed && "hide".Equals(xorParam, StringComparison.OrdinalIgnoreCase))
                {
                    visCandidate = Visibility.Hidden;
                }
                return visCandidate;
            }
            return result;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }

    }
}
