/*
 * Self-typed base for storage classes that copy their values into another DoublePicsEntities
 * context.
 */
namespace SolriNix.DoublePics.StoreModel.Helpers
{
    public abstract class CloneableStorageBase<T> : ICloneableStorage<T>
        where T : CloneableStorageBase<T>
    {
        public abstract T CloneStorageValues(DoublePicsEntities targetContext);
    }
}
