/*
 * Extends the optimizer contract with a bindable view model, a selection-change event and help
 * context. An implementation is prepared either for a fresh run, from scan and repository slot
 * lists plus compare options, or for loading a stored search, and can attach hooks to a hit list
 * controller.
 */
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    [CLSCompliant(false)]
    public interface IAdvancedImageSearchQueryOptimizer : IImageSearchQueryOptimizer, IHelpContextProvider
    {
        event GenericObjectEventHandler<object> ViewModelSelectionChanged;
        INotifyPropertyChanged ViewModel { get; }

        void TrackSequentialGroups(ICollection<ImageGroup> groups);

        void PrepareForRun(List<TinySlotInfo> scanSlots, List<TinySlotInfo> repoSlots, CompareOptionsBase options, ImageBasedSearch controller);

        void PrepareForLoadingStoredResult(ImageSearch search, ImageBasedSearch controller);

        void EstablishHooks(IHitlistController controller);
    }
}
