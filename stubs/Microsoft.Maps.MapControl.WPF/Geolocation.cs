// Stand-in for the Windows Runtime location API (Windows.Devices.Geolocation) that the map part
// calls to centre the map on the machine's position. The .NET Framework build has no Windows
// Runtime contracts here and no location service, so asking for the position always fails; the
// caller then keeps the map's default centre.
using System;
using System.Threading.Tasks;

namespace Windows.Devices.Geolocation
{
    public sealed class Geolocator
    {
        public Task<Geoposition> GetGeopositionAsync()
        {
            return Task.FromException<Geoposition>(new NotSupportedException("No location service is available."));
        }
    }

    public sealed class Geoposition
    {
        public Geocoordinate Coordinate { get; }
    }

    public sealed class Geocoordinate
    {
        public double Latitude { get; }

        public double Longitude { get; }
    }
}
