/*
 * Base for result generators: the constructor links the generator to its search by setting
 * target.ResultGenerator, so target must not be null, and it records whether the optional stored
 * search was already running. AppState, CancelToken and InstanceNumber are all read through the
 * target search. The generic subclass adds Target, a typed view of the same search.
 */
using System;
using System.Text;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Storage;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	/// <summary>
	/// Base class of all generators that produce the results of a search.
	/// </summary>
	[CLSCompliant(false)]
	public abstract class ResultGenerator : PureNotifyPropertyChangedBase
	{
		protected ResultGenerator(SearchBase target, StoredSearchBase storage)
		{
			TargetBase = target;
			StorageBase = storage;
			// Snapshot taken once at construction; a null storage gives false.
			StorageWasActiveOnStart = storage?.IsRunning ?? false;
			target.ResultGenerator = this;
		}

		public abstract string StoreDescription { get; }

		public abstract bool CanPause { get; }

		public virtual bool IsLiveView => true;

		public StoredSearchBase StorageBase { get; }

		public bool StorageWasActiveOnStart { get; }

		public int InstanceNumber => TargetBase.InstanceNumber;

		public SearchBase TargetBase { get; }

		public AppState AppState => TargetBase.AppState;

		public CancellationToken CancelToken => TargetBase.CancelToken;

		/// <summary>
		/// Adds relevant information to the specified <see cref="System.Text.StringBuilder" />,
		/// which is used to track usage statistics of the current assembly (anonymously).
		/// </summary>
		/// <param name="sb">The <see cref="System.Text.StringBuilder" /> to use.</param>
		protected internal abstract void AddUsageStatisticsStartInfo(StringBuilder sb);
	}

	/// <summary>
	/// Base class of generators that produce the results of a particular search type.
	/// </summary>
	/// <typeparam name="T">The type of search.</typeparam>
	[CLSCompliant(false)]
	public abstract class ResultGenerator<T> : ResultGenerator
		where T : SearchBase
	{
		protected ResultGenerator(T target, StoredSearchBase storage)
			: base(target, storage)
		{
		}

		/// <summary>
		/// The cast cannot fail, because the constructor accepts only a T.
		/// </summary>
		public T Target => (T)TargetBase;
	}
}
