/*
 * Describes a storage medium as a kind of root folder, holding the volume facts read from a drive
 * and giving the folder tree its display text and path start. Instances come from a context's
 * Media set so they are proxies, and CloneStorageValues copies the stored volume facts into a new
 * medium of another context.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using SolriNix.Common;

namespace SolriNix.DoublePics.StoreModel {
    [Table(Medium.TableName)]
    public class Medium:RootFolder {
        public const string TableName = "Mediums";

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public Medium() { }

        public virtual long? TotalSize { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(1000)]
        public virtual string DefaultRootName { get; set; }

        public virtual string Description { get; set; }

        [MaxLength(50)]
        public virtual string DriveType { get; set; }

        [MaxLength(50)]
        public virtual string DriveFormat { get; set; }

        public virtual int? VolumeSerialNumber { get; set; }

        public virtual long? RootDirFileIndex { get; set; }

        /// <summary>
        /// Counts as a file system medium when no folder is loaded or the root folder has no parent
        /// folder id.
        /// </summary>
        [NotMapped]
        public override bool IsFileSystem => Folder == null || !Folder.ParentFolderId.HasValue;

        /// <summary>
        /// Falls back in order: the first line of Description cut to 50 characters with "..", then
        /// "Serial#" plus the serial number as eight hex digits (for -1 that gives
        /// "Serial#FFFFFFFF"), then DriveType and DriveFormat joined by " / ".
        /// </summary>
        public override string ShortDescription => Description?.GetAllLines().First()?.LimitTo(50, "..") ?? (VolumeSerialNumber.HasValue ? "Serial#" + VolumeSerialNumberHex : null) ?? (DriveType + " / " + DriveFormat);

        [NotMapped]
        public string VolumeSerialNumberHex => VolumeSerialNumber?.ToString("X8");

        public override string ToString() {
            return Description.NullIfEmpty() ?? DefaultRootName;
        }


        /// <summary>
        /// Copies only the scalar volume values; FolderId and Folder stay unset, so the caller
        /// links the clone into its folder tree.
        /// </summary>
        public override RootFolder CloneStorageValues(DoublePicsEntities targetContext) {
            Medium medium = targetContext.Media.Create();

            medium.TotalSize = TotalSize;
            medium.DefaultRootName = DefaultRootName;
            medium.Description = Description;
            medium.DriveType = DriveType;
            medium.DriveFormat = DriveFormat;
            medium.VolumeSerialNumber = VolumeSerialNumber;
            medium.RootDirFileIndex = RootDirFileIndex;

            return medium;
        }

        protected internal override void BuildFullPath([NotNull] StringBuilder sb) {
            sb.Append(DefaultRootName);
        }
    }
}
