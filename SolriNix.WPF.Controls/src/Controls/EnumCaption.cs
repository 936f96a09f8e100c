/*
 * Describes one enum member for XAML: its name as a string, a localizable caption given as element
 * content, an optional background brush, and a flag to leave the member out of the list of all
 * values.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Markup;

namespace SolriNix.WPF.Controls
{
    [ContentProperty("Text")]
    public class EnumCaption
    {
        public string EnumValue { get; set; }

        public Enum Value
        {
            // This property is write-only and stores the member's name, so a typed enum value and
            // the EnumValue string end up the same. Null is ignored.
            set { if (value != null) EnumValue = value.ToString(); }
        }

        [Localizability(LocalizationCategory.Title, Readability = Readability.Readable)]
        public string Text { get; set; }

        [Localizability(LocalizationCategory.None, Readability = Readability.Unreadable)]
        public Brush Background { get; set; }

        public bool ExcludeFromAllValues { get; set; }

        public override string ToString()
        {
            return Text + " (" + EnumValue + ")";
        }
    }
}
