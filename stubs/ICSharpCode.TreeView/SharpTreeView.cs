// Stand-in for ICSharpCode.TreeView's SharpTreeView: a plain ListView showing the visible nodes of
// Root (the root itself only with ShowRoot), each indented by its depth with an expander, its Icon
// and its Text; the rows' selection follows the nodes' IsSelected.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace ICSharpCode.TreeView
{
    /// <summary>
    /// Unlike the library's view, this one handles no keys, so arrow keys neither expand nor
    /// collapse and Delete does nothing, and it offers no drag and drop.
    /// </summary>
    public class SharpTreeView : ListView
    {
        public static readonly DependencyProperty RootProperty =
            DependencyProperty.Register("Root", typeof(SharpTreeNode), typeof(SharpTreeView),
                                        new FrameworkPropertyMetadata(null, OnRootChanged));

        public static readonly DependencyProperty ShowRootProperty =
            DependencyProperty.Register("ShowRoot", typeof(bool), typeof(SharpTreeView),
                                        new FrameworkPropertyMetadata(true, (d, e) => ((SharpTreeView)d).Refresh()));

        private bool refreshPending;

        public SharpTreeView()
        {
            var itemStyle = new Style(typeof(ListViewItem));
            itemStyle.Setters.Add(new Setter(ListBoxItem.IsSelectedProperty,
                                             new Binding(nameof(SharpTreeNode.IsSelected)) { Mode = BindingMode.TwoWay }));
            ItemContainerStyle = itemStyle;

            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var expander = new FrameworkElementFactory(typeof(ToggleButton));
            expander.SetValue(WidthProperty, 16.0);
            expander.SetValue(ContentControl.ContentProperty, "+");
            expander.SetBinding(ToggleButton.IsCheckedProperty,
                                new Binding(nameof(SharpTreeNode.IsExpanded)) { Mode = BindingMode.TwoWay });
            expander.SetBinding(VisibilityProperty,
                                new Binding("Children.Count") { Converter = new ChildCountToVisibility() });
            row.AppendChild(expander);
            var icon = new FrameworkElementFactory(typeof(ContentPresenter));
            icon.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(SharpTreeNode.Icon)));
            row.AppendChild(icon);
            var text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(SharpTreeNode.Text)));
            row.AppendChild(text);
            ItemTemplate = new DataTemplate { VisualTree = row };
        }

        public SharpTreeNode Root
        {
            get { return (SharpTreeNode)GetValue(RootProperty); }
            set { SetValue(RootProperty, value); }
        }

        public bool ShowRoot
        {
            get { return (bool)GetValue(ShowRootProperty); }
            set { SetValue(ShowRootProperty, value); }
        }

        /// <summary>
        /// Expands the node's ancestors, scrolls it into view and gives its row the keyboard focus.
        /// </summary>
        public void FocusNode(SharpTreeNode node)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
                ancestor.IsExpanded = true;
            Refresh();
            ScrollIntoView(node);
            if (ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
                FocusContainerOf(node);
            else
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => FocusContainerOf(node)));
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var depth = ShowRoot ? 0 : -1;
            for (var node = (SharpTreeNode)item; node != null && node != Root; node = node.Parent)
                depth++;
            ((ListViewItem)element).Padding = new Thickness(depth * 16, 0, 0, 0);
        }

        private static void OnRootChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (SharpTreeView)d;
            if (e.OldValue != null)
                ((SharpTreeNode)e.OldValue).VisibleNodesChanged -= view.OnVisibleNodesChanged;
            if (e.NewValue != null)
                ((SharpTreeNode)e.NewValue).VisibleNodesChanged += view.OnVisibleNodesChanged;
            view.Refresh();
        }

        private void OnVisibleNodesChanged(object sender, EventArgs e)
        {
            // Many changes in a row (a whole tree being filled) lead to one refresh.
            if (refreshPending)
                return;
            refreshPending = true;
            // The library's view updates its rows at once when nodes change, but here the refresh
            // runs later on the dispatcher. Until it runs, Items does not yet show the change,
            // which is why FocusNode calls Refresh itself.
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(Refresh));
        }

        private void Refresh()
        {
            refreshPending = false;
            if (Root == null)
            {
                ItemsSource = null;
                return;
            }
            var visible = new List<SharpTreeNode>();
            if (ShowRoot)
                visible.Add(Root);
            if (!ShowRoot || Root.IsExpanded)
                AddVisibleChildren(Root, visible);
            // The library keeps one list that follows tree changes piece by piece, whereas every
            // refresh here sets a new list, so the containers of all rows are generated anew.
            ItemsSource = visible;
        }

        private static void AddVisibleChildren(SharpTreeNode node, List<SharpTreeNode> visible)
        {
            foreach (var child in node.Children)
            {
                visible.Add(child);
                if (child.IsExpanded)
                    AddVisibleChildren(child, visible);
            }
        }

        private void FocusContainerOf(SharpTreeNode node)
        {
            (ItemContainerGenerator.ContainerFromItem(node) as ListViewItem)?.Focus();
        }

        private sealed class ChildCountToVisibility : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return value is int count && count > 0 ? Visibility.Visible : Visibility.Hidden;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
