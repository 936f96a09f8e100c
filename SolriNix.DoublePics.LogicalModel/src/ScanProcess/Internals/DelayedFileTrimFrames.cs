/*
 * Holds the result of a frame-decoding pass for a file: the highest frame index still referenced,
 * whether the pass succeeded and the decoder version, all fixed at construction. It also supplies
 * InvalidFormat, the Format marker that DelayedFileInvalidateExistingFrames writes into the Images
 * rows of a file whose frames are being decoded again, along with a class logger. HandleFile
 * removes the file's slots above that index and writes the decoding state onto the file.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess.Internals
{
    using System.Data.Entity;
    using System.Linq;

    using SolriNix.DoublePics.StoreModel;
    using SolriNix.VirtualFileSystem;

    using NLog;

    /// <summary>
    /// An item defining removing outdated images (image slots) at the end of a <see cref="File"/>.
    /// Also assigns <see cref="File.FrameDecodingInProgress"/> and most significantly
    /// the <see cref="File.AllFramesDecoded"/>.
    /// </summary>
    internal sealed class DelayedFileTrimFrames : DelayedFileChangeItem
    {
        /// <summary>
        /// A format value used to invalidate existing frames.
        /// </summary>
        public const string InvalidFormat = "~";

        /// <summary>
        /// An object that is able to write logging data to the NLog infrastructure.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The highest index of frame referenced by database. Not including outdated (but existing, whether frozen or not)
        /// slots.
        /// </summary>
        private readonly int highestFrameIndex;

        /// <summary>
        /// A flag indicating whether the processing was performed successfully.
        /// </summary>
        private readonly bool success;

        /// <summary>
        /// The decoder version copied to <see cref="File.FramesDecoderVersion"/>. Used to tell that all frames has been
        /// decoded with a given decoder version.
        /// </summary>
        private readonly int decoderVersion;

        /// <summary>
        /// Initializes a new instance of the <see cref="DelayedFileTrimFrames"/> class.
        /// </summary>
        /// <param name="file">
        /// The file statistics.
        /// Cannot be null.
        /// </param>
        /// <param name="highestFrameIndex">
        /// The highest index of frame referenced by database. Not including outdated (but existing, whether frozen
        /// or not) slots.
        /// </param>
        /// <param name="success">
        /// Indicates whether the call was successful.
        /// </param>
        /// <param name="decoderVersion">
        /// The decoder version copied to <see cref="File.FramesDecoderVersion"/>. Might be zero if something went wrong
        /// when invoking the library or when reading error code there. Otherwise must be positive.
        /// </param>
        public DelayedFileTrimFrames(
            ScanFileStatistics file, int highestFrameIndex, bool success, int decoderVersion)
            : base(file, Kind.TrimFrames)
        {
            // The index counts only slots still referenced, so outdated slots, frozen or not, lie
            // outside it.
            this.highestFrameIndex = highestFrameIndex;
            // Success and decoder version are stored independently, and nothing here checks that
            // they agree.
            this.success = success;
            // Zero is accepted here and marks a failed library call or error-code read, and any
            // other value is expected to be positive.
            this.decoderVersion = decoderVersion;
        }

        /// <inheritdoc />
        public override int HandleFile(DoublePicsEntities context, File file)
        {
            var operationsCount = 0;

            // A newly added file has no stored slots beyond those of this batch, so only stored
            // files are queried. Each outdated slot takes along the rows that point at it; its
            // number is found free again when the slot provider is next built.
            if (context.Entry(file).State != EntityState.Added)
            {
                var outdatedSlots = context.Entry(file).Collection(StoreModel.File.ImagesExpression).Query()
                    .Where(sl => sl.Index > this.highestFrameIndex)
                    .ToList();
                foreach (var slot in outdatedSlots)
                {
                    context.FalsePositives.RemoveRange(slot.FalsePositivesHigher.Concat(slot.FalsePositivesLower).ToList());
                    context.ServerHits.RemoveRange(slot.ServerHits.ToList());
                    context.ImageSearchGroups.RemoveRange(slot.SearchGroups.ToList());
                    context.ImagePatternErrors.RemoveRange(slot.ImagePatternErrors.ToList());
                    context.ImageCategories.RemoveRange(slot.ImageCategories.ToList());
                    if (slot.ExternalImageFrame != null)
                    {
                        context.ExternalImageFrames.Remove(slot.ExternalImageFrame);
                    }

                    if (slot.Metadata != null)
                    {
                        context.ImageMetadata.Remove(slot.Metadata);
                    }

                    context.ImageSlots.Remove(slot);
                    operationsCount++;
                }

                if (outdatedSlots.Count > 0)
                {
                    logger.Debug("removed {0} outdated slots of file #{1}", outdatedSlots.Count, file.FileId);
                }
            }

            // The remaining frames are valid only when the pass succeeded; the decoder version is
            // written either way, zero marking a failed pass.
            file.HighestFrameIndex = this.highestFrameIndex;
            file.AllFramesDecoded = this.success;
            file.FrameDecodingInProgress = false;
            file.DecoderVersion = this.decoderVersion;
            return operationsCount + 1;
        }
    }
}
