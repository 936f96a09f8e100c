/*
 * Records the outcome of probing a file. Two flag bits become the ProbedImage and ProbedMovie
 * booleans, the optional error is passed with the file to ScanError.Assign, and LastChecked is set
 * to the item's creation time. The count is fixed at two regardless of what actually changed.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using System;

    using SolriNix.DoublePics.StoreModel;

    using LinqKit;

    /// <summary>
    /// Represents the scan status of a <see cref="File"/>.
    /// Assigns the <see cref="File.ProbedImage"/> and <see cref="File.ProbedMovie"/> fields
    /// and also stores scan errors.
    /// Also updates <see cref="File.LastChecked"/>.
    /// </summary>
    internal sealed class DelayedScanStatus : DelayedFileChangeItem
    {
        /// <summary>
        /// The decode probing flags assigned to this <see cref="File"/>.
        /// </summary>
        private readonly DecoderFlags decodeProbingFlags;

        /// <summary>
        /// A <see cref="ScanError"/> introduced with this sweep or <c>null</c> if none were located.
        /// </summary>
        private readonly Tuple<Exception, ScanErrorSource> error;

        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedScanStatus"/> class.
        /// </summary>
        /// <param name="file">
        /// The file statistics.
        /// Cannot be null.
        /// </param>
        /// <param name="decodeProbingFlags">
        /// The decode probing flags. Only individual flag bits are used initializing
        /// <see cref="File.ProbedImage"/> and <see cref="File.ProbedMovie"/>.
        /// </param>
        /// <param name="error">
        /// If not <c>null</c>, a <see cref="Tuple{T1,T2}"/> containing a <see cref="Exception"/> descendant
        /// and a <see cref="ScanErrorSource"/> indicating the part of application from which the scan error was
        /// returned.
        /// </param>
        public DelayedScanStatus(
            ScanFileStatistics file,
            DecoderFlags decodeProbingFlags,
            Tuple<Exception, ScanErrorSource> error)
            : base(file, Kind.ScanStatus)
        {
            this.decodeProbingFlags = decodeProbingFlags;
            this.error = error;
        }

        /// <inheritdoc />
        public override int HandleFile(DoublePicsEntities context, File file)
        {
            // Each flag is tested on its own bit. For example, flags holding only
            // MayContainMultipleFrames give ProbedImage false and ProbedMovie true.
            file.ProbedImage = (this.decodeProbingFlags & DecoderFlags.MayContainImage) != 0;
            file.ProbedMovie = (this.decodeProbingFlags & DecoderFlags.MayContainMultipleFrames) != 0;

            // The ScanError reference is loaded first so that Assign works with the file's current
            // error row rather than an unloaded navigation property.
            context.Entry(file).Reference(fi => fi.ScanError).LoadIfNotLoaded();
            ScanError.Assign(file, context, this.error);
            file.LastChecked = this.ItemCreationUtc;
            return 2;
        }
    }
}
