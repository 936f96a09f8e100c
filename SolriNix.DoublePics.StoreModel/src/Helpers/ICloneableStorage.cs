/*
 * Implemented by types that copy their persisted values into a new object attached to another
 * DoublePicsEntities context. A non-null context yields a non-null copy.
 */
using JetBrains.Annotations;


namespace SolriNix.DoublePics.StoreModel.Helpers
{
    public interface ICloneableStorage<T>
    {
        /// <summary>Delivers a copy of the persistent parts of this object attached to a given DB context</summary>
        [ContractAnnotation("notnull => notnull")]
        T CloneStorageValues(DoublePicsEntities targetContext);
    }
}
