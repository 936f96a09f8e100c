/*
 * Rebuilds the children after the categories were reloaded: one controller per category, in the
 * categories' sort order, and attaches the current selection to them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolriNix.Common;

namespace SolriNix.DoublePics.AppState
{
	public partial class ImageCategoriesController
	{
		private void CategoryControllerOnCategoriesReloaded(object sender, GenericObjectEventArgs<ICollection<CategoryInfo>> e)
		{
			foreach(IDisposable old in this)
				old.Dispose();
			Clear();
			if(e.Data != null)
			{
				foreach(var category in e.Data.OrderBy(ci => ci.Category.SortOrder).ThenBy(ci => ci.Category.Name))
					Add(new ImageCategoryController(category, this));
			}
			AttachToSelection(selection);
		}
	}
}
