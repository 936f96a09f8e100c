// Stand-in for Xceed.Ftp.Licenser: the key is only kept.
namespace Xceed.Ftp
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
