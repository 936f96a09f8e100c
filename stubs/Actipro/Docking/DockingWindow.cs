// Stand-in for Actipro's DockingWindow: a tab of a ToolWindowContainer or TabbedMdiHost with a Title
// (and a close button in its header), a Description, Open/Activate/Close and the selection hook.
// A tool window closes by hiding its tab; a document window closes by leaving its host and its
// DockSite. The dock site's WindowsClosing event can veto a close.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ActiproSoftware.Products.Docking;

namespace ActiproSoftware.Windows.Controls.Docking
{
    public abstract class DockingWindow : TabItem
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(DockingWindow));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(string), typeof(DockingWindow));

        /// <summary>Set for document windows when they are added to a dock site's DocumentWindows.</summary>
        internal DockSite Site;

        protected DockingWindow()
        {
            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = this });
            var close = new Button
            {
                Content = "\u00D7",
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(3, 0, 3, 0),
                ToolTip = SR.GetString(SRName.CaptionControlCloseButtonTT, "Close")
            };
            close.Click += (s, e) => this.Close();
            this.Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { title, close } };
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>Open means: a tab of a container and not hidden.</summary>
        internal bool IsOpen => this.Parent is ItemsControl && this.Visibility != Visibility.Collapsed;

        /// <summary>The nearest dock site up the logical tree, or the one the document was added to.</summary>
        internal DockSite DockSite
        {
            get
            {
                for (var node = LogicalTreeHelper.GetParent(this); node != null; node = LogicalTreeHelper.GetParent(node))
                {
                    if (node is DockSite site)
                        return site;
                }
                return this.Site;
            }
        }

        public void Activate()
        {
            this.Activate(true);
        }

        public void Activate(bool focus)
        {
            this.Open();
            this.IsSelected = true;
            var site = this.DockSite;
            if (site != null)
                site.ActiveWindow = this;
            if (focus)
                this.Focus();
        }

        public void Open()
        {
            if (this.IsOpen)
                return;
            if (this is DocumentWindow doc && !(this.Parent is ItemsControl))
            {
                var site = this.DockSite;
                if (!site.DocumentWindows.Contains(doc))
                    site.DocumentWindows.Add(doc);
                site.DocumentHost.Items.Add(this);
            }
            this.Visibility = Visibility.Visible;
        }

        public void Close()
        {
            if (!this.IsOpen)
                return;
            var site = this.DockSite;
            var args = new DockingWindowsEventArgs(new DockingWindow[] { this });
            site?.OnWindowsClosing(args);
            if (args.Cancel)
                return;

            var container = (ItemsControl)this.Parent;
            if (this is DocumentWindow doc)
            {
                container.Items.Remove(this);
                site?.DocumentWindows.Remove(doc);
            }
            else
            {
                this.Visibility = Visibility.Collapsed;
                if (this.IsSelected)
                {
                    var next = container.Items.OfType<DockingWindow>().FirstOrDefault(w => w.IsOpen);
                    if (next != null)
                        next.IsSelected = true;
                }
            }
            if (site != null && site.ActiveWindow == this)
                site.ActiveWindow = null;
            site?.OnWindowsClosed(args);
        }

        protected virtual void OnIsSelectedChanged()
        {
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            this.OnIsSelectedChanged();
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            this.OnIsSelectedChanged();
        }
    }
}
