// Stand-in for Microsoft.Maps.MapControl.WPF.Pushpin: a plain content control marking a Location.
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Maps.MapControl.WPF
{
    public class Pushpin : ContentControl
    {
        public static readonly DependencyProperty LocationProperty =
            DependencyProperty.Register("Location", typeof(Location), typeof(Pushpin), new PropertyMetadata(null));

        /// <summary>
        /// Only stored here; the real map positions pins by it.
        /// </summary>
        public Location Location
        {
            get { return (Location)GetValue(LocationProperty); }
            set { SetValue(LocationProperty, value); }
        }
    }
}
