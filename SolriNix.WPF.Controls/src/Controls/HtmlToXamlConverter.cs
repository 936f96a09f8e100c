/*
 * Turns an HTML string into a display control for a binding. Subscribers to HtmlPreProcessor may
 * rewrite the HTML first. The HTML is then converted to FlowDocument XAML and parsed, and the
 * document gets the configured page padding and the system icon font. It is finally wrapped in a
 * scroll viewer or a rich text box, depending on Output. If conversion or parsing fails,
 * ConversionException reports the step that failed, and the HTML text itself is returned so the
 * binding still shows something. Only the forward direction is supported.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    [ValueConversion(typeof(string), typeof(FlowDocumentScrollViewer))]
    [ValueConversion(typeof(string), typeof(string))]
    public sealed class HtmlToXamlConverter : IValueConverter
    {
        #region Events
        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        public event EventHandler<ExceptionMessageEventArgs> ConversionException;

        public event EventHandler<HtmlPreprocessorEventArgs> HtmlPreProcessor;
        #endregion

        #region Properties

        // ReSharper disable MemberCanBePrivate.Global

        public Thickness DocumentPagePadding { get; set; }

        /// <summary>
        /// Chooses the control that Convert returns. Viewer gives a scroll viewer, and any other
        /// value gives a RichTextBox.
        /// </summary>
        public OutputControl Output { get; set; }

        // ReSharper restore MemberCanBePrivate.Global

        #endregion

        #region IValueConverter Members

        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a string or null, since the cast throws for any other type.
            var ea = new HtmlPreprocessorEventArgs { Html = (string)value };
            // Handlers may replace ea.Html, and from here on the result is used instead of the
            // original value.
            HtmlPreProcessor.Fire(this, ea);
            // Empty HTML, whether it comes from the source or from the preprocessor, produces no
            // control.
            if (string.IsNullOrEmpty(ea.Html))
                return null;

            object parsed;
            // Records which step is running, so the exception event can say whether the HTML
            // conversion or the XAML parsing failed.
            var calleeName = string.Empty;

            try
            {
                calleeName = @"ConvertHtmlToXaml";
                var xaml = HTMLConverter.HtmlToXamlConverter.ConvertHtmlToXaml(ea.Html, asFlowDocument: true);

                calleeName = @"XamlReader.Parse";
                parsed = XamlReader.Parse(xaml);
            }
            catch (Exception e)
            {
                ConversionException.Fire(this, new ExceptionMessageEventArgs(e, calleeName));
                return ea.Html;
            }

            // This cast sits outside the try, so a parsed root that is not a FlowDocument is not
            // reported through ConversionException.
            var doc = (FlowDocument)parsed;
            doc.PagePadding = DocumentPagePadding;
            // Resource references are used instead of fixed values, so the document follows later
            // changes to the system icon font.
            doc.SetResourceReference(FlowDocument.FontFamilyProperty, SystemFonts.IconFontFamilyKey);
            doc.SetResourceReference(FlowDocument.FontSizeProperty, SystemFonts.IconFontSizeKey);

            switch (Output)
            {
                case OutputControl.Viewer:
                    return new FlowDocumentScrollViewer
                               {
                                   Document = doc,
                                   VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                               };
                default:
                    // A borderless, transparent RichTextBox. It is read-only only when Output is
                    // ReadOnlyRichTextBox.
                    return new RichTextBox
                               {
                                   Document = doc,
                                   VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                   IsReadOnly = Output == OutputControl.ReadOnlyRichTextBox,
                                   BorderThickness = new Thickness(0),
                                   Padding = new Thickness(0),
                                   Background = null
                               };
            }
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
