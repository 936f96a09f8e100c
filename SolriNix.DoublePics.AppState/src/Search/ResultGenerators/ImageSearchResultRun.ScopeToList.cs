/*
 * Loads the slots of one scope (scan or repository) that carry the selected pattern: the files of
 * the scope, narrowed by the optimizer's file filter, their slots whose usage bits hold the
 * pattern's bit, narrowed by the optimizer's image filter, in the order the optimizer gives them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	public partial class ImageSearchResultRun
	{
		private List<TinySlotInfo> ScopeToList(DoublePicsEntities context, Func<DoublePicsEntities, Expression<Func<File, bool>>> scope, bool isRepo, Action<int> informativeProgressUpdater)
		{
			var pattern = CurrentOptions.Pattern;
			var optimizer = pattern.SelectedQueryOptimizer;

			IQueryable<File> files = context.Files.Where(scope(context));
			var fileFilter = optimizer.BuildFileFilter();
			if (fileFilter != null)
				files = files.Where(fileFilter);

			long bit = (long)pattern.Pattern.BitMask;
			IQueryable<ImageSlot> slots = files.SelectMany(f => f.Images).Where(sl => (sl.UsageBits & bit) != 0);
			var imageFilter = optimizer.BuildImageFilter();
			if (imageFilter != null)
				slots = slots.Where(imageFilter);

			return pattern.ApplyQueryOptimizer(slots, isRepo, CancelToken, informativeProgressUpdater).ToList();
		}
	}
}
