/*
 * Gives typed access to one pattern handler, with its options type and slot type, while callers
 * that hold only the non-generic base use the overridden members. The options are created by the
 * handler at construction and are serialised as a data member. If the host offers an optimizer
 * implementing IDefaultImageSearchQueryOptimizer closed over the handler's runtime type, that
 * optimizer is fixed and is the only valid choice. Otherwise the list starts with NoOptimizer and
 * includes the host's optimizers only when the feature is enabled. Comparisons and query
 * optimisation are passed to the handler together with the stored options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.AppState.Search
{
    /// <summary>
    /// All operations specific to a certain compare type require that
    /// compare type, this generic class will provide a type safe interface
    /// into the pattern handler without the need to convert strong types for
    /// the options and slot handlers
    /// </summary>
    [CLSCompliant(false)]
    [DataContract]
    public sealed partial class GenericPatternController<TOptions,TSlot>: GenericPatternController
        where TOptions : CompareOptionsBase, IApplyDataMemberValues<TOptions>, IHelpContextProvider
        where TSlot : ISlotBasedMemoryAccessor
    {
        private IPatternHandler<TOptions, TSlot> patternHandler;
        private TOptions options;
        /// <summary>
        /// Set only on clones made for an independent run, and only when the clone's selected
        /// optimizer is hits-only.
        /// </summary>
        private bool canSkipCompare;

        public GenericPatternController(IPatternHandler<TOptions,TSlot> patternHandler)
        {
            Logger.Debug("ctor, handler: " + patternHandler);
            this.patternHandler = patternHandler;
            // Asking the handler for its options ensures they match the TOptions that this
            // handler's Compare expects.
            this.Options = patternHandler.CreateOptions();
        }

        [DataMember(Order = 1)]
        public TOptions Options
        {
            get { return this.options; }
            private set { this.options = value; }
        }

        public override IImageSearchQueryOptimizer FixedDefaultQueryOptimizer
        {
            get
            {
                // Closed over the handler's runtime type, so a handler of class X looks for
                // IDefaultImageSearchQueryOptimizer<X>; the result is null when there is no host
                // or no match, and SingleOrDefault throws if two optimizers match.
                var desiredOptimizerType = typeof(IDefaultImageSearchQueryOptimizer<>).MakeGenericType(this.patternHandler.GetType());
                var op = this.Host?.GetOptimizersForPattern(this);
                return op?.SingleOrDefault(desiredOptimizerType.IsInstanceOfType);
            }
        }
        public override IEnumerable<IImageSearchQueryOptimizer> ValidOptimizers
        {
            get
            {
                // Without a host, there are no optimizers to offer, not even NoOptimizer.
                if (this.Host == null)
                    return IEnumerableHelper<IImageSearchQueryOptimizer>.EmptyList;

                var desiredOptimizerType = typeof(IDefaultImageSearchQueryOptimizer<>).MakeGenericType(this.patternHandler.GetType());
                var optimizers = this.Host.GetOptimizersForPattern(this).ToList();
                var single = optimizers.SingleOrDefault(desiredOptimizerType.IsInstanceOfType);
                // A matching default optimizer becomes the only choice, and the feature flag does
                // not apply to it.
                if (single != null)
                    return new[] { single };
                // Example: the host returns A and B and neither is a default, so the result is
                // [NoOptimizer] with the feature off and [NoOptimizer, A, B] with it on.
                if (!this.Host.AppState.FeatureSet.FeatureImageSearchOptimizers)
                    optimizers.Clear();
                optimizers.Insert(0, NoOptimizer.Singleton);
                return optimizers;
            }
        }

        public override string HelpContextId
        {
            get { return this.options.HelpContextId; }
        }

        public IPatternHandler<TOptions, TSlot> PatternHandler
        {
            get { return this.patternHandler; }
        }

        public override IPatternHandler PatternHandlerBase
        {
            get { return this.patternHandler; }
        }

        public override ISlotBasedMemoryAccessor GetLockedSlotHandle(long? slot)
        {
            return this.patternHandler.GetLockedSlotHandle(slot);
        }

        public bool CompareTwoSlots(TSlot scanSlotHandle, TSlot repoSlotHandle, out int totalDifference, out ImageOrientation orientation)
        {
            // Compares with this controller's options and returns the handler's verdict together
            // with its total difference and orientation.
            return this.patternHandler.Compare(scanSlotHandle, repoSlotHandle, this.options, out totalDifference, out orientation);
        }

        public override IEnumerable<TinySlotInfo> ApplyQueryOptimizer(IQueryable<ImageSlot> input, bool isRepoScope, CancellationToken cancelToken, System.Action<int> informativeProgressUpdater)
        {
            // Uses whichever optimizer the base has selected and passes it this handler, so the
            // optimizer can order the slots to suit it.
            return this.SelectedQueryOptimizer.OptimizeQueryOrder(input, isRepoScope, this.patternHandler, cancelToken, informativeProgressUpdater);
        }

        internal override bool IsValidFor(IImageSearchQueryOptimizer optimizer)
        {
            return optimizer.Supports(this.patternHandler);
        }

        internal override GenericPatternController CreateCloneForIndependentSearchRun()
        {
            // patternHandler has no DataMember attribute, so the clone has it assigned here rather
            // than taking it from the base.
            var clone = (GenericPatternController<TOptions, TSlot>) base.CreateCloneForIndependentSearchRun();
            clone.patternHandler = this.patternHandler;
            // Decided from the clone's own selected optimizer once the clone exists.
            clone.canSkipCompare = clone.SelectedQueryOptimizer is IHitsOnlyImageSearchQueryOptimizer;
            return clone;
        }

        /// <summary>
        /// Gives the base class the options as CompareOptionsBase without knowing TOptions.
        /// </summary>
        protected override CompareOptionsBase GetOptions()
        {
            return this.options;
        }
    }
}
