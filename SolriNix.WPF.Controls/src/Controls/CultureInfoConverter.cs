/*
 * Converts between a culture name string and a CultureInfo for WPF bindings. A null or empty name
 * stands for the invariant culture in both directions. AllSpecificCultures lists every specific
 * culture sorted by display name, for use as a list source.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    [ValueConversion(typeof(string), typeof(CultureInfo))]
    public sealed class CultureInfoConverter : IValueConverter
    {
        public IEnumerable<CultureInfo> AllSpecificCultures
        {
            get
            {
                return
                    CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                    .OrderBy(ci => ci.DisplayName);
            }
        }

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value as string;
            try
            {
                // A null, empty or non-string value becomes InvariantCulture, and any other string
                // is looked up by name, e.g. "de-DE".
                return string.IsNullOrEmpty(s) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(s);
            }
            catch (Exception)
            {
                // An unknown name throws, and returning Binding.DoNothing leaves the target
                // unchanged instead of passing the error on.
                return Binding.DoNothing;
            }
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var ci = value as CultureInfo;
            if (ci == null)
                return null;
            // InvariantCulture maps back to null, mirroring Convert, so an empty name read back
            // comes out as null rather than as an empty string.
            return ci == CultureInfo.InvariantCulture ? null : ci.Name;
        }

    }
}
