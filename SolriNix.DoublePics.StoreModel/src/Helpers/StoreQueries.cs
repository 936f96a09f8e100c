/*
 * Builds reusable LINQ queries and expression trees over DoublePicsEntities for callers to compose
 * or run. Files fall into four classes: with no images they are unknown or data, depending on any
 * AllProbes flag; with images they are image or movie, depending on ProbedMovie. A file's main
 * image slot is the one with the lowest non-negative Index. False-positive marks are stored per
 * pair, with the lower slot number on the left.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.StoreModel.Helpers
{
  public static class StoreQueries
  {
    /// <summary>
    /// The four element-type expressions are mutually exclusive and together match every file.
    /// </summary>
    public static readonly Expression<Func<File, bool>> ElementTypeUnknownExpression = 
      file => !file.Images.Any() && (file.DecoderFlags & DecoderFlags.AllProbes) == DecoderFlags.None;

    public static readonly Expression<Func<File, bool>> ElementTypeDataExpression =
      file => !file.Images.Any() && (file.DecoderFlags & DecoderFlags.AllProbes) != DecoderFlags.None;

    public static readonly Expression<Func<File, bool>> ElementTypeImageExpression =
      file => file.Images.Any() && (file.DecoderFlags & DecoderFlags.ProbedMovie) == DecoderFlags.None;

    public static readonly Expression<Func<File, bool>> ElementTypeMovieExpression =
      file => file.Images.Any() && (file.DecoderFlags & DecoderFlags.ProbedMovie) != DecoderFlags.None;

    /// <summary>
    /// Equal RootPaths match, so a folder counts as its own sub-folder and its own parent.
    /// </summary>
    public static readonly Expression<Func<Folder, Folder, bool>> IsSubFolderExpression =
      (origin, candidate) => candidate.RootPath.StartsWith(origin.RootPath);

    public static readonly Expression<Func<Folder, Folder, bool>> IsParentFolderExpression =
      (origin, candidate) => origin.RootPath.StartsWith(candidate.RootPath);

    public static IQueryable<ScanError> LoadScanErrorsForFile(DoublePicsEntities context, long fileId)
    {
      // A scan error matches if it links to the file directly or through a pattern error on one of
      // the file's images.
      return context.ScanErrors.Where(se => se.Files.Any(fi => fi.FileId == fileId) ||
                                            se.ImagePatternErrors.Any(ipe => ipe.Image.FileId == fileId));
    }

    public static ImageSlot LoadImageSlotWithMetadata(DoublePicsEntities context, long slotNumber)
    {
      return context.ImageSlots.Include(sl => sl.Metadata).Single(sl => sl.SlotNumber == slotNumber);
    }

    /// <summary>
    /// Lädt genau einen Bilder-Platz für eine Datei; und zwar genau den, der für „die“ Datei
    /// eigentlich benutzt wird.
    /// </summary>
    public static ImageSlot LoadMainImageSlotFromFileId(DoublePicsEntities context, long fileId)
    {
      // Returns null when no slot qualifies and throws if two slots share the lowest index.
      return MainImageSlotFromFileId(context, fileId).SingleOrDefault();
    }

    public static IQueryable<ImageSlot> MainImageSlotFromFileId(DoublePicsEntities context, long fileId)
    {
      // Example: slots with Index -1, 0 and 2 give lowest 0, so only the slot at 0 is returned. A
      // slot with negative Index is never chosen.
      return context.ImageSlots
                    .Where(sl => sl.File.FileId == fileId)
                    .Select(sl => new
                    {
                      sl,
                      lowest = sl.File.Images.AsQueryable().Select(ImageSlot.IndexExpression).Where(idx => idx >= 0).Min(),
                    })
                    .Where(it => it.sl.Index == it.lowest)
                    .Select(it => it.sl);
    }

    public static IQueryable<ImageSlot> MainImageSlotsFromFileIds(DoublePicsEntities context,
      ICollection<long> fileIDs)
    {
      // The ids are stored on the connection before FilterByVirtualPurePrimaryKeys is applied with
      // the same context, keyed on FileId.
      context.Connection.SetPurePrimaryKeyVirtualTableData(fileIDs);

      return context.ImageSlots.FilterByVirtualPurePrimaryKeys(context, sl => sl.FileId)
                    .Select(sl => new
                    {
                      sl,
                      lowest = sl.File.Images.AsQueryable().Select(ImageSlot.IndexExpression).Where(idx => idx >= 0).Min(),
                    })
                    .Where(it => it.sl.Index == it.lowest)
                    .Select(it => it.sl);
    }


    public static bool CheckForFalsePositives(IQueryable<File> fileQuery)
    {
      var imagesQuery = fileQuery.SelectMany(fi => fi.Images);
      var leftFalsePositivesQuery = imagesQuery.SelectMany(sl => sl.FalsePositivesLower);
      var rightFalsePositivesQuery = imagesQuery.SelectMany(sl => sl.FalsePositivesHigher);

      // Returns true if any image of any file in the query takes part in a mark, on either side.
      return leftFalsePositivesQuery.Any() || rightFalsePositivesQuery.Any();
    }

    public static FalsePositiveKind GetFalsePositiveKind(DoublePicsEntities context, long sl1, long sl2)
    {
      long lower;
      long higher;
      // The pair is ordered because marks are looked up from the lower slot. Example: sl1 = 7 and
      // sl2 = 3 give lower 3 and higher 7.
      if (sl2 > sl1)
      {
        lower = sl1;
        higher = sl2;
      }
      else
      {
        lower = sl2;
        higher = sl1;
      }

      // With no mark, this returns the default FalsePositiveKind.
      return context.ImageSlots.Where(leftSlot => leftSlot.SlotNumber == lower)
        .SelectMany(leftSlot => leftSlot.FalsePositivesHigher, (leftSlot, fp) => new {leftSlot, fp})
        .Where(it => it.fp.ImageHigher.SlotNumber == higher)
        .Select(it => it.fp.Kind)
        .SingleOrDefault();
    }

    public static IQueryable<ImageCategory> CategoriesForImageSlot(DoublePicsEntities context,
      ImageSlot image)
    {
      // The image must not be null, since its SlotNumber is read at once.
      return CategoriesForImageSlot(context, image.SlotNumber);
    }

    public static IQueryable<ImageCategory> CategoriesForImageSlot(DoublePicsEntities context,
      long slotNumber)
    {
      return context.ImageCategories.Where(ic => ic.Image.SlotNumber == slotNumber)
        .Where(ImageCategory.IsEnabledAndTopExpression);
    }

    [CanBeNull]
    public static HashSource FindHashSource(DoublePicsEntities context, string acronym)
    {
      // Returns null for an unknown acronym and throws if the acronym occurs twice.
      return context.HashSources.SingleOrDefault(hs => hs.Acronym == acronym);
    }

    [CanBeNull]
    public static Hash FindHash(DoublePicsEntities context, long hashSourceId, byte[] hashBytes)
    {
       return context.Hashes.SingleOrDefault(h => h.SourceId == hashSourceId && h.Value == hashBytes);
    }

    public static IQueryable<File> FindFilesByHash(DoublePicsEntities context, long hashSourceId, byte[] hashBytes)
    {
      // Unlike FindHash, this query is not run here, and it returns the files of every matching
      // hash row.
      return context.Hashes.Where(h => h.SourceId == hashSourceId && h.Value == hashBytes)
        .SelectMany(h => h.Files);
    }


    /// <summary>
    /// Selects the folder and every folder below it by their RootPath; no folder selects all.
    /// </summary>
    public static Expression<Func<Folder, bool>> BuildRecursiveChildrenExpression([CanBeNull] Folder folder)
    {
      if (folder == null)
        return candidate => true;
      var rootPath = folder.RootPath;
      return candidate => candidate.RootPath.StartsWith(rootPath);
    }

    /// <summary>
    /// Selects the folder and every folder above it by their RootPath; no folder selects all.
    /// </summary>
    public static Expression<Func<Folder, bool>> BuildRecursiveParentsExpression([CanBeNull] Folder folder)
    {
      if (folder == null)
        return candidate => true;
      var rootPath = folder.RootPath;
      return candidate => rootPath.StartsWith(candidate.RootPath);
    }

    public static Expression<Func<File, long?>> BuildMd5HashIdExpression()
    {
      // Sums the Ids of the file's hashes whose source acronym is MD5.
      return file => file.Hashes
        .Where(h => h.Source.Acronym == "MD5")
        .Sum(h => h.Id);
    }

  }
}
