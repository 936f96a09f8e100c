/*
 * Binds to the nearest UserControl ancestor through FindAncestorExtension.
 */
using System.Windows.Controls;

namespace SolriNix.WPF.Controls.Extensions
{
    public class CurrentUserControlExtension : FindAncestorExtension
    {
        public CurrentUserControlExtension(): base(typeof(UserControl))
        {
        }
    }
}
