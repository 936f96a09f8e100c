/*
 * Finds and selects the container of a data item anywhere in a tree view. At each level the search
 * asks the container generator for the item directly, and otherwise descends into child containers
 * that have already been generated. Selection defers this search onto the dispatcher.
 */
namespace SolriNix.WPF.Controls {
    using System;
    using System.Collections;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Threading;

    public static class TreeViewTools {
        public static TreeViewItem FindTreeViewContainerFromItem(this TreeView source, object item) {
            return FindTreeViewContainerFromItem(source.ItemContainerGenerator, item, source.Items);
        }

        public static TreeViewItem FindTreeViewContainerFromItem(this TreeViewItem source, object item) {
            return FindTreeViewContainerFromItem(source.ItemContainerGenerator, item, source.Items);
        }

        public static void TrySelectItem(this TreeView source, object item, bool doFocus = true) {
            Action action = () => {
                var treeViewItem = FindTreeViewContainerFromItem(source, item);
                if (treeViewItem == null) {
                    return;
                }
                treeViewItem.IsSelected = true;
                treeViewItem.BringIntoView();
                if (doFocus) {
                    treeViewItem.Focus();
                }
            };
            // Queued at Input priority so that pending layout and container generation run before
            // the search; the call returns before any selection happens.
            source.Dispatcher.BeginInvoke(action, DispatcherPriority.Input);
        }

        private static TreeViewItem FindTreeViewContainerFromItem(ItemContainerGenerator generator, object item, IEnumerable allItems) {
            // A level that has not finished generating has no reliable containers, so its whole
            // subtree is treated as not found.
            if (generator.Status == GeneratorStatus.NotStarted || generator.Status == GeneratorStatus.GeneratingContainers) {
                return null;
            }
            var tvi = (TreeViewItem)generator.ContainerFromItem(item);
            if (tvi != null) {
                return tvi;
            }

            // Items without a realized container, such as those in collapsed branches, are
            // skipped; the lazy query stops at the first subtree that finds the item.
            var childContainers = from object i in allItems select new { item = i, container = (TreeViewItem)generator.ContainerFromItem(i) };
            var subtreeMatches =  from d in childContainers where d.container != null select FindTreeViewContainerFromItem(d.container, item);
            return subtreeMatches.FirstOrDefault(tvi2 =>tvi2!=null);
        }
    }
}
