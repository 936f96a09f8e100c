/*
 * The hit list of an image search result. FocusHit selects a hit's group and the hit itself and
 * brings the group into view (SelectImageHitCommand of the result document).
 */
using System.Windows.Controls;
using SolriNix.DoublePics.AppState.Search.Results;

namespace SolriNix.DoublePics.Cockpit.MainWindowParts.ImageSearchResultParts
{
	public partial class PartHitslist : UserControl
	{
		public PartHitslist()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// The group is selected first, because selecting a group clears a selected hit of
		/// another group.
		/// </summary>
		public void FocusHit(ImageHit hit)
		{
			var controller = (ResultController)this.DataContext;
			controller.SelectedImageGroup = hit.Group;
			controller.SelectedHit = hit;
			this.groupList.ScrollIntoView(hit.Group);
		}
	}
}
