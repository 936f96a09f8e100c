/*
 * A diagnostic converter that ignores the conversion in both directions and returns one line of
 * text describing the call. The text gives the value and its runtime type, the target type, the
 * parameter and its type, the culture, and which direction ran. Binding it in place of a real
 * converter shows what a binding passes in.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Windows.Data;

namespace SolriNix.WPF.Controls
{
    public sealed class DebugConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Process("Convert", value, targetType, parameter, culture);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Process("ConvertBack", value, targetType, parameter, culture);
        }

        private static string GetTypeName(object parameter)
        {
            // Writes {null} for a missing object so the output tells null apart from an empty
            // string.
            return parameter == null ? "{null}" : parameter.GetType().FullName;
        }

        private static object Process(string hint, object value, Type targetType, object parameter, CultureInfo culture)
        {
            var valueType = GetTypeName(value);

            var paramType = GetTypeName(parameter);

            // The placeholders are not in argument order: the value 5 converted to string with no
            // parameter reads "5 (System.Int32) C:en-US; T: System.String; P: ({null}) [Convert]".
            return string.Format(CultureInfo.CurrentCulture,
                                 "{0} ({1}) C:{4}; T: {2}; P:{3} ({5}) [{6}]",
                                 value,
                                 valueType,
                                 targetType.FullName,
                                 parameter,
                                 culture,
                                 paramType,
                                 hint
                );
        }
    }
}
