/*
 * Defines the hash-based file search, which takes its file groups straight from its loader, and
 * RepoLoopItem, a read-only pairing of one repository slot with the scope under which it was
 * found.
 */
using System;
using System.Collections.Generic;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.Results;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.Search
{
    [CLSCompliant(false)]
    public sealed class FileHashSearch : FileBasedSearch
    {
        internal FileHashSearch([NotNull] Controller controller, [NotNull] ISearchExportMetaData metadata) : base(controller, metadata) { }

        protected override IEnumerable<FileGroup> CreateFileGroups()
        {
            return Loader.CreateFileGroups();
        }
    }

    public sealed class RepoLoopItem
    {
        /// <summary>
        /// Exposed only through the accessors below.
        /// </summary>
        private readonly TinySlotInfo repoSlot;

        public RepoLoopItem(TinySlotInfo repoSlot, HitScope hitScope )
        {
            this.repoSlot = repoSlot;
            HitScope = hitScope;
        }

        public long RepoSlotnumber => repoSlot.Slotnumber;

        public HitScope HitScope { get; }

        public long FileId => repoSlot.FileId;

        /// <summary>
        /// The cast throws InvalidCastException when the stored slot is not of type T.
        /// </summary>
        public T GetRepoSlot<T>() where T : TinySlotInfo => (T) repoSlot;

        /// <summary>
        /// The hash comparison is left to the stored slot itself.
        /// </summary>
        public bool HasSameMd5 ( TinySlotInfo hitSlot )
        {
            return repoSlot.HasSameMd5(hitSlot);
        }
    }
}
