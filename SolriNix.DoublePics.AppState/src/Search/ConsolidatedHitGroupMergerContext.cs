/*
 * Maintains meta groups of image hits as a search reports flat groups: each hit is mapped by its
 * unique key to one canonical hit, and each flat group either joins the lowest-numbered meta group
 * its hits already belong to, absorbing the others, or starts a new one. TrackGroups drives
 * MergeMetaGroups and counts hits not seen before, and merges shift later group numbers down so
 * numbering stays contiguous. Counts are announced as they change, but the group list is only
 * published as a filtered snapshot through the action HandlePauseChange returns, which Done posts
 * to the UI synchronization context before dropping the working collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Results;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.Search {
	public class ConsolidatedHitGroupMergerContext : PureNotifyPropertyChangedBase {
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Property selectors handed to the base class so change notifications name these
		/// properties without string literals.
		/// </summary>
		private static readonly Expression<Func<ConsolidatedHitGroupMergerContext, int>> FlattenedUniqueHitsCountExpression = ibs => ibs.FlattenedUniqueHitsCount;
		private static readonly Expression<Func<ConsolidatedHitGroupMergerContext, int>> MetaGroupCountExpression = ibs => ibs.MetaGroupCount;
		private static readonly Expression<Func<ConsolidatedHitGroupMergerContext, ICollection<ImageMetaGroup>>> MetaGroupsExpression = ibs => ibs.MetaGroups;

		private int flattenedUniqueHitsCount;
		private int metaGroupCount;

		private HashSet<ImageHitBase> uniqueImageHits = new HashSet<ImageHitBase>();
		/// <summary>
		/// Maps each hit's UniqueKeyForDictionary to the first hit seen with that key, which then
		/// serves as the canonical meta hit for every later duplicate.
		/// </summary>
		private Dictionary<object, ImageHitBase> uniqueImageHitsDict = new Dictionary<object, ImageHitBase>();
		private List<ImageMetaGroup> metaGroups = new List<ImageMetaGroup>();
		/// <summary>
		/// Snapshot exposed through MetaGroups; it stays null until a pause or Done builds it.
		/// </summary>
		private List<ImageMetaGroup> finalMetaGroups;
		internal ConsolidatedHitGroupMergerContext(ImageBasedSearch owner) {
			this.Owner = owner;
		}
		public int FlattenedUniqueHitsCount {
			get { return this.flattenedUniqueHitsCount; }
		}

		public int MetaGroupCount {
			get { return this.metaGroupCount; }
		}

		public ICollection<ImageMetaGroup> MetaGroups {
			get { return this.finalMetaGroups; }
		}

		internal ImageBasedSearch Owner { get; }

		internal void OnPropertyChangedFlattenedUniqueHitsCount() {
			this.OnPropertyChanged(FlattenedUniqueHitsCountExpression);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ImplicitlyCapturedClosure")]
		internal void Done() {
			// The snapshot is built here on the calling thread, and only the publishing step runs
			// on the UI context.
			Action handler = this.HandlePauseChange(true);
			this.Owner.AppState.SynchronizationContext.Post(_ => handler(), null);
			this.uniqueImageHits = null;
			this.uniqueImageHitsDict = null;
			this.metaGroups = null;
		}

		internal Action HandlePauseChange(bool paused) {
			// When not paused, the returned action publishes null, so MetaGroups reads as null
			// while the search runs again.
			List<ImageMetaGroup> final = paused ? CreateFinalMetaGroupList(this.metaGroups) : null;
			return () => {
				if (final != null) {
					System.Windows.Data.CollectionViewSource.GetDefaultView(final).MoveCurrentTo(null);
				}
				this.finalMetaGroups = final;
				this.OnPropertyChanged(MetaGroupsExpression);
			};
		}

		private static List<ImageMetaGroup> CreateFinalMetaGroupList(ICollection<ImageMetaGroup> groups) {
			// Groups flagged empty after being merged away are skipped, so the published list
			// holds only live groups.
			List<ImageMetaGroup> result = new List<ImageMetaGroup>(groups.Count);
			foreach (ImageMetaGroup mg in groups) {
				if (!mg.IsEmpty) {
					mg.EnsureDistinctCategoriesCounted();
					result.Add(mg);
				}
			}
			return result;
		}
		internal void TrackGroups(List<ImageGroup> groups) {
			HashSet<ImageHitBase> regroupedItemsHashSet = new HashSet<ImageHitBase>();
			// Hits moved out of absorbed meta groups are gathered in the set so they are counted
			// alongside newly introduced hits.
			List<ImageHitBase> regroupedItems = groups.SelectMany(g => this.MergeMetaGroups(g, regroupedItemsHashSet)).ToList();
			ImageHitBase[] regroupedRemainder = regroupedItemsHashSet.ToArray();
			List<ImageHitBase> newlyIntroducedItems = new List<ImageHitBase>(regroupedItems.Count + regroupedRemainder.Length);
			foreach (ImageHitBase ihb in regroupedItems.Concat(regroupedRemainder)) {
				// HashSet.Add returns false for a hit already tracked, so each hit raises the
				// count at most once.
				if (!this.uniqueImageHits.Add(ihb)) {
					continue;
				}
				newlyIntroducedItems.Add(ihb);
				this.flattenedUniqueHitsCount++;
			}
		}

		/// <summary>
		/// Rebuilds the count from scratch as the sum of every meta group's list size.
		/// </summary>
		internal void RecalcFlattenedUniqueHitsCount() {
			this.flattenedUniqueHitsCount = 0;
			foreach (ImageMetaGroup img in this.metaGroups) {
				this.flattenedUniqueHitsCount += img.InternalList.Count;
			}
		}

		internal List<ImageHitBase> MergeMetaGroups(ImageGroup @group, [CanBeNull] HashSet<ImageHitBase> regroupedItems) {
			List<ImageHitBase> uniqueMetaHits = new List<ImageHitBase>(@group.InternalList.Count);
			List<ImageHitBase> newUniqueHitsSink = new List<ImageHitBase>(@group.InternalList.Count);
			if (this.uniqueImageHitsDict == null) {
				return newUniqueHitsSink;
			}
			foreach (ImageHitBase groupHit in @group.Items) {
				ImageHitBase metaHit;
				object uniqueKeyObj;
				if (!this.uniqueImageHitsDict.TryGetValue(uniqueKeyObj = groupHit.UniqueKeyForDictionary, out metaHit)) {
					metaHit = groupHit;
					this.uniqueImageHitsDict.Add(uniqueKeyObj, groupHit);
					newUniqueHitsSink.Add(metaHit);
				}
				uniqueMetaHits.Add(metaHit);
				groupHit.UniqueMetaHit = metaHit;
			}

			if (this.metaGroups == null) {
				return newUniqueHitsSink;
			}

			// The lowest-numbered meta group wins, so the target's own number never changes when
			// the others are removed.
			ImageMetaGroup metaGroup = uniqueMetaHits.Select(ih => ih.MetaGroup).NonNull().OrderBy(mg => mg.GroupNumber).FirstOrDefault();
			bool isNewMetaGroup = metaGroup == null;

			// ReSharper disable once PossibleNullReferenceException
			bool changedAnything = false;
			if (isNewMetaGroup) {
				// New groups are numbered Count + 1, which keeps numbers matching list positions
				// from 1 upward.
				metaGroup = new ImageMetaGroup(@group.InternalList.Count, this.metaGroups.Count + 1, this.Owner);
				this.metaGroups.Add(metaGroup);
				this.metaGroupCount++;
				this.OnPropertyChanged(MetaGroupCountExpression);
			} else {
				List<ImageMetaGroup> otherMetaGroups = uniqueMetaHits.Select(ih => ih.MetaGroup).NonNull().Where(mg => mg != metaGroup).Distinct().ToList();

				lock (metaGroup.InternalList) {
					// Absorbing in descending order means removing a group only renumbers groups
					// above it, so the numbers of others still pending stay valid.
					foreach (ImageMetaGroup otherGroup in otherMetaGroups.OrderByDescending(img => img.GroupNumber)) {
						lock (otherGroup.InternalList) {
							foreach (ImageHitBase otherHit in otherGroup.InternalList.ToArray()) {
								otherHit.MetaGroup = metaGroup;
								changedAnything = true;
								regroupedItems?.Add(otherHit);
							}
						}

						int oldGroupNumber = otherGroup.GroupNumber;
						otherGroup.FlagEmpty();
						this.metaGroups.Remove(otherGroup);
						logger.Info("merged metagroup #" + oldGroupNumber + " entirely into #" + metaGroup.GroupNumber + " (triggered by flat group #" + @group.GroupNumber + ")");

						// Walks backwards from the highest group and stops at the first one
						// numbered at or below the removed one; for groups 1 to 5 with 4 and then
						// 2 absorbed into 1, 5 becomes 4, then 3 and 4 become 2 and 3.
						foreach (ImageMetaGroup successor in this.metaGroups.AsEnumerable().Reverse()) {
							if (successor.GroupNumber <= oldGroupNumber) {
								break;
							}
							successor.GroupNumber--;
						}
					}
				}
				if (otherMetaGroups.Count > 0) {
					this.metaGroupCount -= otherMetaGroups.Count;
					this.OnPropertyChanged(MetaGroupCountExpression);
				}
			}


			// in either cases, we must make sure that all hits are in the right meta group
			lock (metaGroup.InternalList) {
				// Runs for both new and existing targets, so hits that had no meta group are
				// attached as well.
				foreach (ImageHitBase groupHit in uniqueMetaHits) {
					groupHit.MetaGroup = metaGroup;
					changedAnything = true;

					// Only a newly created group gets its primary file assigned, and only when it
					// holds exactly one entry.
					if (isNewMetaGroup && metaGroup.InternalList.Count == 1) {
						metaGroup.EnsurePrimaryFileAssigned(false);
					}
				}
			}

			// An existing group whose membership was touched is invalidated so its all-files-gone
			// state is evaluated again.
			if (changedAnything && !isNewMetaGroup) {
				// invalidate if anything changed, even when A set had intersection with another meta group and discarded all or some of them and there's 
				// only one item remaining to force reevaluation:
				metaGroup.InvalidateAllFilesAreGone();
			}
			return newUniqueHitsSink;
		}
	}
}
