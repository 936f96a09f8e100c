// Stand-in for Microsoft.Maps.MapControl.WPF.MapMode: the kind of map shown (road, aerial, ...).
namespace Microsoft.Maps.MapControl.WPF
{
    public abstract class MapMode
    {
    }
}
