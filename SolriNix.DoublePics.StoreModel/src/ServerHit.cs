/*
 * Holds one hit of a server export: the local image slot and MD5 hash it matched, the server file,
 * image index and folder it came from, and how close the match was.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SolriNix.EF.Tools;

namespace SolriNix.DoublePics.StoreModel {
    public class ServerHit:IImplicitDetachable {
        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public ServerHit(){}

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long ServerHitId { get; set; }

        [ForeignKey(nameof(Export))]
        public virtual long ExportId { get; set; }

        [ForeignKey(nameof(Slot))]
        public virtual long SlotNumber { get; set; }

        [ForeignKey(nameof(Md5Hash))]
        public virtual long Md5HashId { get; set; }

        [ForeignKey(nameof(ServerFolder))]
        public virtual long ServerHitFolderId { get; set; }

        /// <summary>
        /// Server-side values with no foreign key, unlike the four columns above.
        /// </summary>
        public virtual long ServerFileId { get; set; }

        public virtual int ServerImageIndex { get; set; }

        public virtual bool HashMatch { get; set; }

        public virtual int Difference { get; set; }

        public virtual int Width { get; set; }

        public virtual int Height { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(1000)]
        public virtual string Name { get; set; }


        public virtual ServerExport Export { get; set; }

        public virtual ImageSlot Slot { get; set; }

        public virtual Hash Md5Hash { get; set; }

        public virtual ServerHitFolder ServerFolder { get; set; }

        /// <summary>
        /// Names the slot's File as the dependency of this hit, or null when no slot is loaded.
        /// </summary>
        IDetachable IImplicitDetachable.Dependency => Slot?.File;
    }
}
