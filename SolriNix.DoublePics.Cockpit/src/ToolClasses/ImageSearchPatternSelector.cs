/*
 * Shows GenericPatternController items with GenericPatternTemplate; every other item, null
 * included, gets StoredSearchLoaderTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using SolriNix.DoublePics.Cockpit.Dialogs;
using SolriNix.DoublePics.AppState.Search;
using SolriNix.DoublePics.Basics;

namespace SolriNix.DoublePics.Cockpit.ToolClasses {
	public class ImageSearchPatternSelector : DataTemplateSelector {
		public DataTemplate GenericPatternTemplate { get; set; }
		public DataTemplate StoredSearchLoaderTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container) {
			if (item is GenericPatternController) {
				return GenericPatternTemplate;
			} else {
				return StoredSearchLoaderTemplate;
			}
		}
	}
}
