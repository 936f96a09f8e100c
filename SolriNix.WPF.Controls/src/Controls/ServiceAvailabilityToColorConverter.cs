/*
 * Picks a fixed brush for each ServiceAvailability state, so bound elements show a service's
 * status by colour, e.g. Available in green and Offline in dark red. The converter also serves as
 * the equality comparer of its own lookup dictionary. It converts one way only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    [ValueConversion(typeof(ServiceAvailability), typeof(Brush))]
    public sealed class ServiceAvailabilityToColorConverter : IValueConverter, IEqualityComparer<ServiceAvailability>
    {
        private readonly Dictionary<ServiceAvailability, Brush> mapping;

        public ServiceAvailabilityToColorConverter()
        {
            // Passing this as the comparer makes the dictionary use the plain equality and
            // GetHashCode defined below for its keys. NoLicense uses the system window-text brush
            // rather than a fixed colour.
            mapping = new Dictionary<ServiceAvailability, Brush>(this)
                          {
                              {ServiceAvailability.NoLicense, SystemColors.WindowTextBrush},
                              {ServiceAvailability.Available, Brushes.Green},
                              {ServiceAvailability.Connecting, Brushes.DarkGoldenrod},
                              {ServiceAvailability.Unknown, Brushes.Red},
                              {ServiceAvailability.Offline, Brushes.DarkRed},
                              {ServiceAvailability.NoItunes, Brushes.Gray},
                              {ServiceAvailability.NotConfigured, Brushes.Silver},
                          };
        }

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value makes the unboxing cast throw, and a state missing from the table
            // throws KeyNotFoundException.
            return mapping[(ServiceAvailability)value];
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Plain value equality, the same as the default for an enum key.
        /// </summary>
        bool IEqualityComparer<ServiceAvailability>.Equals(ServiceAvailability x, ServiceAvailability y)
        {
            return x == y;
        }

        int IEqualityComparer<ServiceAvailability>.GetHashCode(ServiceAvailability obj)
        {
            return obj.GetHashCode();
        }
    }
}
