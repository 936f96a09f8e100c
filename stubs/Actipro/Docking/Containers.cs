// Stand-ins for Actipro's docking containers, as plain WPF panels and tab controls:
// SplitContainer (children side by side with splitters), ToolWindowContainer (tabs of tool windows),
// Workspace (the document area), TabbedMdiHost (tabs of document windows), AdvancedTabControl/Item
// (plain tabs) and DockHost (the host a floating window would get; nothing floats here).
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Docking
{
    public class SplitContainer : Grid
    {
        /// <summary>Puts the children given in XAML into columns with a GridSplitter between each two.</summary>
        public override void EndInit()
        {
            base.EndInit();
            var panes = this.Children.Cast<UIElement>().ToList();
            for (int i = 0; i < panes.Count; i++)
            {
                if (i > 0)
                {
                    this.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
                    SetColumn(splitter, this.ColumnDefinitions.Count - 1);
                    this.Children.Add(splitter);
                }
                this.ColumnDefinitions.Add(new ColumnDefinition());
                SetColumn(panes[i], this.ColumnDefinitions.Count - 1);
            }
        }
    }

    public class AdvancedTabControl : TabControl
    {
    }

    public class AdvancedTabItem : TabItem
    {
    }

    public class ToolWindowContainer : AdvancedTabControl
    {
        public ItemCollection Windows => this.Items;
    }

    public class TabbedMdiHost : TabControl
    {
    }

    public class Workspace : ContentControl
    {
    }

    public class DockHost : ContentControl
    {
    }
}
