/*
 * Buffers the change items produced while scanning one folder and passes them in chunks to the
 * abstract ProcessDelayedItems. Each public setter builds an item through an extension method on
 * the file statistics and sends it to AddDelayedItem. AddDelayedItem flushes whenever the buffer
 * reaches its initial capacity. Complete sends whatever is left, marked as the complete folder,
 * and after it succeeds no further items are accepted.
 */
using System;
using System.Collections.Generic;
using SolriNix.DoublePics.StoreModel;
using SolriNix.VirtualFileSystem;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
  /// <summary>
  /// Defines useful stuff for cooperative concurrent processing of <see cref="File">Files in a <see cref="Folder"/>.<br/>
  /// This class is part of a cooperative concurrent system that allows
  /// lock free parallel work on any <see cref="Folder"/>/<see cref="File"/>.
  /// </summary>
  public abstract class FolderWithDelayedChangeItems : FolderCounters
  {
    /// <summary>
    /// A list of tasks that should update file usages in database.<br/>
    /// If the list's Capacity is reached, it gets queued for one DB-transaction,
    /// and a new list is created.
    /// </summary>
    [CanBeNull] private readonly List<DelayedChangeItem> delayedChanges;

    /// <summary>
    /// When true, the final <see cref="delayedChanges"/>-aggregate was sent, and no more items are accepted.
    /// </summary>
    private bool complete;

    /// <summary>
    /// Receives each flushed chunk on the thread that filled the buffer, after the buffer lock has
    /// been released.
    /// </summary>
    protected abstract void ProcessDelayedItems(DelayedChangeItemsForFolder bulk);

    protected FolderWithDelayedChangeItems(int runningNumber, [NotNull] Folder folder, int chunkSize = 1024) : base(runningNumber, folder.ToVfs())
    {
      // The capacity set here is the flush threshold: with the default of 1024, the 1024th added
      // item triggers a chunk. Clear keeps the capacity, so it stays the threshold for every later
      // chunk.
      delayedChanges = new List<DelayedChangeItem>(chunkSize);

      Folder = folder;
    }

    public Folder Folder { get; }

    public void SetFileHashes(ScanFileStatistics file, Dictionary<HashSource, HashValueStorage> hashes)
    {
      AddDelayedItem(file.DelayFileHashes(hashes));
    }

    public void SetFileCharacteristics(ScanFileStatistics file, [NotNull] IVfsFile info, long realFileSize, DateTime? lastChecked = null)
    {
      // When no time is given, the check is stamped with the current UTC time.
      AddDelayedItem(file.DelayFileCharacteristics(info, realFileSize, lastChecked ?? DateTime.UtcNow));
    }

    public void FileInvalidateExistingFrames(ScanFileStatistics file)
    {
      AddDelayedItem(file.DelayFileInvalidateExistingFrames());
    }

    public void FileTrimOldFrames(ScanFileStatistics file,  int highestFrameIndex, bool success, int decoderVersion)
    {
      AddDelayedItem(file.DelayFileTrimFrames(highestFrameIndex, success, decoderVersion));
    }

    /// <param name="file"></param>
    /// <param name="decodeProbingFlags">mask of the decoder-flags that were needed to open the File.</param>
    /// <param name="error">The occurred exception and whether it was thrown at another place, or is just the result of encoding the image.</param>
    public void SetScanStatus(ScanFileStatistics file, DecoderFlags decodeProbingFlags, [CanBeNull] Tuple<Exception, ScanErrorSource> error)
    {
      AddDelayedItem(file.DelayScanStatus(decodeProbingFlags, error));
    }

    public void SetFileSlotData(ScanFileStatistics file, long slotNumber, [CanBeNull] ImageInformation imageData, long usageBits, [CanBeNull] Guid? fastPreviewMd5, [CanBeNull] long? thumbSlotNumber, [CanBeNull] Dictionary<Pattern, Tuple<Exception, ScanErrorSource>> errors)
    {
      AddDelayedItem(file.DelaySlotData(slotNumber, imageData, usageBits, fastPreviewMd5, thumbSlotNumber, errors));
    }

    public void SetFileExternalImageFrame(ScanFileStatistics file, long slotNumber, string externalRelativePath, long size, [NotNull] byte[] md5)
    {
      AddDelayedItem(file.DelayExternalImageFrame(slotNumber, externalRelativePath, size, md5));
    }

    public void SetFileImageMetadata(ScanFileStatistics file, long slotNumber, [CanBeNull] MetadataInfo metadata)
    {
      AddDelayedItem(file.DelayImageMetadata(slotNumber, metadata));
    }

    public void Complete()
    {
      CheckComplete();
      // The final chunk may be partial or empty, and it is the only one sent with FolderIsComplete
      // set to true.
      var bulk = new DelayedChangeItemsForFolder(Folder, delayedChanges.AsReadOnly(), true);
      ProcessDelayedItems(bulk);
      // Set only after processing returns, so if the final chunk throws, the buffer is not marked
      // complete.
      complete = true;
    }

    protected void AddDelayedItem([CanBeNull] DelayedChangeItem item)
    {
      CheckComplete();
      // A null item is ignored without touching the buffer.
      if (item == null)
        return;
      // Every item must belong to this folder; the batch processor checks the same rule again.
      if (item.File.FolderId != Folder.FolderId)
        throw new ArgumentException("FolderId mismatch!", nameof(item));

      DelayedChangeItem[] chunk;
      
      lock (delayedChanges)
      {
        delayedChanges.Add(item);

        // Below capacity the item just waits; Count reaching Capacity is the only flush trigger.
        if (delayedChanges.Count < delayedChanges.Capacity)
          return;

        // trick: race-condition here is unavoidable, so save time with lock ...
        chunk = delayedChanges.ToArray();
        // The snapshot and Clear happen under the lock, so each item lands in exactly one chunk.
        // The chunk is processed after the lock is released, so other threads can keep adding in
        // the meantime.
        delayedChanges.Clear();
      }
      var bulk = new DelayedChangeItemsForFolder(Folder, chunk, false);
      ProcessDelayedItems(bulk);
    }

    private void CheckComplete()
    {
      if (complete)
        throw new InvalidOperationException("already completed!");
    }
  }
}
