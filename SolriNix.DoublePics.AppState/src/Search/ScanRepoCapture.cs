/*
 * Captures the controller's scan and repository sources as filter factories and later settles the
 * repository scope against the database. When the repository source asks to exclude the scan
 * source, the exclusion is applied only if the two scopes actually share a file; otherwise the
 * plain repository filter is used. Initialize must run before RepoScope is read, because in the
 * exclusion case it is still null after construction.
 */
using System;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using LinqKit;
using NLog;

namespace SolriNix.DoublePics.AppState.Search
{
    internal class ScanRepoCapture
    {
        #region cons/destruct

        public ScanRepoCapture(Controller controller)
        {
            FilesSource fsScan = controller.ScanSource;
            FilesSourceWithExclusion fsRepo = controller.RepoSource;

            // If either source has a provider with recursion on, the full folder tree must be made
            // intact before the filters run.
            this.needsIntactFullFolderTree = fsScan.NeedsIntactFullFolderTree || fsRepo.NeedsIntactFullFolderTree;

            this.ScanScope = fsScan.CreateFileFilter();

            // When both sources use the same provider instance and the same recursion setting, the
            // scan filter factory is reused.
            this.UnexcludedRepoScope = fsRepo.IsSame(fsScan) ? this.ScanScope : fsRepo.CreateFileFilter();

            this.RepoScopeExcludesScanScope = fsRepo.ExcludeExclusionSource;

            // Without exclusion, the repo scope is final here; with exclusion, it stays null until
            // Initialize decides.
            if (!this.RepoScopeExcludesScanScope)
            {
                this.RepoScope = this.UnexcludedRepoScope;
            }
        }

        #endregion

        #region fields

        private readonly bool needsIntactFullFolderTree;

        #endregion
        public Func<DoublePicsEntities, Expression<Func<File, bool>>> ScanScope { get; }

        public Func<DoublePicsEntities, Expression<Func<File, bool>>> UnexcludedRepoScope { get; }

        public Func<DoublePicsEntities, Expression<Func<File, bool>>> RepoScope { get; private set; }

        private bool RepoScopeExcludesScanScope { get; }

        public void Initialize(AppState appstate, CancellationToken cancelToken)
        {
            appstate.ContextAccessor.ExecuteAgainstContext(DbMessage.WorkInitializeDatabaseScopes.Translate2FS(),
                delegate(ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext context)
                {
                    if (this.needsIntactFullFolderTree)
                    {
                        context.DB.EnsureFullFolderTreeIntact(cancelToken);
                    }

                    if (this.RepoScope == null)
                    {
                        if (this.RepoScopeExcludesScanScope)
                        {
                            var scanWhere = this.ScanScope(context.DB);
                            var repoWhere = this.UnexcludedRepoScope(context.DB);

                            var sw = Stopwatch.StartNew();
                            // Checks whether any file in the scan scope also matches the repo
                            // scope; for example, if scan and repo cover disjoint folders, this is
                            // false and no exclusion is built.
                            bool containsAny = context.DB.Files.Where(scanWhere).Any(repoWhere);
                            LogManager.GetCurrentClassLogger().Debug("Intersect check [{0}] took {1:n1} ms", containsAny, sw.Elapsed.TotalMilliseconds);

                            if (containsAny)
                            {
                                this.RepoScope = this.BuildExcludedRepoScope;
                            }
                        }

                        // Reached when exclusion was requested but the scopes do not overlap, so
                        // the unexcluded repo filter already gives the same files.
                        if (this.RepoScope == null)
                        {
                            this.RepoScope = this.UnexcludedRepoScope;
                        }
                    }
                });
        }


        /// <summary>
        /// Selects repo files that lie outside the scan scope: the repo predicate AND NOT the scan
        /// predicate, both built for the given context.
        /// </summary>
        private Expression<Func<File, bool>> BuildExcludedRepoScope(DoublePicsEntities context)
        {
            var repoExpression = this.UnexcludedRepoScope(context);
            var scanExpression = this.ScanScope(context);
            return repoExpression.AndExtended(PredicateBuilder.Not(scanExpression));
        }
    }
}
