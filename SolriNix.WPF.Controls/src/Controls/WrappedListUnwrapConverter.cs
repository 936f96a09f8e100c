/*
 * Turns a sequence of wrapper objects, or a collection view over one, into the sequence of wrapped
 * objects through UnWrap. Anything else gives null. It converts one way only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    [ValueConversion(typeof(IEnumerable<IGenericObjectWrapper<object>>), typeof(IEnumerable<object>))]
    public class WrappedListUnwrapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // For a collection view, its SourceCollection is unwrapped, so the view's sorting and
            // filtering are not carried over.
            var cv = value as ICollectionView;
            var wrappedList =
                ((cv == null) ? value : cv.SourceCollection) as IEnumerable<IGenericObjectWrapper<object>>;

            return wrappedList == null ? null : wrappedList.UnWrap();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
