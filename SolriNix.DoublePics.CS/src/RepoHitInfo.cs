/*
 * Pairs a repository image slot with its total difference score for one hit.
 */
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.CS
{
	public sealed class RepoHitInfo
	{
		public RepoHitInfo(ImageSlot repoSlot, int totalDifference)
		{
			ImageSlot = repoSlot;
			TotalDifference = totalDifference;
		}

		public ImageSlot ImageSlot { get; private set; }
		public int TotalDifference { get; private set; }
	}
}
