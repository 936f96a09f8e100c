/*
 * Turns an enum key into a culture-aware, formatted message. The key is looked up through the
 * source's indexer, and the text it returns is filled with the arguments by string.Format. The
 * shorter overload only supplies the current culture and forwards to the culture-taking one, so
 * all formatting happens in one place.
 */
using System;

namespace SolriNix.Common
{
    /// <summary>
    /// Contains <see langword="static"/> helper/ convenience methods.
    /// </summary>
    [CLSCompliant(false)]
    public static class LocalizedMessagesExtensions
    {
        /// <summary>
        /// Get the localed message with <see cref="System.Globalization.CultureInfo.CurrentCulture"/> for a certain key.
        /// </summary>
        /// <typeparam name="TEnum">The enum type.</typeparam>
        /// <param name="source">The source.</param>
        /// <param name="msg">The key.</param>
        /// <param name="args">The arguments for the message, if any.</param>
        /// <returns>The formatted message.</returns>
        public static string Get<TEnum>(this ILocalizedMessages<TEnum> source, TEnum msg, params object[] args) where TEnum : struct, IConvertible, IFormattable, IComparable
        {
            // The culture is read at call time, so the result follows whatever culture the calling
            // thread has set.
            return Get(source, System.Globalization.CultureInfo.CurrentCulture, msg, args);
        }

        /// <summary>
        /// Get the localed message with custom format provider for a certain key.
        /// </summary>
        /// <typeparam name="TEnum">The enum type.</typeparam>
        /// <param name="source">The source.</param>
        /// <param name="formatProvider">The format provider to use for formatting.</param>
        /// <param name="msg">The key.</param>
        /// <param name="args">The arguments for the message, if any.</param>
        /// <returns>The formatted message.</returns>
        public static string Get<TEnum>(this ILocalizedMessages<TEnum> source, System.Globalization.CultureInfo formatProvider, TEnum msg, params object[] args) where TEnum : struct, IConvertible, IFormattable, IComparable
        {
            // The looked-up text is a composite format pattern. For example, the pattern "Saved
            // {0} items" with args {3} gives "Saved 3 items". A placeholder index at or beyond
            // args.Length throws a FormatException, and literal braces in the text must be
            // doubled.
            return string.Format(formatProvider, source[msg], args);
        }
    }
}
