/*
 * Folder state bits for the outcome of integration and for outdated statistics.
 */
using System;


namespace SolriNix.DoublePics.StoreModel
{
    [Flags]
    public enum FolderFlags
    {
        None = 0,

        /// <summary>mindestens einer der user sicherte zu, dass er seine arbeitsergebnisse integiert habe</summary>
        CreatedIntegration = 1 << 0,

        /// <summary>mindestens einer der user brach ab, konnte nicht integriert werden aus sonstigen gründen</summary>
        FailedIntegration = 1 << 1,

        /// <summary>alle user haben solche einträge integriert oder wurden darüber informiert dass dies im master geschehen ist</summary>
        SuccessIntegration  = 3,
        /// <summary>
        /// SuccessIntegration is 3, which is both integration bits together, so HasFlag checks for
        /// Created or Failed are also true on success. StatisticsOutdated takes the next free bit,
        /// 4.
        /// </summary>
        StatisticsOutdated     = 1 << 2
    }
}
