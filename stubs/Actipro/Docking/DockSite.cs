// Stand-in for Actipro's DockSite: no docking layout engine, a DockPanel whose last child (usually a
// SplitContainer) fills it and whose auto-hide containers are docked at the right. It knows its
// windows through the logical tree (not crossing nested dock sites), keeps DocumentWindows (those
// in its TabbedMdiHost are registered at EndInit; closed named ones stay known for layouts), tracks
// the active window from keyboard focus and raises WindowsClosing (may cancel) and WindowsClosed.
// Windows never float here, so FloatingWindowOpening is never raised.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ActiproSoftware.Windows.Controls.Docking
{
    public class DockSite : DockPanel
    {
        /// <summary>Named documents stay known after closing, so a layout can open them again.</summary>
        private readonly HashSet<DocumentWindow> namedDocuments = new HashSet<DocumentWindow>();

        public DockSite()
        {
            this.DocumentWindows.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (DocumentWindow doc in e.NewItems)
                    {
                        doc.Site = this;
                        if (!string.IsNullOrEmpty(doc.Name))
                            this.namedDocuments.Add(doc);
                    }
                }
            };
            this.AutoHideRightContainers.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (ToolWindowContainer container in e.NewItems)
                    {
                        SetDock(container, Dock.Right);
                        this.Children.Insert(0, container);
                    }
                }
            };
        }

        public event EventHandler<DockingWindowsEventArgs> WindowsClosing;

        public event EventHandler<DockingWindowsEventArgs> WindowsClosed;

        public event EventHandler<FloatingWindowOpeningEventArgs> FloatingWindowOpening;

        public ObservableCollection<DocumentWindow> DocumentWindows { get; } = new ObservableCollection<DocumentWindow>();

        /// <summary>The open document windows.</summary>
        public IEnumerable<DockingWindow> Documents => this.DocumentWindows.Where(w => w.IsOpen);

        public ObservableCollection<ToolWindowContainer> AutoHideRightContainers { get; } = new ObservableCollection<ToolWindowContainer>();

        public DockingWindow ActiveWindow { get; internal set; }

        /// <summary>Where documents are shown: the first TabbedMdiHost of this dock site.</summary>
        internal TabbedMdiHost DocumentHost =>
            this.Descendants<TabbedMdiHost>().FirstOrDefault() ?? throw new InvalidOperationException("The DockSite has no TabbedMdiHost for documents.");

        /// <summary>All docking windows of this dock site, open or not, and its closed named documents.</summary>
        internal IEnumerable<DockingWindow> Windows => this.Descendants<DockingWindow>().Union(this.DocumentWindows).Union(this.namedDocuments);

        /// <summary>Logical descendants, neither inside docking windows nor inside nested dock sites.</summary>
        internal IEnumerable<T> Descendants<T>()
        {
            var pending = new Stack<object>(LogicalTreeHelper.GetChildren(this).Cast<object>());
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (node is T match)
                    yield return match;
                if (node is DependencyObject d && !(node is DockingWindow) && !(node is DockSite))
                {
                    foreach (var child in LogicalTreeHelper.GetChildren(d))
                        pending.Push(child);
                }
            }
        }

        public override void EndInit()
        {
            base.EndInit();
            foreach (var doc in this.Descendants<DocumentWindow>())
            {
                if (!this.DocumentWindows.Contains(doc))
                    this.DocumentWindows.Add(doc);
            }
        }

        internal void OnWindowsClosing(DockingWindowsEventArgs e)
        {
            this.WindowsClosing?.Invoke(this, e);
        }

        internal void OnWindowsClosed(DockingWindowsEventArgs e)
        {
            this.WindowsClosed?.Invoke(this, e);
        }

        /// <summary>
        /// The outermost window of this site around the focused element becomes active: its tab, or
        /// the content shown by the container that has it selected.
        /// </summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            DockingWindow found = null;
            for (var node = e.NewFocus as DependencyObject; node != null && node != this; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                if (node is DockingWindow w)
                    found = w;
                else if (node is TabControl tc && tc.SelectedItem is DockingWindow selected)
                    found = selected;
            }
            if (found != null)
                this.ActiveWindow = found;
        }
    }
}
