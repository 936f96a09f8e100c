/*
 * Helpers of the movie frame views: finding the frame row (the root item) an element of the
 * view belongs to.
 */
using System.Windows;
using System.Windows.Media;
using SolriNix.DoublePics.AppState.Search.Results.Movie;

namespace SolriNix.DoublePics.Cockpit.MergeDictionaries
{
	public static class MovieFrameResources
	{
		/// <summary>
		/// Walks up from the element (logical parents, or visual ones where there is no logical
		/// parent) to the first one whose data context is a root item; null when there is none.
		/// </summary>
		public static IMovieframeRootitem FindRootItem(DependencyObject element)
		{
			for (var node = element; node != null; node = LogicalTreeHelper.GetParent(node) ?? (node is Visual ? VisualTreeHelper.GetParent(node) : null))
			{
				var dataContext = (node as FrameworkElement)?.DataContext ?? (node as FrameworkContentElement)?.DataContext;
				if (dataContext is IMovieframeRootitem rootItem)
				{
					return rootItem;
				}
			}

			return null;
		}
	}
}
