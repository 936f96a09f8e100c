/*
 * Picks a tree node's data template by the key the node carries. It looks the key up in the
 * configured resource dictionary when one is set, and otherwise through the container's resource
 * lookup.
 */
namespace SolriNix.WPF.Controls {
    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;
    using SolriNix.Common;

    public class TreeViewFixedNodeItemTemplateSelector : DataTemplateSelector {
        public ResourceDictionary ResourceDictionaryToUse { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            return StaticSelectTemplate(item, container, this.ResourceDictionaryToUse);
        }

        private static DataTemplate StaticSelectTemplate(object item, DependencyObject container, IDictionary dict) {
            // Items must implement ITreeViewFixedNodeItem or the cast throws; a key found nowhere
            // yields a null template.
            var node = (ITreeViewFixedNodeItem)item;

            object res;
            if (dict != null) {
                res = dict[node.TemplateKey];
            }
            else {
                res = ((FrameworkElement)container).TryFindResource(node.TemplateKey);
            }
            return (DataTemplate)res;
        }
    }
}
