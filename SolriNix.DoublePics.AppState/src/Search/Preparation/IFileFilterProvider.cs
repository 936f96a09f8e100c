/*
 * Supplies file predicates built against a given data context, optionally covering subfolders, and
 * returns a provider that matches each new folder tree snapshot.
 */
using SolriNix.DoublePics.StoreModel;
using System;
using System.Linq.Expressions;

namespace SolriNix.DoublePics.AppState.Search.Preparation
{
    [CLSCompliant(false)]
    public interface IFileFilterProvider
    {
        bool SupportsRecursive { get; }

        Func<DoublePicsEntities, Expression<Func<File, bool>>> GetFileFilter(bool recursive);

        IFileFilterProvider HandleFolderTreeSnapshotChange(FolderTreeSnapshot newSnapShot);
    }
}
