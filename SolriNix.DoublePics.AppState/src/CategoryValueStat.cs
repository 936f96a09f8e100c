/*
 * Keeps observable statistics for one category value: usage, history and folder counts, each null
 * until first tracked, and a flag marking them as outdated. The counts change only through signed
 * increments, a reset or a copy from another instance. Equality and hashing depend only on the
 * target value, so two instances for the same value compare equal.
 */
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.AppState
{
	public class CategoryValueStat : PureNotifyPropertyChangedBase
	{
		readonly internal static PropCache<CategoryValueStat, int?> UsageCountProp = Prop<CategoryValueStat, int?>(() => cvs => cvs.UsageCount);
		readonly static PropCache<CategoryValueStat, int?> HistoryCountProp = Prop<CategoryValueStat, int?>(() => cvs => cvs.HistoryCount);
		readonly static PropCache<CategoryValueStat, int?> FolderCountProp = Prop<CategoryValueStat, int?>(() => cvs => cvs.FolderCount);
		readonly static PropCache<CategoryValueStat, bool> StatisticsAreOutdatedProp = Prop<CategoryValueStat, bool>(() => cvs => cvs.StatisticsAreOutdated);

		internal CategoryValueStat(CategoryValue target, CategoryInfo parent)
		{
			this.Target = target;

			// Only remote integration categories whose value has a non-empty XmlId get a path; for
			// all others IntegrationPath stays null.
			if (parent.IsRemoteIntegrationCategory && !string.IsNullOrEmpty(target.XmlId))
				this.IntegrationPath = parent.CategoryController.AppState.ServerConnection.GetIntegrationPointPath(target.XmlId);
		}

		public CategoryValue Target { get; }
		public string IntegrationPath { get; }

		int? usageCount;
		public int? UsageCount
		{
			get => this.usageCount;
			private set => this.ChangeAndNotify(ref this.usageCount, value, UsageCountProp);
		}

		int? historyCount;
		public int? HistoryCount
		{
			get => this.historyCount;
			private set => this.ChangeAndNotify(ref this.historyCount, value, HistoryCountProp);
		}

		int? folderCount;
		public int? FolderCount
		{
			get => this.folderCount;
			private set => this.ChangeAndNotify(ref this.folderCount, value, FolderCountProp);
		}

		bool statisticsAreOutdated;
		public bool StatisticsAreOutdated
		{
			get => this.statisticsAreOutdated;
			internal set => this.ChangeAndNotify(ref this.statisticsAreOutdated, value, StatisticsAreOutdatedProp);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The exact type check keeps an instance of a derived type from comparing equal to
			// this one.
			if (obj.GetType() != this.GetType()) return false;
			return Equals((CategoryValueStat)obj);
		}

		public override int GetHashCode()
		{
			return (this.Target?.GetHashCode() ?? 0);
		}

		/// <summary>
		/// A null count counts as zero, so a first call with diff 2 sets the count to 2, and a
		/// later call with -1 lowers it to 1.
		/// </summary>
		internal void TrackUsageCount(int diff)
		{
			this.UsageCount = this.usageCount.GetValueOrDefault() + diff;
		}
		internal void TrackHistoryCount(int diff)
		{
			this.HistoryCount = this.historyCount.GetValueOrDefault() + diff;
		}
		internal void TrackFolderCount(int diff)
		{
			this.FolderCount = this.folderCount.GetValueOrDefault() + diff;
		}
		/// <summary>
		/// Puts every count back to null, meaning not yet counted, and lowers the outdated flag.
		/// </summary>
		internal void ResetStatistics()
		{
			this.UsageCount = null;
			this.HistoryCount = null;
			this.FolderCount = null;
			this.StatisticsAreOutdated = false;
		}

		/// <summary>
		/// Writes the backing fields directly, so no property change notifications are raised for
		/// the copied values.
		/// </summary>
		internal void CloneStatisticsFrom(CategoryValueStat oldValue)
		{
			this.usageCount = oldValue.usageCount;
			this.historyCount = oldValue.historyCount;
			this.folderCount = oldValue.folderCount;
			this.statisticsAreOutdated = oldValue.statisticsAreOutdated;
		}

		protected bool Equals(CategoryValueStat other)
		{
			return Equals(this.Target, other.Target);
		}
	}
}
