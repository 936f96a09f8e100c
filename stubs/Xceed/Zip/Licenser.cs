// Stand-in for Xceed.Zip.Licenser: the key is only kept.
namespace Xceed.Zip
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
