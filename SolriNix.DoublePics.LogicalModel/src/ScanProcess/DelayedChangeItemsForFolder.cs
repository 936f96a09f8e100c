/*
 * Applies one batch of queued changes for a single folder in one database context and saves it
 * once. Items are grouped by file, and each group runs under a lock on its statistics object. The
 * database file is created when the group starts with NewFile and is otherwise loaded by ID, and
 * its usage counter is raised while the group runs. Slot items go through a per-file dictionary of
 * new or loaded slots, and the other items go to the file handler. After the save, the generated
 * keys of new files are copied back so that later batches can find those files.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using SolriNix.DoublePics.LogicalModel.ScanProcess.Internals;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;
using JetBrains.Annotations;
using NLog;
using SolriNix.EF.Tools46;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
  /// <summary>
  /// This class is part of a cooperative concurrent system that allows
  /// lock free parallel work on any <see cref="Folder">.
  /// </summary>
  public sealed class DelayedChangeItemsForFolder
  {
    /// <summary>
    /// Items are kept in queue order; grouping below keeps that order within each file, and the
    /// NewFile-first check depends on it.
    /// </summary>
    [NotNull] private readonly IReadOnlyCollection<DelayedChangeItem> changes;
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    internal DelayedChangeItemsForFolder([NotNull] Folder folder, [NotNull] IReadOnlyCollection<DelayedChangeItem> changes, bool folderIsComplete)
    {
      this.changes = changes;
      Folder = folder;
      FolderIsComplete = folderIsComplete;
    }

    public Folder Folder { get; }

    /// <summary>
    /// Shows whether a complete folder was enqueued.<br/>
    /// When <c>true</c>, this final enqueue can be used to also detect all subitems
    /// of the folder that were removed; no matter whether these items were already
    /// hashed or referenced within the database; removed items will also get cleaned
    /// from the database.
    /// </summary>
    public bool FolderIsComplete { get; }

    public int ItemsCount => changes.Count;

    public void Process([NotNull] ThreadedContextAccessor<DoublePicsEntities, DoublePicsDb>.WorkContext wc)
    {
      if (changes.Count == 0)
        return;
      long folderId = Folder.FolderId;
      // Every item must target this folder; a mixed batch is rejected before anything is changed.
      if (changes.Any(dci => dci.File.FolderId != folderId))
        throw new ArgumentException("all delayed change items must belong to the folder!", nameof(changes));

      Folder.StatisticsOutdated = true;

      // handle file-related stuff
      var newCreatedFiles = new Dictionary<ScanFileStatistics, StoreModel.File>();

      DoublePicsEntities db = wc.DB;

      // GroupBy keeps files in first-seen order and keeps each file's items in their original
      // order.
      foreach (var fileChanges in changes.GroupBy(dci => dci.File))
      {
        var file = fileChanges.Key;

        // only one thread at a time is allowed to modify a file; and all modifications should be already batched here ...
        lock (file)
        {
          // ReSharper disable once PossibleMultipleEnumeration
          var fileChangeItems = fileChanges.ToList();
          StoreModel.File dbFile;

          // Only the first item is checked. A file queued as new has NewFile as its earliest
          // change, and later batches reach it through the FileId written back at the end.
          if (fileChangeItems[0].ChangeKind == DelayedChangeItem.Kind.NewFile)
          {
            dbFile = db.Files.Create();
            dbFile.Name = file.Name;
            dbFile.CreatedUtc = file.CreatedUtc;
            dbFile.ModifiedUtc = file.ModifiedUtc;
            dbFile.Size = file.Size;
            dbFile.ParentFolder = Folder;

            newCreatedFiles.Add(file, dbFile);
          }
          else
          {
            // A file that is not new must already have its key, either from the database or from
            // the write-back at the end of an earlier batch.
            if (file.FileId < 1)
              throw new InvalidDataException("FileID must be > 0 at this point!");
            dbFile = db.Files.Find(file.FileId);

            if (dbFile == null)
              throw new ObjectNotFoundException($"File with ID {file.FileId} not found!");
          }

          // Raised before any change and lowered in finally, so the counter stays balanced even
          // when a handler throws.
          dbFile.ChangeUsageCounter(UsageChange.Increase, "grouped DelayedChangeItemsForFolder-bulk");
          try
          {
            // OK, we're now having the File loaded;
            // collect all modified ImageSlots

            var modifiedSlotsQuery = fileChangeItems.OfType<DelayedSlotChangeItem>();

            // get number of instances for pre-allocation below
            int modifiedSlotsCount = modifiedSlotsQuery.Select(dsci => dsci.SlotNumber).Distinct().Count();

            // prepare an empty Dictionary for tracking them
            var modifiedSlots = new Dictionary<long, ImageSlot>(modifiedSlotsCount); // variable limited by cache-size = page-size

            // for every delayed item
            foreach (var di in fileChangeItems)
            {
              // maybe slot related...
              var dsci = di as DelayedSlotChangeItem;

              if (dsci != null)
              {
                long slotNumber = dsci.SlotNumber;
                ImageSlot dbSlot;
                DbEntityEntry<ImageSlot> dbSlotEntry;

                // A NewSlot item creates and registers the entity. If the same slot number was
                // already created or loaded in this batch, Dictionary.Add throws.
                if (dsci.ChangeKind == DelayedChangeItem.Kind.NewSlot)
                {
                  // create and add new slot to collection
                  dbSlot = db.ImageSlots.Create();
                  dbSlot.Format = "?";
                  dbSlot.SlotNumber = slotNumber;
                  dbSlot.File = dbFile;
                  modifiedSlots.Add(slotNumber, dbSlot);
                  dbSlotEntry = db.Entry(dbSlot);
                }
                else if (modifiedSlots.TryGetValue(slotNumber, out dbSlot))
                {
                  // get from collection of modified slots
                  dbSlotEntry = db.Entry(dbSlot);
                }
                else
                {
                  // load from DB
                  dbSlot = StoreQueries.LoadImageSlotWithMetadata(db, slotNumber);
                  dbSlotEntry = db.Entry(dbSlot);
                  // A slot already marked as deleted in this context does not get its pattern
                  // errors loaded; it is skipped just below.
                  if (dbSlotEntry.State != EntityState.Deleted)
                    dbSlotEntry.Collection(sl => sl.ImagePatternErrors).Load();
                  // Cached so that later items for the same slot in this batch reuse the entity
                  // instead of querying again.
                  modifiedSlots.Add(slotNumber, dbSlot);
                }

                // Applies to cached and freshly loaded slots alike; the item is dropped with a
                // warning and the loop moves on to the next item.
                if (dbSlotEntry.State == EntityState.Deleted)
                {
                  logger.Warn("skip execute 'Kind.{0}' against deleted slot #{1}", dsci.ChangeKind, dbSlot.SlotNumber);
                  continue;
                }
                // The handler's result goes to the work context's lazy save; the file branch below
                // does the same with HandleFile.
                wc.SaveChangesLazy(dsci.HandleSlot(db, dbSlot));
              }
              else
              {
                // no, it's file-related
                wc.SaveChangesLazy(((DelayedFileChangeItem) di).HandleFile(db, dbFile));
              }
            }
          }
          finally
          {
            dbFile.ChangeUsageCounter(UsageChange.Decrease, "done DelayedChangeItemsForFolder-bulk");
          }
        }
      }

      // One save for the whole batch; new files only have real keys after this call.
      db.SaveChanges();
      // write back PK's of newly created Files

      foreach (var item in newCreatedFiles)
      {
        // Copies the generated keys into the shared statistics objects, so items for these files
        // in later batches take the load-by-ID path instead of creating the files again.
        item.Key.FileId = item.Value.FileId;
        item.Key.FolderId = item.Value.FolderId;
      }
    }
  }
}
