/*
 * Describes one set of files for a search as a filter provider plus a recursive flag, which
 * CreateFileFilter turns into a per-context predicate over File entities. A real change to either
 * value raises ScopeChanged once. The source follows folder tree reloads by letting the provider
 * replace itself, and it moves the usage counter of FileInformation providers from the old
 * provider to the new one. Disconnect detaches the provider.
 */
using System;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using LinqKit;

namespace SolriNix.DoublePics.AppState.Search
{
    public class FilesSource : PureNotifyPropertyChangedBase
    {
        #region fixed fields

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region cons/destruct

        internal FilesSource(Controller controller)
        {
            this.Controller = controller;
            // Subscribes so the provider can be refreshed whenever the folder tree is reloaded.
            controller.AppState.FolderTreeController.Reloaded += this.FolderTreeControllerOnReloaded;
        }

        #endregion

        #region fields

        private IFileFilterProvider filterProvider;
        private bool recursive;

        #endregion

        #region fixed properties

        [CLSCompliant(false)]
        public Controller Controller { get; }

        [CLSCompliant(false)]
        public IFileFilterProvider FilterProvider
        {
            get { return this.filterProvider; }
            set
            {
                var oldProvider = this.filterProvider;
                // Returns early when the provider is unchanged, so no counters move and no scope
                // change is raised.
                if (!this.ChangeAndNotify(ref this.filterProvider, value, fs => fs.FilterProvider, true))
                {
                    return;
                }

                this.OnPropertyChanged(fs => fs.ProviderSupportsRecursive);

                (oldProvider as FileInformation)?.File.ChangeUsageCounter(UsageChange.Detach, "FS-FilterProvider detach");
                (value as FileInformation)?.File.ChangeUsageCounter(UsageChange.Attach, "FS-FilterProvider attach");

                // Recursive is reset to whatever the new provider supports. If that changes it,
                // the Recursive setter already raises ScopeChanged. If it does not, for example
                // when the flag was true before and the new provider is also recursive, the scope
                // change is raised here, so a provider swap always signals once.
                bool oldValue = this.Recursive;
                this.Recursive = value != null && value.SupportsRecursive;
                if (this.Recursive == oldValue)
                {
                    this.OnScopeChanged();
                }
            }
        }

        public bool Recursive
        {
            get { return this.recursive; }
            set
            {
                if (this.ChangeAndNotify(ref this.recursive, value, fs => fs.Recursive, true))
                {
                    this.OnScopeChanged();
                }
            }
        }

        public bool ProviderSupportsRecursive
        {
            get { return this.filterProvider != null && this.filterProvider.SupportsRecursive; }
        }

        /// <summary>
        /// Plain sources offer no exclusion; derived sources may return true.
        /// </summary>
        public virtual bool CanExcludeExclusionSource
        {
            get { return false; }
        }

        internal bool NeedsIntactFullFolderTree
        {
            get { return this.FilterProvider != null && this.Recursive; }
        }

        #endregion

        internal event EventHandler ScopeChanged;

        /// <summary>
        /// Providers are compared by reference, not by value, together with the recursive flag.
        /// </summary>
        internal bool IsSame(FilesSource other)
        {
            return ReferenceEquals(other.FilterProvider, this.FilterProvider) && other.Recursive == this.Recursive;
        }

        internal Func<DoublePicsEntities, Expression<Func<File, bool>>> CreateFileFilter()
        {
            // With no provider, the filter accepts every file; otherwise the provider builds it
            // for the current Recursive setting.
            if (this.FilterProvider == null)
            {
                return (DoublePicsEntities context) => PredicateBuilder.True<File>();
            }

            return this.FilterProvider.GetFileFilter(this.Recursive);
        }

        internal void Disconnect()
        {
            // Going through the setter detaches a FileInformation provider's usage counter and
            // raises the usual notifications.
            this.FilterProvider = null;
        }

        protected virtual void OnScopeChanged()
        {
            this.ScopeChanged.Fire(this);
        }

        private void FolderTreeControllerOnReloaded(object sender, GenericObjectEventArgs<FolderTreeSnapshot> e)
        {
            if (this.FilterProvider == null)
            {
                return;
            }
            // The provider returns its counterpart for the new snapshot. A different instance
            // passes through the setter, which fires notifications, moves counters and raises
            // ScopeChanged; returning the same instance changes nothing.
            this.FilterProvider = this.FilterProvider.HandleFolderTreeSnapshotChange(e.Data);
        }
    }
}
