/*
 * Persists one scanned file as an Entity Framework entity, and packs its decoder state into the
 * single DecoderFlags column: the flag bits and a decoder version share that value. The boolean
 * properties and DecoderVersion read and write it through ReadFlag, WriteFlag and a bit mask. The
 * static constructor builds expression trees once, so queries can name the collections and the
 * server-search flag. DoRecursiveDetach detaches a file's images, their children, its scan error
 * and then the file itself, and it detaches a hash only when that hash's usage counter, kept with
 * Interlocked, is zero. HasSameHash compares two files by their size and their MD5 bytes.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Threading;
using JetBrains.Annotations;
using NLog;

using SolriNix.EF.Tools;
using SolriNix.DoublePics.StoreModel.Helpers;

namespace SolriNix.DoublePics.StoreModel
{
    public class File : CloneableStorageBase<File>, ITinyFileInfo, IScanErrorHolder, IDetachable
    {
        #region consts

        /// <summary>
        /// Marks the low 27 bits of DecoderFlags, where the decoder version is kept, and leaves the
        /// upper bits to the flags. For example, a stored value of 0x0800_0003 yields version 3.
        /// </summary>
        public const int DecoderVersionBitMask = 0x07FF_FFFF;

        /// <summary>
        /// These fields are built by hand in the static constructor, and each is a one-parameter
        /// lambda over a File.
        /// </summary>
        public static readonly Expression<Func<File, ICollection<Hash>>> HashesExpression;
        public static readonly Expression<Func<File, ICollection<ImageSlot>>> ImagesExpression;
        public static readonly Expression<Func<File, ICollection<ImageCategory>>> CategoriesExpression;
        public static readonly Expression<Func<File, bool>> HasServerSearchResultFlagExpression;

        private static readonly Logger logger;

        #endregion
        #region fields

        /// <summary>
        /// This counter is changed only through ChangeUsageCounter and is read through
        /// DetachPreventingUsageCounter. For a hash, a nonzero count keeps DoRecursiveDetach from
        /// detaching it.
        /// </summary>
        private int detachPreventingUsageCounter;

        #endregion
        #region nav. properties

        /// <summary>
        /// The initializers make sure a newly built object has empty, non-null collections before
        /// any loading takes place.
        /// </summary>
        public virtual ICollection<Hash> Hashes { get; protected set; } = new HashSet<Hash>();
        public virtual ICollection<ContainerFileFolder> ContainerFileFolders { get; protected set; } = new HashSet<ContainerFileFolder>();
        public virtual ICollection<ImageSlot> Images {get;protected set;} = new HashSet<ImageSlot>();
        public virtual ICollection<ImageCategory> Categories { get;protected set; } = new HashSet<ImageCategory>();

        #endregion

        #region ctor

        /// <summary>
        /// static cstr
        /// </summary>
        static File()
        {
            // Expressions
            {
                // GetMethod finds the getter by its accessor name. If the name did not match, it
                // would return null, Expression.Property would throw, and the type initializer
                // would fail for every use of File.
                var file = Expression.Parameter(typeof(File), "file");
                HashesExpression = Expression.Lambda<Func<File, ICollection<Hash>>>(Expression.Property(file, typeof(File).GetMethod("get_Hashes",
                                                                                                                                 new Type[] { })), file);
                // Each lambda gets its own new parameter expression.
                file = Expression.Parameter(typeof(File), "file");
                ImagesExpression = Expression.Lambda<Func<File, ICollection<ImageSlot>>>(Expression.Property(file, typeof(File).GetMethod("get_Images",
                                                                                                                                  new Type[] { })), file);
                file = Expression.Parameter(typeof(File), "file");
                CategoriesExpression = Expression.Lambda<Func<File, ICollection<ImageCategory>>>(Expression.Property(file, typeof(File).GetMethod("get_Categories",
                                                                                                                                   new Type[] { })), file);

                file = Expression.Parameter(typeof(File), "file");
                // Builds file => (int)(DecoderFlags)((int)file.DecoderFlags &
                // (int)HasServerSearchResult) == (int)HasServerSearchResult, the same test that
                // ReadFlag makes. Expression.And does not accept enum operands, so both sides are
                // first converted to int.
                HasServerSearchResultFlagExpression = Expression.Lambda<Func<File, bool>>(Expression.Equal
                                                                                          (
                                                                                           Expression.Convert
                                                                                           (
                                                                                            Expression.Convert
                                                                                            (
                                                                                             Expression.And
                                                                                             (
                                                                                              Expression.Convert
                                                                                              (
                                                                                               Expression.Property(file, typeof(File).GetMethod("get_DecoderFlags", new Type[] { })),
                                                                                               typeof(int)                                                               
                                                                                              ),
                                                                                              Expression.Convert
                                                                                              (
                                                                                               Expression.Constant(DecoderFlags.HasServerSearchResult),
                                                                                               typeof(int)
                                                                                              )
                                                                                             ),
                                                                                             typeof(DecoderFlags)
                                                                                            ),
                                                                                            typeof(int)
                                                                                           ),
                                                                                           Expression.Convert
                                                                                           (
                                                                                            Expression.Constant(DecoderFlags.HasServerSearchResult),
                                                                                            typeof(int)
                                                                                           )
                                                                                          ),
                                                                                          file);
            }
            // loggers
            logger = LogManager.GetCurrentClassLogger();
        }
        /// <summary>
        /// cstr
        /// </summary>
        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!", error: false)]
        public File()
        {
            
        }

        #endregion
        #region persistence props

        /// <summary>
        /// The database assigns this key on insert, and CloneStorageValues never copies it.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long FileId {get;set;}

        /// <summary>
        /// The name is the file name alone and must be non-empty, with at most 1000 characters.
        /// GetFullPathString adds the folder path in front of it.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [MaxLength(1000)]
        public virtual string Name { get; set; }

        public virtual DateTime Added { get; set; }

        public virtual DateTime LastChecked { get; set; }

        public virtual DateTime CreatedUtc { get; set; }

        public virtual DateTime ModifiedUtc { get; set; }

        public virtual long Size { get; set; }

        /// <summary>
        /// The property is stored in the ParentFolderId column and serves as the foreign key of the
        /// ParentFolder navigation.
        /// </summary>
        [Column("ParentFolderId")]
        [ForeignKey("ParentFolder")]
        public virtual long FolderId { get; set; }

        /// <summary>
        /// One value holds both the flag bits and the decoder version. Change it through WriteFlag
        /// or DecoderVersion so that one part does not overwrite the other.
        /// </summary>
        public virtual DecoderFlags DecoderFlags { get; set; }

        public virtual int? HighestFrameIndex { get; set; }

        public virtual long? ScanErrorId { get; set; }

        public virtual string ScanErrorMessage { get; set; }

        public virtual Folder ParentFolder { get; set; }

        public virtual ScanError ScanError { get; set; }

        #endregion
        #region runtime props

        /// <summary>
        /// This setter is write-only and exists only to serve the interface, so any scan error
        /// message given through IScanErrorHolder is stored in ScanErrorMessage.
        /// </summary>
        [NotMapped]
        string IScanErrorHolder.Message { set {ScanErrorMessage = value;} }

        [NotMapped]
        public bool FrameDecodingInProgress
        {
            // All five flag properties follow the same pattern: the getter reads one bit and the
            // setter calls WriteFlag, which does not assign when the bit already has the requested
            // value.
            get => ReadFlag(DecoderFlags.FrameDecodingInProgress);
            set => WriteFlag(DecoderFlags.FrameDecodingInProgress, value);
        }

        [NotMapped]
        public bool AllFramesDecoded
        {
            get => ReadFlag(DecoderFlags.AllFramesDecoded);
            set => WriteFlag(DecoderFlags.AllFramesDecoded, value);
        }

        [NotMapped]
        public bool HasServerSearchResult
        {
            get => ReadFlag(DecoderFlags.HasServerSearchResult);
            set => WriteFlag(DecoderFlags.HasServerSearchResult, value);
        }

        [NotMapped]
        public bool ProbedImage
        {
            get => ReadFlag(DecoderFlags.ProbedImage);
            set => WriteFlag(DecoderFlags.ProbedImage, value);
        }

        [NotMapped]
        public bool ProbedMovie
        {
            get => ReadFlag(DecoderFlags.ProbedMovie);
            set => WriteFlag(DecoderFlags.ProbedMovie, value);
        }

        [NotMapped]
        public int DecoderVersion
        {
            // Masks out the flag bits, so only the version number is left.
            get => (int)DecoderFlags & DecoderVersionBitMask;
            // Keeping only the bits in DecoderFlags.All removes the old version. The new value is
            // masked, so bits above the mask are dropped. For example, setting 0x0800_0005 stores
            // version 5.
            set { var flags = DecoderFlags & DecoderFlags.All;                       // remove old version
                  var nextState = (DecoderFlags) ((value & DecoderVersionBitMask) | (int)flags);
                  // The assignment is skipped when nothing changes, just as in WriteFlag.
                  if(nextState != DecoderFlags)
                      DecoderFlags = nextState;
                }
        }

        /// <summary>
        /// Passing null gives the path from the root, with no relative folder.
        /// </summary>
        [NotMapped]
        [Obsolete("MediaManager verwenden")]
        public string FullPath => GetFullPathString(null);

        /// <summary>
        /// Returns null when there is no MD5 hash. SingleOrDefault throws when more than one hash
        /// has the acronym MD5.
        /// </summary>
        [NotMapped]
        public Hash Md5Hash => Hashes.SingleOrDefault(h=>h.Source.Acronym=="MD5");
        
        [NotMapped]
        public int DetachPreventingUsageCounter => detachPreventingUsageCounter;

        #endregion
        #region methods

        /// <summary>
        /// The bytes come out in Guid.ToByteArray order. That order differs from the Guid's usual
        /// string form in its first eight bytes.
        /// </summary>
        public static string Md5GuidToString(Guid guid)
        {
            return Hash.BytesToString(guid.ToByteArray());
        }

        /// <summary>
        /// The new object is created through the target context's set, as the obsolete constructor
        /// requires. Only scalar values are copied: the key, FolderId, ScanErrorId and all
        /// navigations are left for the caller to set.
        /// </summary>
        public override File CloneStorageValues(DoublePicsEntities targetContext)
        {
            var file = targetContext.Files.Create();

            file.Name = Name;
            file.Added = Added;
            file.LastChecked = LastChecked;
            file.CreatedUtc = CreatedUtc;
            file.ModifiedUtc = ModifiedUtc;
            file.Size = Size;
            file.DecoderFlags = DecoderFlags;
            file.HighestFrameIndex = HighestFrameIndex;
            file.ScanErrorMessage = ScanErrorMessage;

            return file;
        }

        /// <summary>
        /// Returns the counter's value after the change. Interlocked makes concurrent increments
        /// and decrements safe from lost updates. An unknown direction throws before the counter is
        /// touched.
        /// </summary>
        public int ChangeUsageCounter(UsageChange direction, string debugReason)
        {
            int detachPreventingUsageCounter;
            switch (direction)
            {
                case UsageChange.Inc:
                    detachPreventingUsageCounter=Interlocked.Increment(ref this.detachPreventingUsageCounter);
                    break;

                case UsageChange.Dec:
                    detachPreventingUsageCounter=Interlocked.Decrement(ref this.detachPreventingUsageCounter);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(direction), direction, "Unhandled switch-case");
            }

            return detachPreventingUsageCounter;
        }

        /// <summary>
        /// Each collection is copied to an array before it is walked, because detaching may change
        /// the collection while it is being enumerated. Children are handed to detachProc before
        /// the entity that owns them.
        /// </summary>
        public void DoRecursiveDetach(Action<object> detachProc)
        {
            foreach (var image in Images.ToArray())
            {
                foreach (var imageCategory in image.ImageCategories.ToArray())
                    detachProc(imageCategory);
                foreach (var imagePatternError in image.ImagePatternErrors.ToArray())
                    detachProc(imagePatternError);
                if (image.ExternalImageFrame != null)
                    detachProc(image.ExternalImageFrame);
                if (image.Metadata != null)
                    detachProc(image.Metadata);

                detachProc(image);
            }
            if (ScanError != null)
                detachProc(ScanError);
            // The hashes are captured before this file is detached, so the later loop does not
            // read the collection after the detach call.
            var hashes = Hashes.ToArray();
            detachProc(this);
            // The foreach cast requires every hash to implement IDetachable. A hash whose counter
            // is not zero stays attached, together with its own related entities.
            foreach (IDetachable hash in hashes)
                if(hash.DetachPreventingUsageCounter==0)
                    hash.DoRecursiveDetach(detachProc);
        }
        
        /// <summary>
        /// Returns true only when every bit of flag is set. A flag of zero therefore always returns
        /// true.
        /// </summary>
        public bool ReadFlag(DecoderFlags flag)
        {
            return ((DecoderFlags & flag) == flag);
        }

        /// <summary>
        /// Setzt ein Flag
        /// </summary>
        /// <returns>true für eine Änderung des Flags</returns>
        public bool WriteFlag(DecoderFlags flag, bool value)
        {
            // For example, if flags is ProbedImage and value is true for ProbedMovie, nextFlags
            // holds both bits and the method returns true. Setting ProbedImage to true again
            // returns false.
            var flags = DecoderFlags;
            var nextFlags = value 
                                ? flags | flag
                                : flags & ~flag;
            if (nextFlags == flags)
                return false;

            DecoderFlags = nextFlags;
            return true;
        }

        /// <summary>
        /// Aufzählen der Ordner-Kategorien (die der Ordner auch (recursive) besitzt)
        /// </summary>
        /// <returns>Key=Category, Value=Ordner, zu dem die zugehörige Kategorie gehört</returns>
        public IEnumerable<KeyValuePair<CategoryValue, Folder>> EnumerateFolderCategories()
        {
            // Delegates to the parent folder, and gives an empty sequence when no parent is
            // loaded.
            return
                ParentFolder?.EnumerateFolderCategories()
                ?? Enumerable.Empty<KeyValuePair<CategoryValue, Folder>>();
        }

        /// <summary>
        /// Returns false if the sizes differ or if either file has no MD5 hash, so two unhashed
        /// files never count as equal. A null other throws.
        /// </summary>
        public bool HasSameHash(File other)
        {
            var thisHash = Md5Hash;
            var otherHash = other.Md5Hash;

            return (Size == other.Size)
                && thisHash != null
                && otherHash != null
                && thisHash.Value.SequenceEqual(otherHash.Value);
        }

        /// <summary>
        /// With no ParentFolder, the path starts with "???" followed by the separator, for example
        /// "???\a.jpg" on Windows. Otherwise the folder appends its own path, and relativeFolderId
        /// is passed to it unchanged.
        /// </summary>
        public string GetFullPathString(long? relativeFolderId=null)
        {
            // build full path name
            var fullPath = new System.Text.StringBuilder();
            if (ParentFolder == null) {
                fullPath.Append("???" + System.IO.Path.DirectorySeparatorChar);
            }
            else {
                ParentFolder.BuildFullPath(fullPath, System.IO.Path.DirectorySeparatorChar, relativeFolderId);
            }
            fullPath.Append(Name);
            return fullPath.ToString();
        }

        #endregion
    }
}
