/*
 * The repository source of a search. Besides its own filter it may exclude the files of another
 * source (the scan source), so that repository files are only those outside the scan scope. The
 * exclusion is offered once the other source has a provider; switching it raises ScopeChanged.
 */
using System;
using SolriNix.Common;

namespace SolriNix.DoublePics.AppState.Search
{
    public class FilesSourceWithExclusion : FilesSource
    {
        private readonly FilesSource exclusionSource;
        private bool excludeExclusionSource;

        internal FilesSourceWithExclusion(Controller controller, FilesSource exclusionSource)
            : base(controller)
        {
            this.exclusionSource = exclusionSource;
            // The offer depends on the other source's provider, so follow its changes.
            exclusionSource.ScopeChanged += (sender, args) =>
            {
                this.OnPropertyChanged(fs => fs.CanExcludeExclusionSource);
                this.OnPropertyChanged(fs => fs.ExcludeExclusionSource);
            };
        }

        public override bool CanExcludeExclusionSource
        {
            get { return this.exclusionSource.FilterProvider != null; }
        }

        /// <summary>
        /// Reads false while the exclusion is not offered, whatever was set.
        /// </summary>
        public bool ExcludeExclusionSource
        {
            get { return this.excludeExclusionSource && this.CanExcludeExclusionSource; }
            set
            {
                if (this.ChangeAndNotify(ref this.excludeExclusionSource, value, fs => fs.ExcludeExclusionSource))
                {
                    this.OnScopeChanged();
                }
            }
        }
    }
}
