// Stand-in for Xceed.Wpf.DataGrid.Licenser: holds the licence key the program sets at start; this
// stand-in checks nothing.
namespace Xceed.Wpf.DataGrid
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
