/*
 * Limits each slot's comparisons to repository slots whose aspect ratio lies within Tolerance of
 * its own. OptimizeQueryOrder builds the slot query from spread and the rotation flag.
 * GetInnerLoop then walks the prepared repository slots with a forward-only skip counter kept
 * across calls. The settings are serialized data members that raise change notifications.
 * AdaptToOptions turns rotation handling off when the compare options allow 90 or 270 degree
 * rotations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.CorePatterns;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using File = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
	[DataContract(Namespace = "http://schemas.solrinix.example/doublepics")]
	[Export(typeof(IImageSearchQueryOptimizer))]
	public partial class AspectRatioQueryOptimizer : PureNotifyPropertyChangedBase, IImageSearchQueryOptimizerAdaptingToOptions
	{
		private static readonly PropCache<AspectRatioQueryOptimizer, Int32> ToleranceProp = Prop<AspectRatioQueryOptimizer, int>(() => arqo => arqo.Tolerance);
		private static readonly PropCache<AspectRatioQueryOptimizer, Int32> SpreadProp = Prop<AspectRatioQueryOptimizer, int>(() => arqo => arqo.Spread);
		private static readonly PropCache<AspectRatioQueryOptimizer, Int32> EffectiveSpreadProp = Prop<AspectRatioQueryOptimizer, Int32>(() => arqo => arqo.EffectiveSpread);
		private static readonly PropCache<AspectRatioQueryOptimizer, Boolean> RespectRotationProp = Prop<AspectRatioQueryOptimizer, Boolean>(() => arqo => arqo.RespectRotation);
		private static readonly PropCache<AspectRatioQueryOptimizer, Boolean> CanRespectRotationProp = Prop<AspectRatioQueryOptimizer, Boolean>(() => arqo => arqo.CanRespectRotation);
		/// <summary>
		/// Starts true, so RespectRotation follows the stored flag until AdaptToOptions blocks it.
		/// </summary>
		private bool canRespectRotation = true;
		/// <summary>
		/// Index of the first repository slot still worth comparing; it is only ever incremented
		/// here and carries over between GetInnerLoop calls.
		/// </summary>
		private int repoSkip;
		private Boolean respectRotation;
		private Int32 spread;
		private Int32 tolerance;

		public AspectRatioQueryOptimizer()
		{
			Tolerance = 1;
			Spread = 125;
			RespectRotation = true;
		}

		[DataMember]
		public int Tolerance
		{
			get
			{
				return tolerance;
			}
			set
			{
				this.ChangeAndNotify(ref tolerance, value, ToleranceProp, true);
			}
		}

		[DataMember]
		public int Spread
		{
			get
			{
				return spread;
			}
			set
			{
				if (this.ChangeAndNotify(ref spread, value, SpreadProp, true))
					this.OnPropertyChanged(EffectiveSpreadProp);
			}
		}

		[DataMember]
		public Boolean RespectRotation
		{
			get
			{
				// Reads false while CanRespectRotation is false, but the stored flag is kept and
				// takes effect again once rotation is allowed.
				return respectRotation && CanRespectRotation;
			}
			set
			{
				if(this.ChangeAndNotify(ref respectRotation, value, RespectRotationProp, true))
					this.OnPropertyChanged(EffectiveSpreadProp);

			}
		}

		/// <summary>
		/// For example, Spread 125 gives 250 with rotation respected and 125 without.
		/// </summary>
		public int EffectiveSpread => Spread * (RespectRotation ? 2 : 1);

		[DataMember]
		public Boolean CanRespectRotation
		{
			get
			{
				return canRespectRotation;
			}
			 private set
			 {
				 if (!this.ChangeAndNotify(ref canRespectRotation, value, CanRespectRotationProp, true))
					 return;
				 // RespectRotation and EffectiveSpread both depend on this flag, so both notify
				 // too.
				 this.OnPropertyChanged(RespectRotationProp);
				 this.OnPropertyChanged(EffectiveSpreadProp);
			 }
		}

		#region Implementation of IImageSearchQueryOptimizer

		public string DisplayName => Message.SearchOptimizerTolerance.Translate();

		OptimizerRepoMode IImageSearchQueryOptimizer.RepoMode => OptimizerRepoMode.Normal;

		bool IImageSearchQueryOptimizer.ScanAndRepoUseSameList { set{} }

		bool IImageSearchQueryOptimizer.ImagesCanOccurInMultipleGroups => true;

		public string ShortStringRepresentation => $"T:{Tolerance} S:{Spread} RR:{(RespectRotation ? "☑" : "☐")}";

		void IImageSearchQueryOptimizerAdaptingToOptions.AdaptToOptions(CompareOptionsBase options)
		{
			var sqOptions = options as SquarePatternCompareOptions;
			// True when either the Rot90 or the Rot270 flag is set; options that are not square
			// compare options never block rotation.
			var optionsWouldBlockRespectRotation = sqOptions != null && (sqOptions.Orientations & (SquaresOrientation.Rot90 | SquaresOrientation.Rot270)) != 0;

			CanRespectRotation = !optionsWouldBlockRespectRotation;
		}

		Expression<Func<File, bool>> IFileSearchFilter.BuildFileFilter()
		{
			return null;
		}

		Expression<Func<ImageSlot, bool>> IImageSearchFilter.BuildImageFilter()
		{
			return null;
		}

		IEnumerable<TinySlotInfo> IImageSearchQueryOptimizer.OptimizeQueryOrder(
			IQueryable<ImageSlot> input,
			bool isRepoScope,
			IPatternHandler patternHandler,
			CancellationToken cancelToken,
			Action<int> informativeProgressUpdater)
		{
			// Reads the raw fields, so the stored respectRotation is passed even while
			// CanRespectRotation is false.
			return SlotInfoWithAspectratio.CreateQuery(input, spread, respectRotation)
				.AsCancellable(cancelToken, 1000, informativeProgressUpdater);
		}

		System.Collections.Generic.IEnumerable<RepoLoopItem> IImageSearchQueryOptimizer.GetInnerLoop(TinySlotInfo slotOuter, RepoLoopItem[] preparedRepoSlots, int ctr)
		{
			// The cast requires the outer slot to come from CreateQuery; any other TinySlotInfo
			// throws InvalidCastException.
			var aspectRatio = ((SlotInfoWithAspectratio) slotOuter).AspectRatio;
			var aspectRatioLowerLimit = aspectRatio - Tolerance;
			// Because repoSkip never moves back, this assumes the repository slots are sorted by
			// ascending aspect ratio and outer slots arrive in non-decreasing ratio. For example,
			// ratio 1.5 with Tolerance 1 skips everything below 0.5.
			while (RepoSkipNeedsIncrease(aspectRatioLowerLimit, preparedRepoSlots))
			{
				repoSkip++;
			}
			var aspectRatioLimit = aspectRatio + Tolerance;
			// The window is inclusive at both ends and is evaluated lazily; TakeWhile stops at the
			// first slot above the limit, for example 2.5.
			return preparedRepoSlots
					.Skip(repoSkip)
					.TakeWhile(rli => InnerLoopTakeWhilePredicate(rli, aspectRatioLimit))
					;
		}

		void IImageSearchQueryOptimizer.NotifySearchCompleted()
		{
		}

		bool IImageSearchQueryOptimizer.Supports(IPatternHandler patternHandler)
		{
			return true;
		}

		private static bool InnerLoopTakeWhilePredicate(RepoLoopItem repoLoopItem, double aspectRatioLimit)
		{
			return repoLoopItem.GetRepoSlot<SlotInfoWithAspectratio>().AspectRatio <= aspectRatioLimit;
		}

		private bool RepoSkipNeedsIncrease(double aspectRatioMinimum, RepoLoopItem[] preparedRepoSlots)
		{
			// Stops the loop once every repository slot has been skipped; Skip then yields an
			// empty sequence.
			if (repoSkip >= preparedRepoSlots.Length)
				return false;
			return preparedRepoSlots[repoSkip].GetRepoSlot<SlotInfoWithAspectratio>().AspectRatio < aspectRatioMinimum;
		}
		#endregion

		private sealed partial class SlotInfoWithAspectratio : TinySlotInfo
		{
			public double AspectRatio { get; set; }
		}
	}

}
