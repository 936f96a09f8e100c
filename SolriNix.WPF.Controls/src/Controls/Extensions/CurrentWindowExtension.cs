/*
 * Binds to the nearest Window ancestor through FindAncestorExtension.
 */
using System.Windows;

namespace SolriNix.WPF.Controls.Extensions
{
    public class CurrentWindowExtension : FindAncestorExtension
    {
        public CurrentWindowExtension(): base(typeof(Window))
        {
        }
    }
}
