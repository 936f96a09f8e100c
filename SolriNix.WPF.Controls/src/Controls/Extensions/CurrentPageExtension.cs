/*
 * Binds to the nearest Page ancestor in XAML through FindAncestorExtension.
 */
using System.Windows.Controls;
using System.Windows.Markup;

namespace SolriNix.WPF.Controls.Extensions
{
    public class CurrentPageExtension : FindAncestorExtension
    {
        public CurrentPageExtension() : base(typeof(Page))
        {
        }
    }
}
