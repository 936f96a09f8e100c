/*
 * Base for similarity-search generators: concrete subclasses supply CurrentOptions and build the
 * groups in GenerateGroups. It writes the chosen pattern and query optimizer into usage
 * statistics. CheckForFalsePositives narrows the database's files by a filter from the caller and
 * by the optimizer's filter before handing the query to StoreQueries. The generic subclass exposes
 * the stored search as its concrete storage type.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using NLog;

namespace SolriNix.DoublePics.AppState.Search.ResultGenerators
{
	/// <summary>
	/// Performs a similarity search in a partial implementation-dependent way.
	/// </summary>
	[CLSCompliant(false)]
	public abstract class ImageSearchResultGenerator : ResultGenerator<ImageBasedSearch>
	{
		protected ImageSearchResultGenerator(ImageBasedSearch target, StoredSearchBase storage)
			: base(target, storage)
		{
		}

		public abstract StoredOptions CurrentOptions { get; }

		/// <summary>
		/// Generates the actual groups.
		/// </summary>
		public abstract void GenerateGroups();

		/// <summary>
		/// Adds relevant information to the specified <see cref="System.Text.StringBuilder" />,
		/// which is used to track usage statistics of the current assembly (anonymously).
		/// </summary>
		/// <param name="sb">The <see cref="System.Text.StringBuilder" /> to use.</param>
		protected internal override void AddUsageStatisticsStartInfo(StringBuilder sb)
		{
			// Without a pattern nothing is appended at all, not even the optimizer line.
			var pattern = CurrentOptions.Pattern;
			if(pattern == null)
				return;


			// Appends a line break and then 'P-<handler type name>: [<options text>]'.
			sb.AppendLine();
			sb.Append("P-");
			sb.Append(pattern.PatternHandlerBase.GetType().Name);
			sb.Append(": [");
			sb.Append(pattern.Options.ShortStringRepresentation);
			sb.Append(']');

			var queryOptimizer = pattern.SelectedQueryOptimizer;
			// Compared by reference with the singleton, so the 'QO-' line is left out when no
			// optimizer is selected.
			if(queryOptimizer == NoOptimizer.Singleton)
				return;

			sb.AppendLine();
			sb.Append("QO-");
			sb.Append(queryOptimizer.GetType().Name);
			sb.Append(": [");
			sb.Append(queryOptimizer.ShortStringRepresentation);
			sb.Append(']');
		}

		protected bool CheckForFalsePositives(DoublePicsEntities context,
			Func<DoublePicsEntities, Expression<Func<File, bool>>> fileFilterProvider)
		{
			var filter = fileFilterProvider(context);

			var backbone =
				context.Files.Where(filter);

			// When there is no optimizer, or it returns no filter, only the caller's filter
			// applies; the Where calls only compose the query, and nothing runs against the
			// database until StoreQueries uses it.
			var optimizerFilter = CurrentOptions.Optimizer?.BuildFileFilter();
			if(optimizerFilter != null)
				backbone = backbone.Where(optimizerFilter);

			return StoreQueries.CheckForFalsePositives(backbone);
		}
	}

	/// <summary>
	/// Performs a similarity search whose results are kept in a storage of a particular type.
	/// </summary>
	/// <typeparam name="TStorage">The type of the storage.</typeparam>
	[CLSCompliant(false)]
	public abstract class ImageSearchResultGenerator<TStorage> : ImageSearchResultGenerator
		where TStorage : StoredSearchBase
	{
		protected ImageSearchResultGenerator(ImageBasedSearch target, TStorage storage)
			: base(target, storage)
		{
		}

		public TStorage Storage => (TStorage)StorageBase;
	}
}
