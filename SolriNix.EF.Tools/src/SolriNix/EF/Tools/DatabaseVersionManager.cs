/*
 * Upgrades a database one version at a time by running SQL scripts read from a resource manager,
 * each inside its own transaction, then storing the new version number through the context. The
 * constructor needs an already open entity connection. It treats a store with no tables as version
 * 0 and otherwise reads the stored version from the context. UpgradeOneVersion asks
 * CreateComplexUpgrade for an upgrade object, runs that object's preparation step before the
 * transaction and its transactional step inside the scope from CreateTransaction. The cached
 * version and change notifications are updated only after a commit, and subclasses can override
 * both factories.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.IO;
using System.Linq.Expressions;
using System.Resources;
using System.Transactions;
using SolriNix.Common;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.EF.Tools
{
    public abstract class DatabaseVersionManager<T> : DatabaseVersionManagerBase
        where T : ObjectContext, IVersionedDatabase
    {
        private readonly T context;
        private readonly ResourceManager resourceManager;
        private readonly string scriptFormat;
        /// <summary>
        /// Cached database version; after construction only a committed UpgradeOneVersion changes
        /// it.
        /// </summary>
        private int currentVersion;

        protected DatabaseVersionManager(T context, ResourceManager resourceManager, string scriptFormat = "v{0:d5}")
        {
            this.context = context;
            this.resourceManager = resourceManager;
            this.scriptFormat = scriptFormat;

            var connection=(EntityConnection)Context.Connection;
            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Connection must be open!");

            // Counts the store's tables through the provider's schema collection; with no tables
            // at all the stored version is not read and 0 is used, so the first script run is the
            // one for version 1.
            bool isCompletelyEmpty = connection.StoreConnection.GetSchema("Tables").Rows.Count == 0;
            currentVersion = isCompletelyEmpty ? 0 : context.CurrentVersion;
        }

        public int ExpectedVersion { get { return Context.CodeVersion; } }
        public int CurrentVersion { get { return currentVersion; } }
        /// <summary>
        /// If the database is ahead of the code version, both IsUptodate and NeedsUpdate are false
        /// and UpgradeOneVersion does nothing.
        /// </summary>
        public bool IsUptodate { get { return currentVersion == Context.CodeVersion; } }
        public bool NeedsUpdate { get { return currentVersion < Context.CodeVersion; } }
        protected T Context { get { return context; } }

        public bool UpgradeOneVersion(TextWriter logger, bool commit = true)
        {
            if (!NeedsUpdate)
                return false;

            // Only the next version is applied, e.g. from 3 only the script for 4 runs; callers
            // repeat the call until NeedsUpdate is false.
            var newVersionNumber = currentVersion + 1;
            using (var upgradeOperation = CreateComplexUpgrade(new VersionContext(newVersionNumber, logger)))
            {
                // Runs before the transaction is created, so whatever it does is not rolled back
                // if the transactional step fails.
                upgradeOperation.BeforeTransactionPreparations();

                Action commitProc;
                using (CreateTransaction(out commitProc))
                    try
                    {
                        logger.WriteLine("upgrading to version {0}...", newVersionNumber);
                        upgradeOperation.TransactionalUpgrade();

                        // The version number is saved in the same transaction as the scripts, so a
                        // rollback leaves scripts and version number consistent.
                        context.CurrentVersion = newVersionNumber;

                        logger.WriteLine("...writing new version number...");
                        context.SaveChanges();

                        if (commit)
                        {
                            logger.WriteLine("...committing...");
                            commitProc();
                            logger.WriteLine("...upgraded to version {0}", newVersionNumber);
                        }
                        else
                        {
                            logger.WriteLine("...non-commit-mode: still on version {0}", currentVersion);
                            // Returns without calling commitProc; with the default
                            // TransactionScope, disposing it uncompleted rolls everything back,
                            // and the cached version is left unchanged because the notification
                            // code below is skipped.
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        logger.WriteLine("failed: " + e);
                        // Rethrows after logging, so the scope is disposed uncommitted and the
                        // upgrade object is still disposed by the outer using.
                        throw;
                    }
            }

            // Reached only after a commit; updates the cached version with a notification and
            // raises notifications for the two properties derived from it.
            this.ChangeAndNotify(ref currentVersion, newVersionNumber, dvm => dvm.CurrentVersion, true);
            this.OnPropertyChanged(dvm => dvm.IsUptodate);
            this.OnPropertyChanged(dvm => dvm.NeedsUpdate);
            return true;
        }

        [NotNull]
        protected virtual ComplexUpgrade CreateComplexUpgrade(VersionContext versionContext)
        {
            return new SimpleUpgrade(this, versionContext);
        }

        [NotNull]
        protected virtual IDisposable CreateTransaction([NotNull] out Action commitProc)
        {
            // RequiresNew starts an independent transaction even when the caller has an ambient
            // one; commitProc is Complete, and disposing the scope without calling it rolls back.
            var scope = new TransactionScope(TransactionScopeOption.RequiresNew);
            commitProc = scope.Complete;
            return scope;
        }

        private void ExecuteUpgradeScript(VersionContext versionContext, string suffix = null)
        {
            string name;
            var sqlScript = GetUpgradeScript(versionContext.NewVersionNumber, suffix, out name);

            // Each block returned by GetSqlGoBlocks runs as a separate store command, in order;
            // the log shows at most the first 50 characters.
            foreach (var sql in sqlScript.GetAllLines().GetSqlGoBlocks(true))
            {
                versionContext.Logger.WriteLine("[{0}] exec {1} character sql statement '{2}...'", name, sql.Length,
                                                sql.Substring(0, Math.Min(sql.Length, 50)));
                try
                {
                    Context.ExecuteStoreCommand(sql);
                }
                catch (Exception)
                {
                    // Logs the whole failing statement and rethrows, so the remaining blocks of
                    // the script are skipped.
                    versionContext.Logger.WriteLine("failed: " + sql);
                    throw;
                }
            }
        }

        private string GetUpgradeScript(int versionNumber, string suffix,out string name)
        {
            // With the default format, version 12 and suffix "2" give the resource name
            // "v00012_2"; a null or whitespace suffix gives "v00012".
            name = string.Format(scriptFormat, versionNumber) + (string.IsNullOrWhiteSpace(suffix) ? String.Empty : "_" + suffix);
            var sqlScript = resourceManager.GetString(name);
            // A missing resource is reported as a NullReferenceException that names the resource
            // looked for.
            if(sqlScript==null)
                throw new NullReferenceException("Script '"+name+"' not found!"); 
            return sqlScript;
        }

        /// <summary>
        /// Base for the work of one version step; UpgradeOneVersion creates one per step and
        /// disposes it after the transaction ends, whether it committed, rolled back or failed.
        /// </summary>
        public abstract class ComplexUpgrade : IDisposable
        {
            private readonly DatabaseVersionManager<T> parent;
            private readonly VersionContext versionContext;
            private readonly IList<EntityObject> detachList = new List<EntityObject>();

            protected ComplexUpgrade(DatabaseVersionManager<T> parent, VersionContext versionContext)
            {
                this.parent = parent;
                this.versionContext = versionContext;
            }

            protected VersionContext Version { get { return versionContext; } }
            protected DatabaseVersionManager<T> Parent { get { return parent; } }
            protected T Context { get { return parent.Context; } }
            protected TextWriter Logger { get { return versionContext.Logger; } }

            /// <summary>
            /// Runs subclass cleanup first, then detaches every entity registered through
            /// TrackToDetach from the parent's context.
            /// </summary>
            void IDisposable.Dispose()
            {
                DoDispose();

                foreach (var obj in detachList)
                    parent.context.Detach(obj);
            }

            protected virtual void DoDispose()
            {
            }

            public virtual void BeforeTransactionPreparations()
            {
            }

            public abstract void TransactionalUpgrade();

            protected void ExecuteUpgradeScript(string suffix = null)
            {
                parent.ExecuteUpgradeScript(versionContext,suffix);
            }

            protected void ExecuteUpgradeScript(int subVersion)
            {
                // The sub-version becomes the suffix, e.g. 2 during the upgrade to version 7 runs
                // "v00007_2" with the default format.
                ExecuteUpgradeScript(Convert.ToString(subVersion));
            }

            /// <summary>
            /// Fetches a script without executing it, for any version number, not only the one
            /// being upgraded to.
            /// </summary>
            protected string GetUpgradeScript(int versionNumber, out string name)
            {
                return GetUpgradeScript(versionNumber, null, out name);
            }

            protected string GetUpgradeScript(int versionNumber, string suffix, out string name)
            {
                return parent.GetUpgradeScript(versionNumber, suffix, out name);
            }

            [Obsolete("Verwendung von echten Entity-Objekten wird zwangsläufig in späteren Migrationensversionen zu Probleme führen! (JD: Aus Erfahrung)")]
            protected void TrackToDetach(EntityObject entity)
            {
                detachList.Add(entity);
            }
        }

        /// <summary>
        /// Default upgrade object when CreateComplexUpgrade is not overridden: runs only the
        /// unsuffixed script of the new version.
        /// </summary>
        private sealed class SimpleUpgrade : ComplexUpgrade
        {
            public SimpleUpgrade(DatabaseVersionManager<T> parent, VersionContext versionContext) : base(parent, versionContext)
            {
            }

            public override void TransactionalUpgrade()
            {
                ExecuteUpgradeScript();
            }
        }
    }
}
