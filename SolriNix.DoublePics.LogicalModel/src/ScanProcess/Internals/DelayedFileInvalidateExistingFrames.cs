/*
 * Marks a file's frames for re-decoding by clearing its all-decoded flag, setting decoding in
 * progress and updating LastChecked, and for a file already stored it also resets its Images rows
 * with direct SQL.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using SolriNix.DoublePics.StoreModel;
    using SolriNix.VirtualFileSystem;

    /// <summary>
    /// Invalidates the existing frames of a <see cref="File"/> and marks the file as being decoded again.
    /// Also updates the last checked date/time.
    /// </summary>
    internal sealed class DelayedFileInvalidateExistingFrames : DelayedFileChangeItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedFileInvalidateExistingFrames"/> class.
        /// </summary>
        /// <param name="file">
        ///     The file statistics.
        /// Cannot be null.
        /// </param>
        public DelayedFileInvalidateExistingFrames(ScanFileStatistics file)
            : base(file, Kind.InvalidateExistingFrames)
        {
        }

        /// <inheritdoc />
        public override int HandleFile(DoublePicsEntities context, File file)
        {
            // A newly added file has no stored Images rows yet, so the SQL is skipped. The command
            // runs at once rather than at SaveChanges and sets UsageBits to 0 and Format to
            // InvalidFormat.
            if (context.Entry(file).State != System.Data.Entity.EntityState.Added)
            {
                context.Database.ExecuteSqlCommand("update Images set UsageBits={1}, Format={2} where FileId={0}", file.FileId, 0, DelayedFileTrimFrames.InvalidFormat);
            }

            file.AllFramesDecoded = false;
            file.FrameDecodingInProgress = true;
            file.LastChecked = this.ItemCreationUtc;
            return 1;
        }
    }
}
