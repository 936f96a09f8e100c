/*
 * Base for queued changes that apply to a whole file row; subclasses implement HandleFile against
 * the File entity in the caller's context.
 */
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    internal abstract class DelayedFileChangeItem : DelayedChangeItem
    {
        protected DelayedFileChangeItem([NotNull] ScanFileStatistics file, Kind changeKind)
            : base(file, changeKind)
        {
        }

        public abstract int HandleFile([NotNull] DoublePicsEntities context, [NotNull] File file);
    }
}
