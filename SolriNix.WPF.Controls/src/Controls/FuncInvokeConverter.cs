/*
 * Multi-value converter that calls a one-argument delegate on a value, so that XAML can wrap items
 * through a factory a view model offers (for example ChangeLogViewModel.ChangeLogVersionWrapperFunc):
 * the first binding gives the value, the second the delegate. Until both are there, nothing is set.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolriNix.WPF.Controls
{
    public sealed class FuncInvokeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var func = values.Length > 1 ? values[1] as Delegate : null;
            if (func == null || values[0] == null || values[0] == DependencyProperty.UnsetValue)
                return DependencyProperty.UnsetValue;
            return func.DynamicInvoke(values[0]);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
