/*
 * Captures a file's creation time, last-write time, size and check time when the item is built,
 * then copies them onto the tracked File row when the queued item is applied. The values are
 * frozen at construction, so later changes on disk or in the file system object do not affect what
 * gets written. HandleFile only assigns properties, and saving is left to the caller's context.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using System;

    using SolriNix.DoublePics.StoreModel;
    using SolriNix.VirtualFileSystem;

    /// <summary>
    /// Pending updates to the <see cref="File"/> rows that fall outside of requirements for a clock-tick consistency.
    /// These include creation/modification dates and size. Also packaged are last changed date/time (to be set in the
    /// same manner) and last checked date/time that should reflect the time the stat-reading operation began.
    /// </summary>
    internal sealed class DelayedFileCharacteristics : DelayedFileChangeItem
    {
        private readonly DateTime lastChecked;

        private readonly DateTime createdUtc;

        private readonly DateTime modifiedUtc;

        private readonly long size;

        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedFileCharacteristics"/> class.
        /// </summary>
        /// <param name="file">
        /// The file statistics.
        /// Cannot be null.
        /// </param>
        /// <param name="info">
        /// The updated <see cref="File"/> file system properties object (for assigning the date/time and file size).
        /// Cannot be null.
        /// </param>
        /// <param name="realFileSize">
        /// The real file size; should be already used (cached) to update the file system properties object.
        /// It is cached because taking it out live might cause an exception.
        /// </param>
        /// <param name="lastChecked">
        /// The <see cref="File.LastChecked"/> value that should be updated alongside with characteristics.
        /// </param>
        public DelayedFileCharacteristics(
                ScanFileStatistics file, IVfsFile info, long realFileSize, DateTime lastChecked)
            : base(file, Kind.FileCharacteristics)
        {
            this.createdUtc = info.CreationDateTimeUtc;
            // The write time goes through ScanFileStatistics.GetLastWriteTimeUtc, while the
            // creation time is read straight from info.
            this.modifiedUtc = ScanFileStatistics.GetLastWriteTimeUtc(info);
            // The size comes from the cached argument rather than from info, so building this item
            // never needs a live size lookup.
            this.size = realFileSize;
            this.lastChecked = lastChecked;
        }

        /// <inheritdoc />
        public override int HandleFile(DoublePicsEntities context, File file)
        {
            file.CreatedUtc = this.createdUtc;
            file.ModifiedUtc = this.modifiedUtc;
            file.Size = this.size;
            file.LastChecked = this.lastChecked;
            // Always reports one operation for the four assignments, even when the values equal
            // what the row already held.
            return 1;
        }
    }
}
