/*
 * Reads, creates, renames and deletes folder trees in the catalogue database and turns stored
 * folders into FolderInfo trees for callers. Each write method runs in its own database
 * transaction and throws a WarningException when input breaks a rule, such as a duplicate name
 * among siblings, a duplicate root key, an unknown id or a folder tree that still holds files.
 * Root folders are marked by a CustomParserRootFolder whose UniqueKey comes from BuildRootName, so
 * creating and renaming a root both go through that helper. Reading ends in CreateInfoForFolders
 * and CreateInfoForFolder, which call each other to walk down subfolders until the level budget
 * runs out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.Public.DoublePics.REST.Types.Folders;

namespace SolriNix.DoublePics.LogicalModel.DbOperations
{
  public static class FolderOperations
  {
    public static List<FolderInfo> GetAllFolders(int? maxLevels, DoublePicsEntities context, CancellationToken cancellation)
    {
      // Loads all root folder entities into the context first, so they are already tracked when
      // the top-level folders are read.
      context.RootFolders.Load();

      // Top-level folders are those without a parent; their subfolders come in later, while the
      // info tree is built.
      var folders = context.Folders.AsCancellable(cancellation).Where(fo => fo.ParentFolder == null)
                           .ToList();

      // A null maxLevels means no depth limit: int.MaxValue is only ever decremented, so it cannot
      // overflow.
      return CreateInfoForFolders(folders, maxLevels ?? int.MaxValue);
    }

    // ReSharper disable once UnusedMethodReturnValue.Global
    public static FolderInfo CreateNewFolder(FolderInfo folderInfo, long? parentFolderId, DoublePicsEntities context)
    {
      // Both SaveChanges calls below share this transaction; if anything throws before Commit,
      // disposing it rolls all inserts back.
      using (var tran = context.Database.BeginTransaction())
      {
        // Built before the branch because a new root both checks this key for uniqueness and
        // stores it, e.g. name "Holiday" gives key "root:Holiday".
        var unifiedRootKey = BuildRootName(folderInfo.Name);

        Folder parentFolder;
        if (parentFolderId != null)
        {
          parentFolder = context.Folders.SingleOrDefault(fo => fo.FolderId == parentFolderId.Value);
          if (parentFolder == null)
          {
            throw new WarningException("ParentFolderId not found!");
          }

          // Only direct siblings under the parent are checked; names inside the submitted Subs
          // tree are not compared with each other.
          if (context.Folders.Any(fo => fo.ParentFolderId == parentFolderId && fo.Name == folderInfo.Name))
          {
            throw new WarningException($"The parent folder already contains a folder with name '{folderInfo.Name}'!");
          }
        }
        else
        {
          parentFolder = null;
          // Root names are kept unique through the root key, not through Folder.Name, so two roots
          // may not share a name.
          if (context.CustomParserRootFolders.Any(cprf => cprf.UniqueKey == unifiedRootKey))
          {
            throw new WarningException($"There is already a root folder with name '{folderInfo.Name}'!");
          }
        }

        var newLeaves = new List<Folder>();

        // Builds the whole submitted tree in memory and collects every folder without Subs into
        // newLeaves.
        var newFolder = CreateNewFolder(context, folderInfo, newLeaves);

        // A new root needs a CustomParserRootFolder as its RootDetails and is added to the set
        // directly; a child only needs to be attached to its parent's SubFolders.
        if (parentFolder == null)
        {
          var customParserRootFolder = context.CustomParserRootFolders.Create();
          customParserRootFolder.ParserGUID = MediaManager.UserCreatedRootGuid;
          customParserRootFolder.UniqueKey = unifiedRootKey;
          newFolder.RootDetails = customParserRootFolder;
          context.Folders.Add(newFolder);
        }
        else
        {
          parentFolder.SubFolders.Add(newFolder);
        }
        
        // The first save stores the tree so that parent links exist before the leaves are handled
        // below.
        context.SaveChanges();

        // calling this inside recursion fails because the children don't know their parents yet
        foreach (var lea in newLeaves)
        {
          lea.EnsureRootPathIsSet();
        }

        context.SaveChanges();
        tran.Commit();

        // Returns the full new tree with no depth limit.
        return CreateInfoForFolder(newFolder, Int32.MaxValue);
      }
    }

    // ReSharper disable once UnusedMethodReturnValue.Global
    public static FolderInfo UpdateFolder(FolderInfo folderInfo, DoublePicsEntities context)
    {
      // A null Subs passes, because null > 0 is false; only a non-empty list is refused.
      if (folderInfo.Subs?.Count > 0)
      {
        throw new WarningException("Cannot modify a structure! (Don't transmit Subs.)");
      }

      using (var tran = context.Database.BeginTransaction())
      {
        // The related category, category value and root details are loaded here, so the
        // assignments and the root-key check below can see them.
        var folder = context.Folders.Include(fo => fo.IntegrationCategory).Include(fo => fo.CategoryValue)
                            .Include(fo => fo.RootDetails).SingleOrDefault(fo => fo.FolderId == folderInfo.Id);
        if (folder == null)
        {
          throw new WarningException("FolderId not found!");
        }

        // The sibling query runs only when the name changes and leaves the folder itself out, so
        // saving an unchanged name never fails.
        if (folderInfo.Name != folder.Name
            && context.Folders.Where(fo => fo.ParentFolderId == folder.ParentFolderId && fo.FolderId != folder.FolderId)
                      .Any(fo => fo.Name == folderInfo.Name))
        {
          throw new WarningException(
            $"The new folder name '{folderInfo.Name}' is already present at the same hierarchy level!");
        }

        // Omitting IntegrationCategory or CategoryValue clears it on the folder; Single throws if
        // a given id does not exist.
        var integrationCat = folderInfo.IntegrationCategory != null
                               ? context.Categories.Single(c => c.CategoryId == folderInfo.IntegrationCategory.Value)
                               : null;
        var categoryValue = folderInfo.CategoryValue != null
                              ? context.CategoryValues.Single(cv => cv.UniqueId == folderInfo.CategoryValue.Value)
                              : null;

        var root = folder.RootDetails as CustomParserRootFolder;
        // The root key is renamed only while it still equals the key built from the current name,
        // e.g. "root:Old" becomes "root:New" when "Old" is renamed to "New".
        if (root != null && root.UniqueKey == BuildRootName(folder.Name))
        {
          root.UniqueKey = BuildRootName(folderInfo.Name);
        }

        folder.Name = folderInfo.Name;
        folder.IntegrationCategory = integrationCat;
        folder.CategoryValue = categoryValue;

        context.SaveChanges();
        tran.Commit();

        // don't send children (because they are failing with JSON-Serialization anyway)
        return CreateInfoForFolder(folder, 0);
      }
    }

    // ReSharper disable once UnusedMethodReturnValue.Global
    public static int DeleteFolder(long folderId, DoublePicsEntities context)
    {
      // The file check and both removals run in one transaction, so a failure leaves the tree in
      // place.
      using (var tran = context.Database.BeginTransaction())
      {
        var folder = context.Folders.SingleOrDefault(fo => fo.FolderId == folderId);
        if (folder == null)
        {
          throw new WarningException("FolderId not found!");
        }

        // The expression selects this folder and every folder below it; folderTree stays a query
        // and is run again by each use below.
        var recursiveParentExpression = StoreQueries.BuildRecursiveChildrenExpression(folder);
        var folderTree = context.Folders.Where(recursiveParentExpression);

        // Counts files across the whole tree, so a single file in any subfolder blocks the delete.
        var filesCount = folderTree.SelectMany(fo => fo.Files).Count();
        if (filesCount > 0)
        {
          throw new WarningException($"The folder structure contains {filesCount} files! [Must be empty]");
        }

        context.Folders.RemoveRange(folderTree);
        // The root details of any folder in the tree are removed together with the folders.
        context.RootFolders.RemoveRange(
          folderTree.Where(fo => fo.RootDetails != null).Select(fo => fo.RootDetails));

        var updates = context.SaveChanges();
        tran.Commit();

        // Returns the count reported by SaveChanges for the deleted entries.
        return updates;
      }
    }

    #region Internal/Private Helpers

    /// <summary>
    /// Keys in the "root:" form, e.g. "root:Photos", tell user-created root keys apart by prefix
    /// and name.
    /// </summary>
    private static string BuildRootName(string folderName)
    {
      return "root:" + folderName;
    }

    /// <summary>
    /// Works depth first: each submitted folder becomes a new entity whose children are created and
    /// attached before it is returned. A folder with null or empty Subs is added to leaves, so in a
    /// tree A(B, C(D)) the leaves are B and D.
    /// </summary>
    private static Folder CreateNewFolder(DoublePicsEntities context, FolderInfo info, List<Folder> leaves)
    {
      var newFolder = context.Folders.Create();
      newFolder.IntegrationCategoryId = info.IntegrationCategory;
      newFolder.Name = info.Name;

      if (info.CategoryValue != null)
      {
        // Single throws when the category value id is unknown, which aborts the surrounding
        // transaction.
        newFolder.CategoryValue = context.CategoryValues.Single(cv => cv.UniqueId == info.CategoryValue.Value);
      }

      if (info.Subs != null && info.Subs.Count > 0)
      {
        foreach (var sub in info.Subs)
        {
            var newSub = CreateNewFolder(context, sub, leaves);
            newFolder.SubFolders.Add(newSub);
        }
      }
      else
      {
        leaves.Add(newFolder);
      }

      return newFolder;
    }


    /// <summary>
    /// Orders folders by NonNullName after the optional filter; a null collection gives an empty
    /// list.
    /// </summary>
    private static List<FolderInfo> CreateInfoForFolders(ICollection<Folder> folders, int maxLevels, Func<Folder, bool> filter = null)
    {
      var infos = new List<FolderInfo>(folders != null ? folders.Count : 0);

      var relevantFolders = (IEnumerable<Folder>)folders;
      if (filter != null)
      {
        relevantFolders = relevantFolders.Where(filter);
      }

      infos.AddRange(
        relevantFolders.OrderBy(fo => fo.NonNullName)
                       .Select(fo => CreateInfoForFolder(fo, maxLevels)));
      return infos;
    }

    /// <summary>
    /// At maxLevels 0 Subs is null but SubsCount still holds the real number of children. With
    /// maxLevels 1 the folder lists its direct children, and their Subs are null. When the folder
    /// has an IntegrationCategoryId, children whose CategoryId equals it are left out of Subs,
    /// though still counted in SubsCount.
    /// </summary>
    private static FolderInfo CreateInfoForFolder(Folder folder, int maxLevels)
    {
      return new FolderInfo
             {
               Id = folder.FolderId,
               // fix possibly bad DB content Name
               Name = MediaManager.ReplaceControlCharacters(folder.NonNullName),
               VirtualizationState = folder.VirtualizationState,
               CategoryValue = folder.CategoryValue?.UniqueId,
               IntegrationCategory = folder.IntegrationCategoryId,
               SubsCount = folder.SubFolders.Count,
               Subs = (maxLevels == 0)
                        ? null
                        : CreateInfoForFolders(folder.SubFolders,
                                               maxLevels - 1,
                                               sub => folder.IntegrationCategoryId != null
                                                        ? sub.CategoryId != folder.IntegrationCategoryId
                                                        : true)
             };
    }

    #endregion
  }
}
