/*
 * Drives the result view of a duplicate-image search and sits between the search provider's group
 * lists and the bound list controls. Each group list (sequential or consolidated) is reached
 * through its WPF default collection view. Those views hold the current position that the
 * hit-stepping commands move, and their sorted order is what the flagging, copy and report
 * commands read. Selecting an image group wraps it in an ImageGroupWrapper, which is tracked
 * weakly so that a sort-order change can be pushed to every wrapper still alive. Listeners raise
 * ListBoxesShouldSynchronize to line their selection up after navigation or re-sorting. CleanUp
 * must run when the view is discarded, so that events are detached and wrappers are released.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Linq.Fluent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using JetBrains.Annotations;
using SolriNix.DoublePics.AppState.FolderContentSearch;
using SolriNix.DoublePics.AppState.ImagesByNameSearch;
using SolriNix.DoublePics.AppState.UserFeedback;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.ForensicReports;
using SolriNix.DoublePics.ForensicReports.HitList;
using SolriNix.WPF.Controls;
using NLog;
using SolriNix.Common;
using static SolriNix.DoublePics.AppState.UserFeedback.UserFeedbackExtensions;

#pragma warning disable 618

namespace SolriNix.DoublePics.AppState.Search.Results
{
    /// <summary>
    /// Controller class for the UI's ResultController user control that visualizes the results.
    /// Not all visualization parts are controlled by this class. In order to facilitate MVC-style
    /// coding and comply with database-thread-limitiations as well we keep the final display structure
    /// separate.
    /// </summary>
    [CLSCompliant(false)]
    public class ResultController : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// Cached property accessors passed to the change notifications, so the lambda expression
        /// is built once per type rather than on every notification.
        /// </summary>
        private static readonly PropCache<ResultController, ImageHitBase> SelectedHitProp = Prop<ResultController, ImageHitBase>(() => rc => rc.SelectedHit);
        private static readonly PropCache<ResultController, HitListKind> SelectedListProp = Prop<ResultController, HitListKind>(() => rc => rc.SelectedList);
        private static readonly PropCache<ResultController, object> SelectedItemOrGroupProp = Prop<ResultController, object>(() => rc => rc.SelectedItemOrGroup);
        private static readonly PropCache<ResultController, ImageGroup> SelectedImageGroupProp = Prop<ResultController, ImageGroup>(() => rc => rc.SelectedImageGroup);
        private static readonly PropCache<ResultController, NamedSortDescriptionCollection> HitSortOrderProp = Prop<ResultController, NamedSortDescriptionCollection>(() => rc => rc.HitSortOrder);
        /// <summary>logger instance of the current class</summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created in the constructor and kept for the controller's lifetime, so the
        /// CanExecuteChanged notifications in the setters reach the same instances the UI has
        /// bound.
        /// </summary>
        private readonly DirectCommand smartFlaggingCommand;
        /// <summary>
        /// Stays null when the copy feature is off at construction time, which is why it is only
        /// ever accessed with a null-conditional call.
        /// </summary>
        private readonly DirectCommand copyFullStructureCommand;
        private readonly DirectCommand previewReportCommand;
        private readonly DirectCommand unselectGroupsCommand;
        /// <summary>
        /// Weak references let a wrapper be collected once no view holds it; dead entries are
        /// pruned while EnumerateActiveWrappers runs.
        /// </summary>
        [NotNull]
        private readonly ISet<WeakReference<ImageGroupWrapper>> activeWrappers = new HashSet<WeakReference<ImageGroupWrapper>>();
        /// <summary>
        /// Holds either an ImageHitBase or an ImageGroupWrapper, never a bare ImageGroup, because
        /// the setter wraps groups before storing them.
        /// </summary>
        private object selectedItemOrGroup;
        private NamedSortDescriptionCollection hitSortOrder;
        private bool invertHitSortOrder;
        /// <summary>
        /// Kept between smart-flagging runs so earlier choices carry over; reset to null when the
        /// user cancels preparation.
        /// </summary>
        private SmartFlaggingOptions smartFlaggingOptions;
        private HitListKind selectedList;
        private ImageHitBase selectedHit;
        /// <summary>
        /// initializes a new instance.
        /// </summary>
        /// <param name="provider">an image provider, i.e. a search result instance (e.g. ImageBasedSearch) instance
        /// must be specified here.</param>
        public ResultController([NotNull] ImageBasedSearch provider)
        {
            var appState = provider.AppState;
            this.Provider = provider;
            this.Categories = new ImageCategoriesController(appState);

            // Reset the current position.  This must be done after clients register
            // for CurrentChanged event, so it is deferred as long as possible.
            // This is necessary because the initial current position is constantly
            // restored each time focus is moved back to window.  We only want to
            // reset it once, in this constructor.
            CollectionViewSource.GetDefaultView(provider.SequentialGroups).MoveCurrentTo(null);
            // The can-execute check only logs the kind and always allows execution; the executor
            // itself ignores a null kind.
            this.smartFlaggingCommand = DirectCommand.Create<HitListKind?>(this.ExecuteSmartFlaggingCommand, kind =>
            {
                logger.Trace("can execute SmartFlaggingCommand against: {0}", kind);
                return true;
            });
            // The feature flag is read once here, so enabling it later does not create the command
            // and CopyFullStructureCommand keeps returning null.
            if (appState.FeatureSet.FeatureCopyFullStructure)
            {
                this.copyFullStructureCommand = DirectCommand.Create<HitListKind?>(this.ExecuteCopyFullStructureCommand, _ =>
                {
                    return appState.FeatureSet.FeatureCopyFullStructure;
                });
            }
            // Unlike the copy command, this one is always created, and the feature flag is re-read
            // on each can-execute query.
            this.previewReportCommand = DirectCommand.Create<HitListKind?>(this.ExecutePreviewReportCommand, kind =>
            {
                logger.Trace("can execute PreviewReportCommand against: {0}", kind);
                return this.Provider.AppState.FeatureSet.FeatureSimpleReports;
            });
            // Enabled only while something is selected; the SelectedItemOrGroup setter raises
            // CanExecuteChanged so the button state follows the selection.
            this.unselectGroupsCommand = new DirectCommand(_ => this.SelectedItemOrGroup = null
            , _ => this.SelectedItemOrGroup != null);
        }
        /// <summary>
        /// Notifies attached controls that they should synchronize their selection
        /// with the currently selected flagged image.
        /// </summary>
        public event EventHandler ListBoxesShouldSynchronize;
        /// <summary>
        /// Gets a command that toggles the ClearedByUser flag of the curent
        /// image hit or the current item in the current image group.
        /// </summary>
        public ICommand ToggleSelectedHitFlaggedForProcessingCommand
        {
            get
            {
                // A new command instance is returned on each property read. An ImageHit parameter
                // is toggled directly, while any other parameter, including null, falls back to
                // the current item of the selected group's default view.
                return new DirectCommand(param =>
                {
                    if (param is ImageHit imgHit)
                    {
                        imgHit.FileInfo.ToggleFlaggedForProcessing();
                    }
                    else
                    {
                        // Without a selected group there is no item view to read, so nothing is
                        // toggled.
                        if (this.SelectedImageGroup == null) return;

                        (CollectionViewSource.GetDefaultView(this.SelectedImageGroup.Items).CurrentItem as ImageHit)?.FileInfo.ToggleFlaggedForProcessing();
                    }
                });
            }
        }
        /// <summary>
        /// Gets a command that moves the current hit in image group to its previous entry (or the last of another one).
        /// </summary>
        public ICommand PreviousHitCommand
        {
            get
            {
                return new DirectCommand(() =>
                {
                    if (this.SelectedImageGroup == null) return;

                    var currentItemView = CollectionViewSource.GetDefaultView(this.SelectedImageGroup.Items);
                    // At the first hit of a group, stepping back moves the group view to the
                    // previous group and selects that group's last hit, so the hits read as one
                    // continuous sequence across groups.
                    if (currentItemView.CurrentPosition == 0)
                    {
                        var sView = this.GetSourceCollectionViewFor(this.SelectedImageGroup);
                        sView.MoveCurrentToPrevious();
                        // When the group view moves before its first group, CurrentItem is null
                        // and no item view is changed, but listeners are still told to
                        // synchronize.
                        if (sView.CurrentItem is ImageGroup group)
                        {
                            currentItemView = CollectionViewSource.GetDefaultView(group.Items);
                            currentItemView.MoveCurrentToLast();
                        }
                        this.NotifyListBoxesShouldSynchronize();
                    }
                    else
                    {
                        currentItemView.MoveCurrentToPrevious();
                        this.NotifyListBoxesShouldSynchronize();
                    }
                });
            }
        }
        /// <summary>
        /// Gets a command that moves the current hit in image group to its next entry (or the first of another one).
        /// </summary>
        public ICommand NextHitCommand
        {
            get
            {
                return new DirectCommand(() =>
                {
                    if (this.SelectedImageGroup == null) return;

                    var currentItemView = (ListCollectionView)CollectionViewSource.GetDefaultView(this.SelectedImageGroup.Items);
                    // True when the current hit is the last of its group; for a group of 3 hits
                    // that is position 2, since 2 + 1 == 3.
                    if (currentItemView.CurrentPosition + 1 == currentItemView.Count)
                    {
                        var sView = this.GetSourceCollectionViewFor(this.SelectedImageGroup);
                        // Moving past the last group leaves CurrentItem null, so no hit view is
                        // touched in that case.
                        sView.MoveCurrentToNext();
                        if (sView.CurrentItem is ImageGroup group)
                        {
                            CollectionViewSource.GetDefaultView(group.Items).MoveCurrentToFirst();
                        }
                        this.NotifyListBoxesShouldSynchronize();
                    }
                    else
                    {
                        currentItemView.MoveCurrentToNext();
                        this.NotifyListBoxesShouldSynchronize();
                    }
                });
            }
        }
        /// <summary>
        /// Gets a command that checks the result list for similar groups (of category StrongGotcha)
        /// and presents a heuristic list of group numbers that could be marked in order to remove
        /// the most similar groups.
        /// </summary>
        public ICommand SmartFlaggingCommand
        {
            get
            {
                return this.smartFlaggingCommand;
            }
        }
        /// <summary>
        /// Gets a command that copies the full structure of the hit list to a given directory.
        /// </summary>
        public ICommand CopyFullStructureCommand
        {
            get
            {
                return this.copyFullStructureCommand;
            }
        }
        /// <summary>
        /// Gets a command that generates and shows a preview of an eventually ready-to-print report. This may be time
        /// intensive because all thumbnails must be placed in a report alike structure and asynchronous a Word
        /// document must be initialized and populated.
        /// </summary>
        /// <remarks>
        /// Sometimes called 'review report', we also want to use this command to act as a precursor of printing a
        /// 'FinalReport' instance.
        /// </remarks>
        public ICommand PreviewReportCommand
        {
            get
            {
                return this.previewReportCommand;
            }
        }
        /// <summary>
        /// Gets a command that when executed reset the SelectedItemOrGroup property to null.
        /// </summary>
        public ICommand UnselectGroupsCommand
        {
            get
            {
                return this.unselectGroupsCommand;
            }
        }

        /// <summary>
        /// Gets a command to retrieve additional image records when a folder view window is scrolled to the end.
        /// </summary>
        public ICommand InsertRemainingImagesCommand
        {
            get
            {
                // The parameter is cast with 'as', so a value that is not a StoredFilterInfo
                // reaches InsertRemainingImages as null.
                return new DirectCommand(obj => this.Provider.InsertRemainingImages(obj as StoredFilterInfo)
                    , obj => false);
            }
        }

        /// <summary>
        /// Gets the command that checks all image groups for similar remaining images (regardless of the category of the
        /// group) and combines those images into a new group of category MergedImages.
        /// </summary>
        public ICommand MergeAllHitGroupCategoriesCommand
        {
            get
            {
                return new DirectCommand(_ =>
                {
                    // AttachToSelection returns the previously attached selection, which is kept
                    // so that it can be restored in the finally block even when merging throws.
                    var selection = this.Categories.AttachToSelection(null); // detach event
                    try
                    {
                        this.Provider.MergeAllHitGroupCategories();
                    }
                    finally
                    {
                        this.Categories.AttachToSelection(selection); // re-attach event
                    }
                });
            }
        }
        /// <summary>
        /// Gets or sets the clicked-upon tabpage. Setting this property raises a property-changed
        /// notification.
        /// </summary>
        [CanBeNull]
        public HitListKind SelectedList
        {
            get
            {
                return this.selectedList;
            }
            set
            {
                // The commands are refreshed only when ChangeAndNotify reports a change.
                if (!this.ChangeAndNotify(ref this.selectedList, value, SelectedListProp))
                {
                    return;
                }
                this.smartFlaggingCommand.OnCanExecuteChanged();
                // Null-conditional because the copy command exists only when its feature was
                // enabled at construction.
                this.copyFullStructureCommand?.OnCanExecuteChanged();
            }
        }
        /// <summary>
        /// Gets or sets the sort order, in particular (and until now) used to sort the hit list
        /// inside the selected group (i.e. one level beyond.)
        /// </summary>
        [NotNull]
        public NamedSortDescriptionCollection HitSortOrder
        {
            get
            {
                return this.hitSortOrder;
            }
            set
            {
                // A changed order is pushed to all live group wrappers by NotifySortOrderChanged,
                // and the list boxes are then asked to resynchronize.
                if (this.ChangeAndNotify(ref this.hitSortOrder, value, HitSortOrderProp))
                {
                    this.NotifySortOrderChanged();
                }
            }
        }
        /// <summary>
        /// Gets or sets the invertation state of the current sort order.
        /// </summary>
        public bool InvertHitSortOrder
        {
            get
            {
                return this.invertHitSortOrder;
            }
            set
            {
                // Inverting uses the same propagation path as changing the order itself, so the
                // wrappers re-sort in both cases.
                if (this.ChangeAndNotify(ref this.invertHitSortOrder, value, rc => rc.InvertHitSortOrder))
                {
                    this.NotifySortOrderChanged();
                }
            }
        }
        /// <summary>
        /// Gets or sets the selected hit, typically upon selection changed event, but also used
        /// by the preview window.
        /// </summary>
        [CanBeNull]
        public ImageHitBase SelectedHit
        {
            get
            {
                return this.selectedHit;
            }
            set
            {
                // Assigning the value already held raises no notification, which keeps the
                // SelectedItemOrGroup setter from firing repeated SelectedHit changes.
                if (value == this.selectedHit)
                {
                    return;
                }
                this.selectedHit = value;
                // The field already holds the new value, so an ArgumentNullException thrown by a
                // property-changed handler is only logged as a warning and does not undo or abort
                // the selection change.
                try
                {
                    this.OnPropertyChanged(SelectedHitProp);
                }
                catch (ArgumentNullException ex)
                {
                    logger.Warn(ex, "TODO investigate");
                }
            }
        }
        /// <summary>
        /// Gets or sets the 'selected group'. This is always an image group that is present in the group list.
        /// After altering the value a property-changed notification is raised.
        /// </summary>
        /// <value>The selected image group (sequential or consolidated) or the group that contains the current
        /// image hit if any. Setting the value to null will deselect all possibly selected groups and items.</value>
        [CanBeNull]
        public ImageGroup SelectedImageGroup
        {
            get
            {
                // Only a stored wrapper yields a group; while a hit is selected, the stored value
                // is the hit itself, so this returns null.
                return (this.selectedItemOrGroup as ImageGroupWrapper)?.DataObj;
            }
            set
            {
                // Routed through SelectedItemOrGroup so the group is wrapped and all related
                // notifications fire from one place.
                this.SelectedItemOrGroup = value;
            }
        }
        /// <summary>
        /// Gets a function that wraps the related image group into the sublcass IHitGroupWrapper so that
        /// primitive databinding can be used to create almost synchronzized items that repesent a collection
        /// of groups (usually much smaller than the original one).
        /// </summary>
        [NotNull]
        public Func<ImageGroup, ImageGroupWrapper> WrapperFunc => this.Wrap;
        /// <summary>
        /// Gets or sets the 'selected item or group'. This may be a result group (image group) or an
        /// item within a group. A result group (group of sequential items) is of category
        /// ImageGroup. A merge group is more specific: of type ImageMetaGroup.
        /// After altering value a property-changed event is raised.
        /// </summary>
        [CanBeNull]
        public object SelectedItemOrGroup
        {
            get
            {
                return this.selectedItemOrGroup;
            }
            set
            {
                if (value == this.selectedItemOrGroup)
                {
                    return;
                }

                // ReSharper disable once ExceptionNotDocumented
                logger.Trace("SelectedItemOrGroup becomes: {0}", value);
                // The raw value is stored first and then replaced by a wrapper when it is a group,
                // so other code never sees a bare ImageGroup here.
                this.selectedItemOrGroup = value;
                // Handles three cases: a hit becomes SelectedHit; a group is wrapped and keeps
                // SelectedHit only when that hit belongs to it as group or meta group; anything
                // else, including null, clears SelectedHit.
                if (!(value is ImageHitBase hit))
                {
                    if (value is ImageGroup group)
                    {
                        this.selectedItemOrGroup = this.Wrap(group);
                        this.OnPropertyChanged(SelectedImageGroupProp);
                        var imgHit = this.SelectedHit;
                        // Example: hit H lies in sequential group G1 and meta group M. Selecting
                        // G1 or M keeps H selected, while selecting G2 clears it.
                        if (imgHit != null && imgHit.Group != group && imgHit.MetaGroup != group)
                        {
                            this.SelectedHit = null;
                        }
                    }
                    else
                    {
                        this.SelectedHit = null;
                    }
                }
                else
                {
                    this.SelectedHit = hit;
                }
                // Raised after SelectedHit has been updated, so handlers of this notification see
                // a consistent hit.
                this.OnPropertyChanged(SelectedItemOrGroupProp);
                // Re-queries UnselectGroupsCommand, whose can-execute depends on this value being
                // non-null.
                this.unselectGroupsCommand.OnCanExecuteChanged();
            }
        }
        /// <summary>
        /// Gets the category of image groups and image 'gotchas' if only groups with exactly one element
        /// are included in the list. This property is kind of read-only.
        /// </summary>
        [NotNull]
        public ImageCategoriesController Categories { get; }
        /// <summary>
        /// Gets the 'Provider' of the images, in this context typically a search result.
        /// </summary>
        [CLSCompliant(false)]
        [NotNull]
        public ImageBasedSearch Provider { get; }
        /// <summary>Returns the string value of the instance.</summary>
        /// <returns>the instance as string.</returns>
        [NotNull]
        public override string ToString()
        {
            return base.ToString() + " for " + this.Provider;
        }
        /// <summary>Cleans up all references that could hinder the garbage collection from running.</summary>
        /// <param name="terminateRunningSearch">true if the underlying search provider that has not yet finished
        /// its background thread should be instructed to terminate.</param>
        public void CleanUp(bool terminateRunningSearch)
        {
            // Detaching the selection and disconnecting events comes before the provider cleanup,
            // so no category handler reacts while the provider shuts down.
            this.Categories.AttachToSelection(null);
            this.Categories.DisconnectFromEvents();
            this.Provider.CleanUp(terminateRunningSearch);
            // Dropping the wrapper references means later sort-order changes no longer reach any
            // wrapper.
            this.activeWrappers.Clear();
        }
        internal static HitListKind GetHitListKindFor([NotNull] ImageGroupWrapper wrapper)
        {
            return GetHitListKindFor(wrapper.DataObj);
        }
        internal static HitListKind GetHitListKindFor([NotNull] [ItemNotNull] ImageGroup group)
        {
            // Any group that is not an ImageMetaGroup counts as sequential, so new ImageGroup
            // subclasses default to the sequential list.
            if (!(group is ImageMetaGroup))
            {
                return HitListKind.SequentialImages;
            }
            return HitListKind.ConsolidatedImages;
        }
        [NotNull]
        [ItemNotNull]
        internal IList<T> GetAllGroupsSorted<T>(HitListKind kind) where T : IHitGroup
        {
            // Null when the consolidated list has not been built yet, in which case an empty list
            // is returned rather than null.
            var view = this.GetSourceCollectionViewFor(kind);
            if (view == null)
            {
                return new List<T>();
            }
            var v = new List<T>(view.Count);
            // Copies the items in the default view's current order, so callers get the same order
            // as the bound list. Cast throws if an element is not a T.
            v.AddRange(view.Cast<T>()); // view seems to contain most uptodate snapshot (sorted)
            return v;

        }
        internal void NotifyListBoxesShouldSynchronize()
        {
            // Raised synchronously on the calling thread to every subscriber of
            // ListBoxesShouldSynchronize.
            this.ListBoxesShouldSynchronize.Fire(this);
        }
        [CanBeNull]
        internal ListCollectionView GetSourceCollectionViewFor(HitListKind kind)
        {
            IEnumerable<ImageGroup> list;
            switch (kind)
            {
                case HitListKind.SequentialImages:
                    list = this.Provider.SequentialGroups;
                    break;
                case HitListKind.ConsolidatedImages:
                    // Consolidated can be null, which leads to a null view further down.
                    list = this.Provider.Consolidated?.MetaGroups;
                    break;
                default:
                    // Only the two list kinds are supported; any other value throws.
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, @"Unexpected");
            }
            // ReSharper disable once AssignNullToNotNullAttribute
            return list != null ? (ListCollectionView)CollectionViewSource.GetDefaultView(list) : null;
        }
        [CanBeNull]
        internal ListCollectionView GetSourceCollectionViewFor([NotNull] [ItemNotNull] ImageGroup group)
        {
            var kind = GetHitListKindFor(@group);
            return this.GetSourceCollectionViewFor(kind);
        }
        /// <summary>
        /// Called concurrently from a parallel query, one call per group. It returns null when the
        /// run was already cancelled, and the caller filters these out. If cancellation happens
        /// mid-loop, the group built so far is returned.
        /// </summary>
        private static ReportGroup CreateReportGroup([NotNull] IProgressCallback pcb, [NotNull] BitmapCollectionCache cache, ImageGroup ig
            , ref int counter, int total, NamedSortDescriptionCollection sortOrder, bool invert)
        {

            if (pcb.IsCanceled)
            {
                return null;
            }
            // The counter is shared across parallel calls, and Interlocked keeps each increment
            // atomic. With 3 groups the progress reads 1/3, 2/3 and 3/3 in completion order, not
            // in input order.
            pcb.SetProgress(Interlocked.Increment(ref counter), total);

            // A private view over the items is sorted here, so the report ordering does not
            // disturb the current position or sorting of the UI's default view.
            ListCollectionView ds = new ListCollectionView(ig.Items);
            sortOrder.ApplyTo(ds, invert);
            var rg = new ReportGroup
            {
                AllHits = new List<ReportHit>(ig.InternalList.Count)
            };
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var hit in ds.OfType<ImageHitBase>())
            {
                if (pcb.IsCanceled)
                {
                    break;
                }
                var b = hit.CreateReportHit();
                // Only the first hit in sorted order gets a thumbnail, which is added to the
                // shared bitmap cache.
                if (rg.AllHits.Count == 0)
                {
                    b.SetThumbnail(hit.FileInfo.AddImageResizedToReportBitmapCache(cache, 400, 400, 50));
                }
                rg.AllHits.Add(b);
            }

            return rg;
        }
        private ImageGroupWrapper Wrap(ImageGroup group)
        {
            // Each call creates a new wrapper, so one group can have several live wrappers, and
            // all of them receive sort-order changes.
            var wrapper = new ImageGroupWrapper(group, this);
            this.activeWrappers.Add(new WeakReference<ImageGroupWrapper>(wrapper));
            return wrapper;
        }
        [NotNull]
        [ItemNotNull]
        private IEnumerable<ImageGroupWrapper> EnumerateActiveWrappers()
        {
            // Dead references cannot be removed while the set is being enumerated, so they are
            // collected here and removed in the finally block. That block runs when the loop
            // completes or when the consuming foreach disposes the iterator early.
            var lost = new List<WeakReference<ImageGroupWrapper>>(this.activeWrappers.Count);
            try
            {
                foreach (var weakRef in this.activeWrappers)
                {
                    if (weakRef.TryGetTarget(out var wrapper))
                    {
                        yield return wrapper;
                    }
                    else
                    {
                        lost.Add(weakRef);
                    }
                }
            }
            finally
            {
                this.activeWrappers.ExceptWith(lost); // clear out all invalid items
            }
        }
        private void NotifySortOrderChanged()
        {
            foreach (var wrapper in this.EnumerateActiveWrappers())
            {
                // ApplyHitsSortOrder runs while the set is being enumerated, so it must not call
                // Wrap; adding to the HashSet at this point would throw on the next iteration
                // step.
                wrapper.ApplyHitsSortOrder();
            }
            this.NotifyListBoxesShouldSynchronize();
        }
        private void ExecuteSmartFlaggingCommand([CanBeNull] HitListKind? kind)
        {
            // A null kind ends the call here and leaves the stored options unchanged.
            if (kind == null) return;

            this.smartFlaggingOptions = this.smartFlaggingOptions ?? new SmartFlaggingOptions();
            this.smartFlaggingOptions.HitListKind = kind.Value;
            this.smartFlaggingOptions.CurrentHitSorting = this.HitSortOrder;
            var uf = this.Provider.AppState.UserFeedback;
            // A false result means preparation was declined. Clearing the options makes the next
            // run start from fresh defaults.
            if (!uf.PrepareSmartFlagging(this.smartFlaggingOptions))
            {
                this.smartFlaggingOptions = null;
                return; // nothing to do if not prepared
            }
            // The groups are snapshotted in view order before the progress run, so the background
            // work never reads the collection view itself.
            var groups = this.GetAllGroupsSorted<IHitGroup>(kind.Value);
            uf.RunWithProgress(TitleOrCaption.Processing,
                (pcb => { this.smartFlaggingOptions.Execute(pcb, this.Provider.AppState, groups, this.InvertHitSortOrder); })
                );
        }
        private void ExecutePreviewReportCommand([CanBeNull] HitListKind? kind)
        {
            // The feature flag is checked again here, so direct execution is also blocked when
            // reports are disabled.
            if (kind == null || !this.Provider.AppState.FeatureSet.FeatureSimpleReports) return;

            // The cache is disposed only after PreviewReport returns, so the preview can still
            // reach the thumbnails added to it.
            using (var cache = new BitmapCollectionCache())
            {
                var input = this.GetAllGroupsSorted<ImageGroup>(kind.Value);
                var groups = new List<ReportGroup>(input.Count);
                // The sort settings are read once before the background run, so every group uses
                // the same order even if the user changes it meanwhile.
                var sortOrder = this.HitSortOrder ?? NamedSortDescriptionCollection.Empty;
                var invert = this.InvertHitSortOrder;
                this.Provider.AppState.UserFeedback.RunWithProgress((IProgressCallback pcb) =>
                {
                    int counter = 0;
                    // AsOrdered keeps the results in input order despite parallel execution.
                    // NonNull drops the groups that were skipped because of cancellation.
                    var reportGroups = input.AsParallel().AsOrdered().Select(ig => CreateReportGroup(pcb, cache, ig, ref counter, input.Count, sortOrder, invert));
                    groups.AddRange(reportGroups.NonNull());
                }, "Preparing thumbnails");

                // Report numbers are reassigned 1..n after filtering, independent of
                // ImageGroup.GroupNumber. If only groups 3, 7 and 9 survive, they become 1, 2 and
                // 3.
                int lastNum = 0;
                foreach (var rg in groups)
                {
                    rg.GroupNumber = ++lastNum;
                }

                // Called after all thumbnails have been appended and before the report root is
                // built.
                cache.FinishedAppendingPrepareForBitmapCreation();
                var root = new ReportRoot
                {
                    HitGroups = groups
                };
                UserDefinedReports.PreviewReport(root);
            }
        }
        private void ExecuteCopyFullStructureCommand([CanBeNull] HitListKind? kind)
        {
            if (kind == null) return;

            var groups = this.GetAllGroupsSorted<ImageGroup>(kind.Value);
            // The empty check also ensures that groups.Max below always has an element.
            if (groups.Count == 0)
            {
                throw new PureInformativeException(Message.TheHitListIsEmpty.Translate());
            }
            var uf = this.Provider.AppState.UserFeedback;
            // The prompt receives the group count and the total hit count. A null path means no
            // folder was chosen, and the copy ends here.
            var targetPath = uf.SelectFolderDialog(Message.StartCopyProcedureToSelectTargetFolderMessage.Translate(groups.Count
                    , groups.Sum(g => g.Items.Count)), true);
            if (targetPath == null)
            {
                return;
            }
            var useSubDirs = false;
            // A false return stops the copy; otherwise useSubDirs holds the user's answer.
            if (!uf.ShowYesNoQueryMessageBox(ref useSubDirs, true, TitleOrCaption.UseSubDirs, UserQuestion.ShallSubDirectoriesBeCreated.Translate()))
            {
                return;
            }
            var targetDir = new DirectoryInfo(targetPath);
            uf.RunWithProgress(pcb =>
            {
                // The number of digits comes from the largest group number and is never below 4.
                // For 12345, Log10 is 4.09, which rounds up to 5 and gives "d5", so group 7
                // becomes "00007". For 250 the result is 3, which is raised to 4 and gives "d4".
                var max = Math.Max((int)Math.Ceiling(Math.Log10(groups.Max(g => g.GroupNumber))), 4);
                var format = "d" + max;
                for (int i = 0; i < groups.Count; i++)
                {
                    if (pcb.IsCanceled)
                    {
                        break;
                    }
                    // Progress counts groups, not files, so 12 groups report 1/12 through 12/12.
                    pcb.SetProgress(i + 1, groups.Count);
                    // The sort settings are read live on each iteration, unlike in the preview
                    // path, so a change made during the copy affects the groups that remain.
                    groups[i].CopyTo(targetDir, format, pcb, this.HitSortOrder, useSubDirs, this.InvertHitSortOrder);
                }
            });
        }
    }
}
