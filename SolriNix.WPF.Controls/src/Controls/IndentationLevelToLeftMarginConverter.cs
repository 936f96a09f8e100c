/*
 * Converts an integer nesting level into a margin that has only a left part, growing linearly with
 * Multiplier. Bindings can use it to indent nested items. It works in one direction only. Each
 * instance keeps its own multiplier, so separate resources can indent at different rates.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// A converter that translates an indentation level to left margin.
    /// </summary>
    [ValueConversion(typeof(int), typeof(Thickness))]
    public class IndentationLevelToLeftMarginConverter : IValueConverter
    {
        #region Constants

        /// <summary>
        /// The default value of the <see cref="Multiplier"/> property.
        /// </summary>
        private const double DefaultMultiplier = 25.0;

        #endregion

        #region Fields

        /// <summary>
        /// Contains the value of the <see cref="Multiplier"/> property.
        /// </summary>
        private double multiplier = DefaultMultiplier;

        #endregion

        #region Properties

        #region Multiplier

        /// <summary>
        /// Specifies the amount of multiplication per level.
        /// </summary>
        /// <value>The level-to-pixels multiplier value. The default is 25.</value>
        [DefaultValue(DefaultMultiplier)]
        public double Multiplier
        {
            get
            {
                return this.multiplier;
            }

            // Any double is accepted; zero makes every level unindented.
            set
            {
                this.multiplier = value;
            }
        }

        #endregion

        #endregion

        #region Methods

        #region IValueConverter Members

        /// <summary>
        /// Converts from the 'level' value to a <see cref="Thickness"/> object.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type of the conversion.</param>
        /// <param name="parameter">The parameter to apply.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A <see cref="Thickness"/> object.</returns>
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // The value is unboxed as int, so null or any other boxed type, such as a long or a
            // string, throws. Example: level 3 with the default multiplier 25 gives a left margin
            // of 75 and zero top, right and bottom. A negative level gives a negative left margin.
            return new Thickness(((int)value) * Multiplier, 0.0, 0.0, 0.0);
        }

        /// <summary>
        /// Converts from the <see cref="Thickness"/> object to the 'level' value.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="targetType">The target type of the conversion.</param>
        /// <param name="parameter">The parameter to apply.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>The 'level' value.</returns>
        /// <remarks>Not supported.</remarks>
        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // Only Convert is usable, so bindings with this converter must be one-way; any
            // write-back throws.
            throw new NotSupportedException();
        }

        #endregion

        #endregion
    }
}
