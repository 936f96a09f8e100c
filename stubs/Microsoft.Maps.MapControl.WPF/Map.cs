// Stand-in for Microsoft.Maps.MapControl.WPF.Map: the map control (see MapCore); UseHttps is kept
// for the tile requests the real control would make.
namespace Microsoft.Maps.MapControl.WPF
{
    public class Map : MapCore
    {
        public static bool UseHttps { get; set; }
    }
}
