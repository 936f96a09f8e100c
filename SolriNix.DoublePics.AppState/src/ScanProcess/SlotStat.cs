/*
 * Builds a deferred query that lists every image slot of the files in one folder. Each row carries
 * the file id, slot number, index, usage bits and the metadata's thumb slot number. The caller
 * enumerates the query while the context is alive.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.ServiceModel;
using SolriNix.Common;
using SolriNix.Common.RespawnManagement;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.VSD.ExternalProcess;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.ScanProcess {
    internal sealed class SlotStat {

        /// <summary>
        /// Nothing runs against the database here. Rows come ordered by file id and then by slot
        /// index within each file.
        /// </summary>
        public static IQueryable<SlotStat> GetForFolder(DoublePicsEntities context, long folderId) {
            return context.ImageSlots
                    .Where(sl => sl.File.FolderId == folderId)
                    .OrderBy(sl => sl.FileId).ThenBy(sl => sl.Index) // to make db go sequentially to reduce seek times
                    .Select(sl => new SlotStat {
                        FileId = sl.FileId,
                        SlotNumber = sl.SlotNumber,
                        Index = sl.Index,
                        UsageBits = sl.UsageBits,
                        ThumbSlotNumber = sl.Metadata.ThumbSlotNumber
                    });
        }

        public long FileId { get; set; }
        public long SlotNumber { get; set; }
        public int Index { get; set; }
        public long UsageBits { get; set; }
        /// <summary>
        /// This is nullable because the projected metadata value is a nullable long.
        /// </summary>
        public long? ThumbSlotNumber { get; set; }
    }
}
