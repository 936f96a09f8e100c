// Stand-in for Microsoft.Maps.MapControl.WPF.MapLayer: a plain panel of map elements (pushpins),
// laid over each other; no positioning by location.
using System.Windows.Controls;

namespace Microsoft.Maps.MapControl.WPF
{
    public class MapLayer : Grid
    {
    }
}
