/*
 * Shows a string holding FlowDocument XAML as a scrolling document viewer, with the configured
 * page padding and the system icon font. Any other string, or null, is returned unchanged so plain
 * text still displays. It converts one way only.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;

namespace SolriNix.WPF.Controls
{
    [ValueConversion(typeof(string), typeof(FlowDocumentScrollViewer))]
    [ValueConversion(typeof(string),typeof(string))]
    public sealed class XamlFlowDocumentToFlowDocumentScrollViewerConverter : IValueConverter
    {
        public Thickness DocumentPagePadding { get; set; }

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = (string) value;
            // Only an exact ordinal prefix of "<FlowDocument " with a trailing space counts.
            // Leading whitespace, an XML declaration or a bare "<FlowDocument>" are passed through
            // as text.
            if (s == null || !s.StartsWith("<FlowDocument ", StringComparison.Ordinal))
                return s;

            var ret = new FlowDocumentScrollViewer();

            // Parsing is not wrapped in a try, so malformed XAML throws out of the converter.
            ret.Document = (FlowDocument) XamlReader.Parse(s);
            ret.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            ret.Document.PagePadding = DocumentPagePadding;
            // Resource references keep the font tied to the current system icon font.
            ret.Document.SetResourceReference(FlowDocument.FontFamilyProperty, SystemFonts.IconFontFamilyKey);
            ret.Document.SetResourceReference(FlowDocument.FontSizeProperty, SystemFonts.IconFontSizeKey);

            return ret;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
