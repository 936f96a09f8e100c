/*
 * Stamps a newly found file with the item's creation time as both its Added and LastChecked
 * values, so both mark when the item was queued rather than when it is applied, and it always
 * reports one operation.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using SolriNix.DoublePics.StoreModel;

    /// <summary>
    /// Represents a new <see cref="File"/> preserved in <see cref="ScanFileStatistics"/>.
    /// Is assigned the <see cref="P:File.Added"/> value and
    /// the <see cref="P:File.LastChecked"/> value to identify the moment of processing this <see cref="File"/>.
    /// </summary>
    internal sealed class DelayedNewFile : DelayedFileChangeItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedNewFile"/> class.
        /// </summary>
        /// <param name="file">
        /// The file statistics.
        /// Cannot be null.
        /// </param>
        public DelayedNewFile(ScanFileStatistics file)
            : base(file, Kind.NewFile)
        {
        }

        /// <inheritdoc />
        public override int HandleFile(DoublePicsEntities context, File file)
        {
            // Both fields share one timestamp, so a file added in this pass has equal Added and
            // LastChecked values.
            file.Added = this.ItemCreationUtc;
            file.LastChecked = this.ItemCreationUtc;
            return 1;
        }
    }
}
