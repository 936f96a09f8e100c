/*
 * The slot query of the aspect-ratio optimizer: each slot's aspect ratio mapped onto the spread
 * and the slots ordered by it. Without rotation the ratio is the short side over the long side
 * (0 .. spread), so a picture and its rotated copy get the same value; with rotation, upright
 * pictures take 0 .. spread and landscape ones spread .. 2 * spread. Slots without a size get 0.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
	public partial class AspectRatioQueryOptimizer
	{
		private sealed partial class SlotInfoWithAspectratio
		{
			internal static IQueryable<SlotInfoWithAspectratio> CreateQuery(IQueryable<ImageSlot> input, int spread, bool respectRotation)
			{
				double s = spread;
				Expression<Func<ImageSlot, TinySlotInfo, SlotInfoWithAspectratio>> transformator = respectRotation
					? (Expression<Func<ImageSlot, TinySlotInfo, SlotInfoWithAspectratio>>)((slot, tsi) => new SlotInfoWithAspectratio
					{
						FileId = tsi.FileId,
						ImageFileMd5 = tsi.ImageFileMd5,
						Slotnumber = tsi.Slotnumber,
						AspectRatio = slot.Width == 0 || slot.Height == 0 ? 0.0
							: slot.Width <= slot.Height ? s * slot.Width / slot.Height : s * (2.0 - (double)slot.Height / slot.Width),
					})
					: (slot, tsi) => new SlotInfoWithAspectratio
					{
						FileId = tsi.FileId,
						ImageFileMd5 = tsi.ImageFileMd5,
						Slotnumber = tsi.Slotnumber,
						AspectRatio = slot.Width == 0 || slot.Height == 0 ? 0.0
							: slot.Width <= slot.Height ? s * slot.Width / slot.Height : s * slot.Height / slot.Width,
					};
				return TinySlotInfo.Transform(input, transformator, false).OrderBy(si => si.AspectRatio);
			}
		}
	}
}
