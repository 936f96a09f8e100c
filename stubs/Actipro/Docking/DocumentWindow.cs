// Stand-in for Actipro's DocumentWindow: a docking window shown as a tab of its dock site's
// TabbedMdiHost; closing removes it from the host and from DockSite.DocumentWindows.
namespace ActiproSoftware.Windows.Controls.Docking
{
    public class DocumentWindow : DockingWindow
    {
    }
}
