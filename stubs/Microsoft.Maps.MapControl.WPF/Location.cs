// Stand-in for Microsoft.Maps.MapControl.WPF.Location: a geographic position in degrees.
using System.Globalization;

namespace Microsoft.Maps.MapControl.WPF
{
    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:f6},{1:f6}", Latitude, Longitude);
        }
    }
}
