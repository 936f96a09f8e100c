/*
 * Holds the catalogue's view of one scanned file and turns each intended change into a
 * DelayedChangeItem that is written to the database later. LoadForFolder builds instances straight
 * from the Files table in one query projection; scan code then compares them with the file on disk
 * and calls the Delay methods. Several of those methods first update DecoderFlags or HasScanError
 * in memory under lock(this), so later checks on the same instance see the new state before the
 * queued item is applied. They return null when nothing has changed. TinySlotDetails carries
 * per-frame slot data, keyed by frame index in IndexInfo.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel.ScanProcess.Internals;
using SolriNix.DoublePics.StoreModel;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
    /// <summary>
    /// A plain value type, so lookups hand out copies, and a missing entry reads as zeros with no
    /// thumb slot.
    /// </summary>
    public struct TinySlotDetails
    {
        public long SlotNumber { get; set; }
        public long UsageBits { get; set; }
        [CanBeNull]
        public long? ThumbSlotNumber { get; set; }
    }

    public class ScanFileStatistics : TinyFileInfo
    {
        #region members

        [NotNull]
        public string Name { get; set; }

        public DateTime CreatedUtc
        {
            get;
            set;
        }

        public DateTime ModifiedUtc
        {
            get;
            set;
        }

        /// <summary>
        /// Md5, HashTreeHash and IndexInfo are not set by LoadForFolder and stay null after it.
        /// </summary>
        [CanBeNull]
        public byte[] Md5 { get; set; }

        [CanBeNull]
        public byte[] HashTreeHash { get; set; }

        public bool HasScanError { get; set; }

        public DecoderFlags DecoderFlags { get; set; }

        [CanBeNull]
        public Dictionary<int, TinySlotDetails> IndexInfo { get; set; }

        /// <summary>
        /// Combined BitMask of the hash sources already stored for the file, as summed in
        /// LoadForFolder.
        /// </summary>
        public long HashBitmask { get; set; }

        /// <summary>
        /// Returns a deferred query, so nothing is read until the caller enumerates it. folderId is
        /// copied to a local so that the query captures a plain value.
        /// </summary>
        [NotNull]
        public static IQueryable<T> LoadForFolder<T>([NotNull] DoublePicsEntities context, [NotNull] Folder folder)
            where T : ScanFileStatistics, new()
        {
            var folderId = folder.FolderId;
            // HasScanError is true for a file-level ScanError or any pattern error in the file's
            // images. HashBitmask sums each hash's source BitMask, and the cast to long? lets an
            // empty sum become null and then 0.
            return context.Files.Where(fi => fi.ParentFolder.FolderId == folderId).Select(fi =>
                new T
                {
                    // Different from constructor initialization: the LINQ expression tree can only include properties already written with their setter!
                    FileId = fi.FileId,
                    FolderId = fi.FolderId,
                    Name = fi.Name,
                    Size = fi.Size,
                    CreatedUtc = fi.CreatedUtc,
                    ModifiedUtc = fi.ModifiedUtc,
                    DecoderFlags = fi.DecoderFlags,
                    HasScanError = fi.ScanError != null || fi.Images.Any(sl => sl.ImagePatternErrors.Any()),
                    HashBitmask = fi.Hashes.Sum(h => (long?)h.Source.BitMask) ?? 0
                    // Order of Md5 and HashTreeHash cannot be read back from file. Have to check for:
                    // HashSourceWellknownValues.Any(hsEntry => (allMatching & hsEntry.BitMask) == hsEntry.BitMask)
                });
        }

        /// <summary>
        /// Falls back to the creation time when the file has no last write time, or when reading
        /// that time throws ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime GetLastWriteTimeUtc([NotNull] IVfsFile fileInfo)
        {
            try
            {
                return fileInfo.HasLastWriteDateTime ? fileInfo.LastWriteDateTimeUtc : fileInfo.CreationDateTimeUtc;
            }
            catch (ArgumentOutOfRangeException)
            {
                // Samba/CIFS origined shares return value which cannot be converted to Windows FILETIME when they are not set
                return fileInfo.CreationDateTimeUtc;
            }
        }

        #endregion

        #region Writer API

        /// <summary>
        /// Each Delay method only captures data; the returned item applies it to the database
        /// later.
        /// </summary>
        [NotNull]
        public DelayedChangeItem DelayNewFile()
        {
            return new DelayedNewFile(this);
        }

        [NotNull]
        public DelayedChangeItem DelayNewSlot(long slotNumber, int index)
        {
            return new DelayedNewSlot(this, slotNumber, index);
        }

        [NotNull]
        public DelayedChangeItem DelayFileHashes([NotNull] Dictionary<HashSource, HashValueStorage> hashes)
        {
            return new DelayedFileHashes(this, hashes);
        }

        [NotNull]
        public DelayedChangeItem DelaySlotData(long slotNumber, ImageInformation imageData,
            long usageBits, Guid? fastPreviewMd5, long? thumbSlotNumber,
            Dictionary<Pattern, Tuple<Exception, ScanErrorSource>> errors)
        {
            return new DelayedSlotData(this, slotNumber, imageData, usageBits, fastPreviewMd5, thumbSlotNumber, errors);
        }

        [NotNull]
        public DelayedChangeItem DelayExternalImageFrame(long slotNumber, string externalRelativePath,
            long size, byte[] md5)
        {
            return new DelayedExternalImageFrame(this, slotNumber, externalRelativePath, size, md5);
        }

        [NotNull]
        public DelayedChangeItem DelayImageMetadata(long slotNumber, MetadataInfo metadata)
        {
            return new DelayedImageMetadata(this, slotNumber, metadata);
        }

        /// <summary>
        /// Returns null when the file no longer exists, or when its creation time, last write time
        /// and size still match the stored ones, so unchanged files queue nothing. Only the
        /// comparison is locked; the item is built outside the lock.
        /// </summary>
        [CanBeNull]
        public DelayedChangeItem DelayFileCharacteristics([NotNull] IVfsFile info, long realFileSize,
            DateTime lastChecked)
        {
            lock (this)
            {
                if (!info.Exists || FileCharacteristicsMatch(info, realFileSize))
                    return null;
            }
            return new DelayedFileCharacteristics(this, info, realFileSize, lastChecked);
        }

        /// <summary>
        /// Clears ExistingFramesValid at once in memory, so the instance reports its frames as
        /// invalid before the queued change is written.
        /// </summary>
        [NotNull]
        public DelayedChangeItem DelayFileInvalidateExistingFrames()
        {
            lock (this)
            {
                DecoderFlags &= ~DecoderFlags.ExistingFramesValid;
            }
            return new DelayedFileInvalidateExistingFrames(this);
        }

        /// <summary>
        /// ExistingFramesValid is set only on success. The item is returned either way and carries
        /// success and decoderVersion.
        /// </summary>
        public DelayedChangeItem DelayFileTrimFrames(int highestFrameIndex, bool success, int decoderVersion)
        {
            if (success)
            {
                lock (this)
                {
                    DecoderFlags |= DecoderFlags.ExistingFramesValid;
                }
            }
            return new DelayedFileTrimFrames(this, highestFrameIndex, success, decoderVersion);
        }

        /// <summary>
        /// Only the probing bits of DecoderFlags are compared and replaced; other bits are kept.
        /// Returns null when those bits are unchanged and there is neither a stored nor a new
        /// error. Example: the new probing bits equal the stored ones, HasScanError is true and
        /// error is null; an item is returned and HasScanError is cleared.
        /// </summary>
        public DelayedChangeItem DelayScanStatus([CanBeNull] DecoderFlags decodeProbingFlags,
            [CanBeNull] Tuple<Exception, ScanErrorSource> error)
        {
            lock (this)
            {
                var hasScanError = error != null;
                var flags = decodeProbingFlags & DecoderFlags.ProbingMask;
                if ((DecoderFlags & DecoderFlags.ProbingMask) == flags && !hasScanError && !HasScanError)
                    return null;
                DecoderFlags = (DecoderFlags & ~DecoderFlags.ProbingMask) | flags;
                HasScanError = hasScanError;
            }
            return new DelayedScanStatus(this, decodeProbingFlags, error);
        }

        #endregion

        #region Helper

        /// <summary>
        /// A file matches only when its creation and last write times each differ by under 10 ms
        /// and its size is equal.
        /// </summary>
        public bool FileCharacteristicsMatch([NotNull] IVfsFile fileInfo, long realFileSize)
        {
            // File.Exists and FileInfo.Exists return false for stale network paths (when one of the interconnected
            //   systems reboots). After a 20-30 second retry interval they return the (correct) values again.
            //   The retry interval does not depend on FileInfo.Refresh calls.
            if (!CompareTimestamps(CreatedUtc, fileInfo.CreationDateTimeUtc))
                return false;
            // Goes through GetLastWriteTimeUtc, so a missing or unreadable last write time is
            // replaced by the creation time.
            var lwt = GetLastWriteTimeUtc(fileInfo);
            if (!CompareTimestamps(ModifiedUtc, lwt))
                return false;
            return Size == realFileSize;
        }

        /// <summary>
        /// Returns 0 when IndexInfo is null or the index is missing, because TryGetValue leaves
        /// result as the default struct.
        /// </summary>
        public long GetUsageBits(int index)
        {
            lock (this)
            {
                if (IndexInfo == null)
                    return 0;
                IndexInfo.TryGetValue(index, out var result);
                return result.UsageBits;
            }
        }

        /// <summary>
        /// Conditional on DEBUG, so calls to it are removed from release builds and the assertions
        /// never run there.
        /// </summary>
        [Conditional("DEBUG")]
        public void EnsureUtcDateTimesAreUtcKind()
        {
            // Bug in Entity Framework: DateTimeKind is not preserved when loading from sqlite
            Trace.Assert(CreatedUtc.Kind == DateTimeKind.Utc, "sqlite connection ignores DateTimeKind");
            Trace.Assert(ModifiedUtc.Kind == DateTimeKind.Utc, "sqlite connection ignores DateTimeKind");
        }

        /// <summary>
        /// Symmetric tolerance: timestamps 9.9 ms apart match, and timestamps 10 ms apart do not.
        /// </summary>
        private static bool CompareTimestamps(DateTime dt1, DateTime dt2)
        {
            return Math.Abs((dt1 - dt2).TotalMilliseconds) < 10;
        }

        #endregion
    }
}
