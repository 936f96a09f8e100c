/*
 * Maps a tree of folders to the Folders table and keeps in-memory helpers beside the mapped
 * columns. Each folder holds a case-insensitive index of its children by name, which only the Name
 * and ParentFolder setters maintain. It also holds a RootPath, made by appending this folder's
 * encoded ID and a backslash to the parent's RootPath. A Flags field stores status bits, and its
 * low two bits hold the integration status. RootPath needs database-assigned IDs, so it is built
 * after SaveChanges, either lazily by EnsureRootPathIsSet or for a whole subtree by
 * RebuildFullFolderTree. Prebuilt and recursive expressions let queries select folders by flag
 * state or by subtree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;
using SolriNix.Public.DoublePics.REST.Types.Folders;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.StoreModel
{
    [Table(TableName)]
    public class Folder : CloneableStorageBase<Folder>, IFolderFilterProvider, IComparable
    {
        public const string TableName = "Folders";
        /// <summary>
        /// Built in the static constructor as folder =&gt; folder.Files; SubFoldersExpression is
        /// built the same way for SubFolders.
        /// </summary>
        public static readonly Expression<Func<Folder, ICollection<File>>> FilesExpression;
        public static readonly Expression<Func<Folder, ICollection<Folder>>> SubFoldersExpression;
        /// <summary>
        /// These four predicates are built in the static constructor as expression trees over
        /// Flags, so they can be passed to IQueryable.Where; the exact masks and comparisons are
        /// listed there.
        /// </summary>
        public static readonly Expression<Func<Folder, bool>> StatisticsOutdatedExpression;
        public static readonly Expression<Func<Folder, bool>> PendingIntegrationExpression;
        public static readonly Expression<Func<Folder, bool>> FailedIntegrationExpression;
        public static readonly Expression<Func<Folder, bool>> SuccessIntegrationExpression;

        /// <summary>
        /// Ends every segment of RootPath, so Depth can count separators; the Base64 alphabet below
        /// contains no backslash.
        /// </summary>
        private const char RootPathSeparator = '\\';
        /// <summary>
        /// Digit alphabet of exactly 64 symbols, matching Base64Length, that ToRootId uses to
        /// encode folder IDs.
        /// </summary>
        private const string Base64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ!#$%&'()+,-./:;<=>@[_]^`{|}~";
        private const ushort Base64Length = 64;
        /// <summary>
        /// Selects the two lowest bits of Flags, which hold the IntegrationStatus; the other bits
        /// are independent flags such as StatisticsOutdated.
        /// </summary>
        private const int IntegrationStatusMask = 3;

        #region fields

        private Folder parentFolder;
        private string name;
        /// <summary>
        /// In-memory index of children, keyed by name and ignoring case. Only the ParentFolder and
        /// Name setters change it, so GetSubFolderByName and GetOrCreateSubFolder only see children
        /// attached through those setters, never the SubFolders collection as loaded. Two siblings
        /// whose names differ only by case cannot both be indexed, because SortedDictionary.Add
        /// throws on a duplicate key.
        /// </summary>
        private readonly SortedDictionary<string, Folder> subFolderDict
            = new SortedDictionary<string, Folder>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region navigation properties

        /// <summary>
        /// All navigation collections compare entities by reference, so two distinct objects with
        /// equal IDs can both be present.
        /// </summary>
        [InversePropertyAttribute("ParentFolder")]
        public virtual ICollection<Folder> SubFolders { get; protected set; }
            = new HashSet<Folder>(ObjectReferenceEqualityComparer.Default);

        [InversePropertyAttribute("ParentFolder")]
        public virtual ICollection<File> Files { get; protected set; }
            = new HashSet<File>(ObjectReferenceEqualityComparer.Default);

        public virtual ICollection<FolderGroup> FolderGroups { get; protected set; } 
            = new HashSet<FolderGroup>(ObjectReferenceEqualityComparer.Default);

        public virtual ICollection<ServerExport> ServerExports { get; protected set; }
            = new HashSet<ServerExport>(ObjectReferenceEqualityComparer.Default);

        [Obsolete("StoreQueries.BuildRecursiveXXXExpression verwenden")]
        [InversePropertyAttribute("ChildFolder")]
        public virtual ICollection<ViewFolderHierarchy> RecursiveParents { get; protected set; }
            = new HashSet<ViewFolderHierarchy>(ObjectReferenceEqualityComparer.Default);

        #endregion

        #region ctors

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!", false)]
        public Folder()
        {
        }

        #endregion

        #region events

        /// <summary>
        /// Raised only when the StatisticsOutdated flag actually changes from false to true or from
        /// true to false; setting it to its current value raises nothing.
        /// </summary>
        public event Action StatisticsGotOutdated;

        #endregion

        #region properties (persisted)

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long FolderId { get; set; }

        [Required(AllowEmptyStrings = true), MaxLength(1000)]
        public virtual string Name
        {
            get
            {
                return name;
            }
            set
            {
                // Re-keys this folder in its parent's index. The old name is removed before the
                // new one is added, and renaming to a sibling's name (ignoring case) makes Add
                // throw.
                if (parentFolder != null)
                {
                    // change sorting key in parent folder
                    parentFolder.subFolderDict.Remove(name);
                    parentFolder.subFolderDict.Add(value, this);
                }

                name = value;
            }
        }

        /// <summary>
        /// A path consisting of the IDs (ToRootId) of this folder + all parent folders.
        /// </summary>
        [MaxLength(1000)]
        public virtual string RootPath { get; set; }

        public virtual FolderFlags Flags { get; protected set; }

        #endregion

        #region foreign keys

        [ForeignKey("CategoryValue"), Column(Order = 0)]
        public virtual long? CategoryId { get; protected set; }
        [ForeignKey("CategoryValue"), Column(Order = 1)]
        public virtual short? CategoryIndex { get; protected set; }

        [ForeignKey("ParentFolder")]
        public virtual long? ParentFolderId { get; set; }
        [ForeignKey("IntegrationCategory")]
        public virtual long? IntegrationCategoryId { get; set; }

        #endregion

        #region navigation properties

        public virtual Folder ParentFolder
        {
            get
            {
                return parentFolder;
            }
            // Moves this folder's entry from the old parent's index to the new one. Because the
            // key is Name, Name must be set before ParentFolder is assigned, and
            // GetOrCreateSubFolder follows that order. Setting null only detaches the folder from
            // the old parent's index.
            set
            {
                parentFolder?.subFolderDict.Remove(name);

                if (value != null)
                    value.subFolderDict.Add(name, this);

                parentFolder = value;
            }
        }

        public virtual CategoryValue CategoryValue { get; set; }

        /// <summary>
        /// not null if folder is a root folder (c:\, \server\share, \\nas\share, \P1234)
        /// </summary>
        public virtual RootFolder RootDetails { get; set; }

        /// <summary>
        /// not null if folder is stored within file (e.g. zip)
        /// </summary>
        public virtual ContainerFileFolder ContainerDetails { get; set; }

        public virtual Category IntegrationCategory { get; set; }

        #endregion

        #region getter (not mapped properties)

        [NotMapped]
        bool IFolderFilterProvider.IsEntireDb => false;

        /// <summary>
        /// non null, virtual folder path, e.g. "C", "Folder (1)", "P3740"
        /// </summary>
        [NotMapped]
        public string NonNullName => Name.NullIfEmpty(true) ?? RootDetails?.ToString() ?? GetFullPathString();

        /// <summary>
        /// Counts separators in RootPath minus one. A root with RootPath "r\" has depth 0, its
        /// child "r\c\" has depth 1, and a folder with no RootPath yet reports -1.
        /// </summary>
        [NotMapped]
        public int Depth => (RootPath ?? string.Empty).Count(c => c == RootPathSeparator) - 1;

        [NotMapped, Obsolete("MediaManager verwenden")]
        public string FullPath => GetFullPathString();

        /// <summary>
        /// Resolved on each read, walking up the parents. A container folder is IsFile. A root is
        /// IsFileRoot when it is a file-system root and IsFile otherwise. Any other folder inherits
        /// its parent's state, except that a direct child of an IsFile folder becomes
        /// IsFileOrChild, and that value then passes down unchanged. A folder with no details and
        /// no parent is Unknown.
        /// </summary>
        [NotMapped]
        public virtual FolderVirtualizationState VirtualizationState
        {
            get
            {
                if (ContainerDetails != null)
                    return FolderVirtualizationState.IsFile;

                if (RootDetails != null)
                {
                    if (RootDetails.IsFileSystem)
                        return FolderVirtualizationState.IsFileRoot;
                    
                    return FolderVirtualizationState.IsFile;
                }

                if (ParentFolder != null)
                {
                    FolderVirtualizationState parentState = ParentFolder.VirtualizationState;
                    return parentState != FolderVirtualizationState.IsFile ? parentState : FolderVirtualizationState.IsFileOrChild;
                }

                return FolderVirtualizationState.Unknown;
            }
        }

        [NotMapped]
        public bool StatisticsOutdated
        {
            get
            {
                return ReadFlag(FolderFlags.StatisticsOutdated);
            }
            set
            {
                // WriteFlag returns true only when the bit changed, so the event fires once per
                // real transition.
                if (WriteFlag(FolderFlags.StatisticsOutdated, value))
                    StatisticsGotOutdated?.Invoke();
            }
        }

        [NotMapped]
        public IntegrationStatus IntegrationStatus
        {
            get
            {
                // Keeps only the low two bits. Flags 0b1110 reads as status 2.
                return (IntegrationStatus)((int)Flags & IntegrationStatusMask);
            }
            set
            {
                // Clears the low two bits and ORs in the new status. Flags 0b1101 set to status 2
                // gives 0b1110. Flags is written only when the result differs, so setting the same
                // status does not mark the entity as modified.
                var newFlags = (FolderFlags)(((int)Flags & ~IntegrationStatusMask) | (int)value);

                if (Flags != newFlags)
                    Flags = newFlags;
            }
        }

        #endregion

        public override Folder CloneStorageValues(DoublePicsEntities targetContext)
        {
            // Only Name is copied. The clone has no parent, flags, RootPath or category, and it
            // gets its own ID when the target context saves it.
            Folder clone = targetContext.Folders.Create<Folder>();

            clone.Name = Name;

            return clone;
        }

        Expression<Func<Folder, bool>> IFolderFilterProvider.GetFolderFilter(bool recursive)
        {
            // Copied into a local so the non-recursive expression compares against a captured long
            // instead of reading this entity's property when the query is translated.
            var folderId = FolderId;
            return (recursive == false
                ? (Expression<Func<Folder, bool>>)(fo => fo.FolderId == folderId)
                : BuildRecursiveChildrenExpression());
        }

        int IComparable.CompareTo(object obj)
        {
            // A non-Folder or null argument sorts this folder after it. The same instance, or the
            // same FolderId, counts as equal.
            var other = obj as Folder;
            if (other == null) return 1;
            if (ReferenceEquals(this, other) || FolderId == other.FolderId) return 0;

            // ensure correct ordering between folders in different leaf blocks (e.g. A\A, A\B, AA, B)
            if (ParentFolderId == other.ParentFolderId)
                return String.Compare(NonNullName, other.NonNullName, StringComparison.CurrentCulture);

            // With different parents, a root folder (no ParentFolderId) sorts before the folders
            // below it; other roots are ordered by the path comparison that follows.
            if (ParentFolderId == null && ReferenceEquals(other.FindRoot(), this)) return -1;
            if (other.ParentFolderId == null && ReferenceEquals(FindRoot(), other)) return 1;

            // Both stacks hold the folder and all its ancestors with the root on top, so popping
            // compares the two paths level by level from the root downward.
            var parents = BuildParentChain();
            var otherParents = other.BuildParentChain();
            int result;

            // Stops at the first level whose names differ. If one path runs out first, that folder
            // is an ancestor of the other's path and sorts first. Example: A\B against AA compares
            // "A" with "AA" at the root level, so A\B sorts before AA, as the comment above wants.
            do
            {
                var parent = parents.Count == 0 ? null : parents.Pop();
                var otherParent = otherParents.Count == 0 ? null : otherParents.Pop();

                if (parent == null) return -1;
                if (otherParent == null) return 1;

                result = String.Compare(parent.NonNullName, otherParent.NonNullName, StringComparison.CurrentCulture);

            } while (result == 0);

            return result;
        }

        public bool ReadFlag(FolderFlags flag)
        {
            return (Flags & flag) == flag;
        }

        /// <summary>
        /// Sets or clears every bit of flag at once and returns whether Flags changed. Callers such
        /// as StatisticsOutdated use the result to raise change events only on real transitions.
        /// </summary>
        public bool WriteFlag(FolderFlags flag, bool value)
        {
            var oldFlags = Flags;
            var newFlags = value ? oldFlags | flag : oldFlags & ~flag;

            if (newFlags == oldFlags)
                return false;

            Flags = newFlags;
            return true;
        }

        public Folder GetSubFolderByName(string name)
        {
            // Looks only in the in-memory name index, ignoring case; children that are loaded but
            // never passed through the ParentFolder setter are not found.
            return subFolderDict.TryGetValue(name).Value;
        }

        [NotNull]
        public Folder GetOrCreateSubFolder(string name, out bool isNew, IDbSet<Folder> folderSet)
        {
            // Returns an existing child of that name when one is indexed. Otherwise it creates a
            // proxy through folderSet.Create, names it and then attaches it, so Name is set before
            // the ParentFolder setter uses it as the key.
            if (!subFolderDict.TryGetValue(name, out var folder))
            {
                folder = folderSet.Create<Folder>();
                folder.Name = name;
                folder.ParentFolder = this;
                // Both the new child and this folder are marked as having outdated statistics,
                // which raises StatisticsGotOutdated on each one whose flag was not already set.
                folder.StatisticsOutdated = StatisticsOutdated = true;
                isNew = true;
            }
            else
                isNew = false;

            return folder;
        }

        public Folder FindRoot()
        {
            if (ParentFolder == null)
                return this;
            return ParentFolder.FindRoot();
        }

        /// <summary>
        /// Order matters. SaveChanges stores the new parent and the cleared RootPath first.
        /// EnsureRootPathIsSet then builds this folder's path from the new parent's path, and
        /// RebuildFullFolderTree recomputes it for the whole moved subtree and saves again.
        /// </summary>
        public void RelocateTo(Folder newParentFolder, DoublePicsEntities context)
        {
            ParentFolder = newParentFolder;
            RootPath = null;
            context.SaveChanges();
            EnsureRootPathIsSet();
            RebuildFullFolderTree(context, CancellationToken.None);
        }

        /// <summary>
        /// Returns how many folders got a RootPath, counting ancestors that also lacked one; an
        /// already set path returns 0 without checking whether it is still correct. GetRootId
        /// throws for a folder whose FolderId is still 0, so this must run after the folder and its
        /// missing ancestors are saved.
        /// </summary>
        public int EnsureRootPathIsSet()
        {
            if (RootPath != null)
                return 0;

            int upstreamUpdates;
            string parentPath;

            if (ParentFolder != null)
            {
                upstreamUpdates = ParentFolder.EnsureRootPathIsSet();
                parentPath = ParentFolder.RootPath;
            }
            else
            {
                upstreamUpdates = 0;
                parentPath = String.Empty;
            }

            // Example: with parent path "p\" and this folder's encoded ID "s", RootPath becomes
            // "p\s\"; a root gets just "s\".
            RootPath = parentPath + GetRootId() + RootPathSeparator;
            return upstreamUpdates + 1;
        }

        public Expression<Func<Folder, bool>> BuildRecursiveChildrenExpression()
        {
            return StoreQueries.BuildRecursiveChildrenExpression(this);
        }

        public Expression<Func<Folder, bool>> BuildRecursiveParentsExpression()
        {
            return StoreQueries.BuildRecursiveParentsExpression(this);
        }

        /// <summary>
        /// Walks from this folder up to the root, yielding each folder that has a CategoryValue
        /// together with that value, nearest first; a folder with none yields nothing.
        /// </summary>
        public IEnumerable<KeyValuePair<CategoryValue, Folder>> EnumerateFolderCategories()
        {
            var next = this;
            while (next != null)
            {
                var current = next.CategoryValue;
                if (current != null)
                    yield return new KeyValuePair<CategoryValue, Folder>(current, next);

                next = next.ParentFolder;
            }
        }

        /// <summary>
        /// Example: a folder "Pics" under a parentless folder "Old" with no root or container
        /// details gives "???\Old\Pics\" on Windows. Passing Old's FolderId as relativeFolderId
        /// gives "Pics\".
        /// </summary>
        public string GetFullPathString(long? relativeFolderId = null)
        {
            var baseSb = new StringBuilder();
            BuildFullPath(baseSb, Path.DirectorySeparatorChar, relativeFolderId);
            return baseSb.ToString();
        }

        public void RebuildFullFolderTree(DoublePicsEntities context, CancellationToken cancelToken)
        {
            var buildContext = new FullFolderTreeBuildContext(context, cancelToken);
            RebuildFullFolderTree(buildContext);
            // Batches of 10000 changes may already have been saved during the walk; this final
            // save is skipped on cancellation, so a cancelled rebuild can leave the tree partly
            // updated.
            if (!cancelToken.IsCancellationRequested)
                context.SaveChanges();
        }

        protected internal virtual void BuildFullPath(StringBuilder sb, char directorySeparatorChar,
            long? relativeFolderId)
        {
            try
            {
                // When the walk reaches relativeFolderId, that folder and everything above it add
                // nothing, which makes the result relative to it.
                if (FolderId == relativeFolderId)
                    return;

                ParentFolder?.BuildFullPath(sb, directorySeparatorChar, relativeFolderId);

                if (RootDetails != null)
                {
                    RootDetails.BuildFullPath(sb);
                    return;
                }

                if (ContainerDetails != null)
                {
                    ContainerDetails.BuildFullPath(sb, relativeFolderId);
                    return;
                }

                // Marks a chain that reaches no root folder, so the path still shows it is
                // incomplete.
                if (ParentFolder == null)
                    sb.Append("???" + directorySeparatorChar);

                sb.Append(Name);
            }
            finally
            {
                // Runs on every return path, ensuring each segment ends with exactly one
                // separator. An empty builder stays empty, so a relative path starting at
                // relativeFolderId has no leading separator.
                if (sb.Length > 0 && sb[sb.Length - 1] != directorySeparatorChar)
                    sb.Append(directorySeparatorChar);
            }
        }

        #region protected & internal

        /// <summary>
        /// Pre-order walk through the mapped SubFolders collection. Each child is corrected after
        /// its parent, so it always builds on the parent's corrected RootPath. Only the starting
        /// folder relies on its parent's stored path.
        /// </summary>
        protected internal void RebuildFullFolderTree(FullFolderTreeBuildContext buildContext)
        {
            if (buildContext.IsCancelled)
                return;

            // Unlike EnsureRootPathIsSet, this recomputes the path even when one is already set
            // and counts only real changes.
            var correctRootPath = (ParentFolder?.RootPath ?? String.Empty) + GetRootId() + RootPathSeparator;
            if (RootPath != correctRootPath)
            {
                RootPath = correctRootPath;
                buildContext.IncreaseChangeCounter();
            }

            foreach (var subFolder in SubFolders)
            {
                if (buildContext.IsCancelled)
                    return;
                subFolder.RebuildFullFolderTree(buildContext);
            }
        }

        /// <summary>
        /// Carries the context and token through one recursive rebuild and counts changed folders
        /// between intermediate saves.
        /// </summary>
        protected internal sealed class FullFolderTreeBuildContext
        {
            private readonly DoublePicsEntities context;
            private readonly CancellationToken cancellationToken;
            private int changeCounter = 0;

            internal FullFolderTreeBuildContext(DoublePicsEntities context, CancellationToken cancellationToken)
            {
                this.context = context;
                this.cancellationToken = cancellationToken;
            }

            public bool IsCancelled => cancellationToken.IsCancellationRequested;

            public void IncreaseChangeCounter()
            {
                // Saves after every 10000 changed RootPaths and restarts the count, which keeps
                // the number of pending changes bounded for large trees.
                if (++changeCounter >= 10000)
                {
                    context.SaveChanges();
                    changeCounter = 0;
                }
            }
        }

        #endregion

        #region private

        private static string ToRootId(ulong value)
        {
            // Encodes the ID through DortarenMath.ToBase with Base64Length and then with the
            // Base64 alphabet, both with 4. The result is this folder's RootPath segment.
            return DortarenMath.ToBase(DortarenMath.ToBase(Base64Length, value, 4), Base64, 4);
        }

        private string GetRootId()
        {
            // An unsaved folder still has FolderId 0, so it cannot get a RootPath segment yet.
            if (FolderId == 0L)
                throw new InvalidOperationException("Folder with ID 0 should never occur!");

            return ToRootId((ulong)FolderId);
        }

        private Stack<Folder> BuildParentChain()
        {
            // Capacity is taken from Depth + 1, but the loop walks the parentFolder field, so the
            // chain is complete even when RootPath is stale or missing.
            var results = new Stack<Folder>(Depth + 1);
            var nextParent = this;

            while (nextParent != null)
            {
                results.Push(nextParent);
                nextParent = nextParent.parentFolder;
            }

            return results;
        }

        #endregion

        static Folder()
        {
            // Each expression gets its own parameter and reads properties through their getter
            // methods.
            var folderParam = Expression.Parameter(typeof(Folder), "folder");
            FilesExpression = Expression.Lambda<Func<Folder, ICollection<File>>>(
                Expression.Property(folderParam, typeof(Folder).GetProperty("Files").GetGetMethod()), folderParam);

            folderParam = Expression.Parameter(typeof(Folder), "folder");
            SubFoldersExpression = Expression.Lambda<Func<Folder, ICollection<Folder>>>(
                Expression.Property(folderParam, typeof(Folder).GetProperty("SubFolders").GetGetMethod()), folderParam);

            folderParam = Expression.Parameter(typeof(Folder), "folder");
            // Equivalent to ((int)folder.Flags & (int)StatisticsOutdated) ==
            // (int)StatisticsOutdated, written with explicit int conversions around the bitwise
            // AND.
            StatisticsOutdatedExpression = Expression.Lambda<Func<Folder, bool>>(
                Expression.Equal(
                    Expression.Convert(
                        Expression.Convert(
                            Expression.And(
                                Expression.Convert(
                                    Expression.Property(
                                        folderParam,
                                        typeof(Folder).GetProperty(nameof(Folder.Flags)).GetGetMethod()), typeof(int)),
                                Expression.Convert(Expression.Constant(FolderFlags.StatisticsOutdated), typeof(int))), typeof(FolderFlags)),
                        typeof(int)),
                    Expression.Convert(
                        Expression.Constant(FolderFlags.StatisticsOutdated), typeof(int))),
                folderParam);

            folderParam = Expression.Parameter(typeof(Folder), "folder");
            // Masks Flags with SuccessIntegration and tests for CreatedIntegration. The failed and
            // success predicates below use the same mask and compare against FailedIntegration and
            // SuccessIntegration.
            PendingIntegrationExpression = Expression.Lambda<Func<Folder, bool>>(
                Expression.Equal(
                    Expression.Convert(
                        Expression.Convert(
                            Expression.And(
                                Expression.Convert(
                                    Expression.Property(
                                        folderParam,
                                        typeof(Folder).GetProperty(nameof(Folder.Flags)).GetGetMethod()), typeof(int)),
                                Expression.Convert(
                                    Expression.Constant(FolderFlags.SuccessIntegration),
                                    typeof(int))), typeof(FolderFlags)),
                        typeof(int)),
                    Expression.Convert(Expression.Constant(FolderFlags.CreatedIntegration), typeof(int))),
                folderParam);

            folderParam = Expression.Parameter(typeof(Folder), "folder");
            FailedIntegrationExpression = Expression.Lambda<Func<Folder, bool>>(
                Expression.Equal(
                    Expression.Convert(
                        Expression.Convert(
                            Expression.And(
                                Expression.Convert(
                                    Expression.Property(
                                        folderParam,
                                        typeof(Folder).GetProperty(nameof(Folder.Flags)).GetGetMethod()), typeof(int)),
                                Expression.Convert(
                                    Expression.Constant(FolderFlags.SuccessIntegration),
                                    typeof(int))), typeof(FolderFlags)),
                        typeof(int)),
                    Expression.Convert(Expression.Constant(FolderFlags.FailedIntegration), typeof(int))),
                folderParam);

            folderParam = Expression.Parameter(typeof(Folder), "folder");
            SuccessIntegrationExpression = Expression.Lambda<Func<Folder, bool>>(
                Expression.Equal(
                    Expression.Convert(
                        Expression.Convert(
                            Expression.And(
                                Expression.Convert(
                                    Expression.Property(
                                        folderParam,
                                        typeof(Folder).GetProperty(nameof(Folder.Flags)).GetGetMethod()), typeof(int)),
                                Expression.Convert(
                                    Expression.Constant(FolderFlags.SuccessIntegration),
                                    typeof(int))), typeof(FolderFlags)),
                        typeof(int)),
                    Expression.Convert(Expression.Constant(FolderFlags.SuccessIntegration), typeof(int))),
                folderParam);
        }
    }
}
