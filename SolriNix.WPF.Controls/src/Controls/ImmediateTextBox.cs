/*
 * Makes Text bindings push to their source on every change instead of on focus loss, and lets a
 * theme style keyed by this type apply.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SolriNix.WPF.Controls
{
    public class ImmediateTextBox : TextBox
    {
        static ImmediateTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImmediateTextBox), new FrameworkPropertyMetadata(typeof(ImmediateTextBox)));
            TextProperty.OverrideMetadata(typeof(ImmediateTextBox), new FrameworkPropertyMetadata() {DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged});
        }
    }
}
