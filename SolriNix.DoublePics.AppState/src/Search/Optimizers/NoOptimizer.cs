/*
 * Neutral search optimizer: it adds no file or image filter, since both builders return null, and
 * it accepts every pattern handler. It does nothing when a search completes. The constructor is
 * private, so the shared Singleton instance is the only one.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using File = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
	[DataContract]
	public sealed partial class NoOptimizer : IImageSearchQueryOptimizer
	{
		internal static readonly IImageSearchQueryOptimizer Singleton=new NoOptimizer();
		private NoOptimizer()
		{
		}

		public string DisplayName => Message.SearchOptimizerNone.Translate();
		public string ShortStringRepresentation => "-";

		Expression<Func<File, bool>> IFileSearchFilter.BuildFileFilter()
		{
			return null;
		}

		Expression<Func<ImageSlot, bool>> IImageSearchFilter.BuildImageFilter()
		{
			return null;
		}

		void IImageSearchQueryOptimizer.NotifySearchCompleted()
		{
		}

		bool IImageSearchQueryOptimizer.Supports(IPatternHandler patternHandler)
		{
			return true;
		}
	}
}
