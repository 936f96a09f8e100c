/*
 * Binds one stored pattern to a comparison handler chosen at runtime and to a query optimizer, and
 * keeps that optimizer in step with the compare options. Create asks the connection for the
 * pattern's handler, finds the single closed IPatternHandler<,> it implements and instantiates the
 * matching GenericPatternController<,> with it, then sets Pattern, Host and the default optimizer
 * in that order. Setting Host subscribes to option changes and to selection changes on the host.
 * Options reach an adapting optimizer only while this instance is the host's selected pattern.
 * Independent runs get a clone made by a serialization round trip of the data-member state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.CorePatterns.Storage;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using NLog;
using SolriNix.DoublePics.Core;

namespace SolriNix.DoublePics.AppState.Search
{
    /// <summary>
    /// Encapsulates all knowledge about a single pattern in conjunction with a single query optimizer (if search is image-based) and all policies which processing steps should be skipped.
    /// Takes some responsibilities also provided by <see cref="PatternHandlerBase"/>.
    /// </summary>
    [DataContract]
    [CLSCompliant(false)]
    public abstract class GenericPatternController : PureNotifyPropertyChangedBase, IHelpContextProvider
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// May hold null; the property getter then returns NoOptimizer.Singleton, so readers never
        /// see null.
        /// </summary>
        private IImageSearchQueryOptimizer selectedQueryOptimizer;
        private bool isDetailsExpanderExpanded;
        private ImageBasedSearchSetup host;

        public abstract IEnumerable<IImageSearchQueryOptimizer> ValidOptimizers { get; }
        public abstract IImageSearchQueryOptimizer FixedDefaultQueryOptimizer { get; }

        /// <summary>
        /// A new DirectCommand is built on every read of the property.
        /// </summary>
        public ICommand PreloadPatternDataCommand => new DirectCommand(ExecutePreloadPatternData, CanExecutePreloadPatternData);

        public Guid PatternGuid => Pattern.UniqueId;
        public abstract string HelpContextId { get; }
        public abstract IPatternHandler PatternHandlerBase { get; }
        /// <summary>
        /// Resolved through GetOptions on every read, so the subscription in the Host setter
        /// attaches to whatever instance GetOptions returns at that moment.
        /// </summary>
        public CompareOptionsBase Options => GetOptions();

        public Pattern Pattern { get; private set; }


        public ImageBasedSearchSetup Host
        {
            get => host;
            // The setter subscribes to the options and to the host if any, then adapts once; Create
            // assigns it exactly once per instance.
            private set
            {
                host = value;
                Options.PropertyChanged += (sender, args) => NotifyOptimizerWithChangedOptions();
                if (host != null)
                host.PropertyChanged += (sender, args) =>
                    {
                        // Only a change of the selected pattern matters here, because adaptation
                        // is gated on this instance being the selected one.
                        if (args.PropertyName == nameof(ImageBasedSearchSetup.SelectedPattern))
                            NotifyOptimizerWithChangedOptions();
                    };
                // The immediate call lets a controller that is already selected adapt without
                // waiting for an event.
                NotifyOptimizerWithChangedOptions();
            }
        }

        /// <summary>
        /// As a data member this is part of the state copied by CreateCloneForIndependentSearchRun.
        /// </summary>
        [DataMember(Order = 0)]
        public IImageSearchQueryOptimizer SelectedQueryOptimizer
        {
            get => selectedQueryOptimizer ?? NoOptimizer.Singleton;
            set
            {
                // ChangeAndNotify returns false when the value is unchanged; then the host is not
                // told and no re-adaptation happens.
                if (!this.ChangeAndNotify(ref selectedQueryOptimizer, value, gpcb => gpcb.SelectedQueryOptimizer))
                    return;
                Host?.NotifyPatternChangedOptimizer(this);
                NotifyOptimizerWithChangedOptions();
            }
        }

        void ExecutePreloadPatternData(object obj)
        {
            // The progress callback is handed to the handler so it can report progress and be
            // cancelled; the pattern description is the caption.
            Host.AppState.UserFeedback.RunWithProgress(pcb =>
                {
                    pcb.SetProgressText("This function makes most sense with real HDDs (not SSDs) where the *.dpdat files have been defragmented and when the search mode includes 90° rotations.\r\n\r\nYou can cancel this operation at any time without any side effects.");
                    PatternHandlerBase.PreloadPatternData(pcb);
                }, Pattern.Description);
        }

        /// <summary>
        /// The preload command is enabled only once a handler is present.
        /// </summary>
        bool CanExecutePreloadPatternData(object obj) => PatternHandlerBase != null;
        ///<summary>
        /// Factory method Create which sets SelectedQueryOptimizer to recommended default
        /// </summary>
        public static GenericPatternController Create(Pattern pattern, AppState appstate, [CanBeNull] ImageBasedSearchSetup host)
        {
            var patternInfo = appstate.Connection.GetPatternInfo(pattern);
            var genTypDef = typeof(IPatternHandler<,>);
            // Single throws unless exactly one closed IPatternHandler<,> is implemented; a handler
            // implementing IPatternHandler<A,B> yields the arguments A and B, so
            // GenericPatternController<A,B> is built below.
            var genericArgs = patternInfo.Handler.GetType().GetInterfaces()
                        .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == genTypDef)
                        .Select(i => i.GetGenericArguments()).Single();
            genTypDef = typeof(GenericPatternController<,>);
            // The handler is passed as the only constructor argument of the concrete generic type.
            var result = (GenericPatternController)Activator.CreateInstance(genTypDef.MakeGenericType(genericArgs), patternInfo.Handler);
            result.Pattern = pattern;
            // Pattern is assigned first because the Host setter reads Options and may adapt the
            // optimizer right away.
            result.Host = host;
            // Assigned last so the setter can reach the now attached host and the freshly set
            // options.
            result.SelectedQueryOptimizer = result.FixedDefaultQueryOptimizer;
            return result;
        }

        internal virtual GenericPatternController CreateCloneForIndependentSearchRun()
        {
            if (Host is null)
                throw new InvalidOperationException(@"Can only create clone when connected to setup host!");

            // NetDataContractSerializer records the concrete type, so ReadObject recreates the
            // same generic subclass rather than the abstract base.
            var serializer = new NetDataContractSerializer();
            var document = new XDocument();
            using (var wr = document.CreateWriter())
                serializer.WriteObject(wr, this);
            GenericPatternController result;
            using (var rd = document.CreateReader())
                result = (GenericPatternController)serializer.ReadObject(rd);
            // fill in fields with data which should
            // not be copied:
            result.Pattern = this.Pattern;

            return result;
        }

        protected abstract CompareOptionsBase GetOptions();
        public abstract ISlotBasedMemoryAccessor GetLockedSlotHandle(long? slot = null);
        public abstract bool CompareTwoSlots(ISlotBasedMemoryAccessor scanSlotHandle, long repoSlot, ISlotBasedMemoryAccessor repoSlotHandle, out int totalDifference, out ImageOrientation orientation, ref int counter);
        public abstract IEnumerable<TinySlotInfo> ApplyQueryOptimizer(IQueryable<ImageSlot> input, bool isRepoScope, System.Threading.CancellationToken cancelToken, Action<int> informativeProgressUpdater);
        internal abstract bool IsValidFor(IImageSearchQueryOptimizer optimizer);

        void NotifyOptimizerWithChangedOptions()
        {
            // Reference equality: clones, unselected controllers and a controller without a host
            // all return here.
            if (!ReferenceEquals(host?.SelectedPattern, this))
                return;
            // Optimizers that do not implement the adapting interface never see option changes.
            if (SelectedQueryOptimizer is IImageSearchQueryOptimizerAdaptingToOptions adapting)
                adapting.AdaptToOptions(Options);
        }
    }
}
