/*
 * Picks the folder-tree template by node type: FolderInformation gets FolderTemplate,
 * FolderTreeSnapshot gets DatabaseTemplate, and any other item is left to the base selector.
 */
using System.Windows;
using System.Windows.Controls;
using SolriNix.DoublePics.AppState;

namespace SolriNix.DoublePics.Cockpit.ToolClasses {
	public class FolderTreeNodeTemplateSelector : DataTemplateSelector {
		public DataTemplate DatabaseTemplate { get; set; }
		public DataTemplate FolderTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container) {
			var folder = item as FolderInformation;
			if (folder != null)
				return FolderTemplate;
			else if (item is FolderTreeSnapshot)
				return DatabaseTemplate;
			return base.SelectTemplate(item, container);
		}

	}
}
