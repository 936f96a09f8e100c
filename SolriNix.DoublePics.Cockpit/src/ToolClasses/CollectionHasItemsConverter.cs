/*
 * One-way converter that reports whether a count or collection is non-empty, as a bool or a
 * Visibility.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolriNix.DoublePics.Cockpit.ToolClasses {
  [ValueConversion(typeof(ICollection), typeof(bool))]
  [ValueConversion(typeof(ICollection), typeof(Visibility))]
  [ValueConversion(typeof(Int32), typeof(bool))]
  [ValueConversion(typeof(Int32), typeof(Visibility))]
  [ValueConversion(typeof(Int64), typeof(bool))]
  [ValueConversion(typeof(Int64), typeof(Visibility))]
  public class CollectionHasItemsConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      // Int and long values count when greater than zero, so negative counts give false.
      // ICollection values count when Count is positive. Null and other types give false.
      bool flag = value is int || value is long ?
        Int64.Parse(value.ToString()) > 0L : 
        value is ICollection collection && 
        collection.Count > 0;
      // Only a Visibility target gets Visible or Collapsed; every other target type receives the
      // bool.
      return (targetType != typeof(Visibility)) ? (object)flag : (flag ? Visibility.Visible : Visibility.Collapsed);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      throw new NotSupportedException();
    }
  }
}
