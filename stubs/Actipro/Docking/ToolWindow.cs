// Stand-in for Actipro's ToolWindow: a docking window that lives in a ToolWindowContainer and is
// hidden, not destroyed, when it closes.
namespace ActiproSoftware.Windows.Controls.Docking
{
    public class ToolWindow : DockingWindow
    {
    }
}
