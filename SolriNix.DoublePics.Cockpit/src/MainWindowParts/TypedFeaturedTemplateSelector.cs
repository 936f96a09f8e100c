/*
 * Picks the template for the details of an integration point manager's selected node: the Editor
 * for a node shown for editing (a NodeWrapper), the Viewer for every other detail (a folder
 * loader of a value or job), none for no selection.
 */
using System.Windows;
using System.Windows.Controls;
using SolriNix.DoublePics.AppState.Overview;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts
{
	public class TypedFeaturedTemplateSelector : DataTemplateSelector
	{
		public DataTemplate Editor { get; set; }

		public DataTemplate Viewer { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item == null)
			{
				return null;
			}

			return item is IntegrationCategoryManager.NodeWrapper ? this.Editor : this.Viewer;
		}
	}
}
