/*
 * Reads the texts of this library from the resource dictionary dictionaries/messages.xaml, which
 * is loaded once on first use. With arguments the text is a format string filled in the given (or
 * current) culture; without, it is returned as it stands, so it can itself serve as a format.
 */
using System;
using System.Globalization;
using System.Windows;

namespace SolriNix.WPF.Controls.Dictionaries
{
    public static class Messages
    {
        private static readonly Lazy<ResourceDictionary> dictionary = new Lazy<ResourceDictionary>(
            () => (ResourceDictionary)Application.LoadComponent(new Uri("/SolriNix.WPF.Controls;component/dictionaries/messages.xaml", UriKind.Relative)));

        public static string Get(Message message, params object[] args)
        {
            return Get(CultureInfo.CurrentCulture, message, args);
        }

        public static string Get(CultureInfo culture, Message message, params object[] args)
        {
            // A key missing from the dictionary shows as its name rather than failing.
            var text = dictionary.Value[message.ToString()] as string ?? message.ToString();
            return args == null || args.Length == 0 ? text : string.Format(culture, text, args);
        }
    }
}
