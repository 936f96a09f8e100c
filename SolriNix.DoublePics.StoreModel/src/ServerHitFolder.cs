/*
 * Holds one server folder path used by hits of one export, with those hits grouped under it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolriNix.DoublePics.StoreModel {
    public class ServerHitFolder {
        public virtual ICollection<ServerHit> Hits { get; protected set; } = new HashSet<ServerHit>();

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public ServerHitFolder() { }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long ServerHitFolderId { get; set; }

        [ForeignKey(nameof(Export))]
        public virtual long ExportId { get; set; }

        /// <summary>
        /// Plain value with no foreign key, unlike ExportId; the key of this row is
        /// ServerHitFolderId.
        /// </summary>
        public virtual long ServerFolderId { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(1000)]
        public virtual string Path { get; set; }


        public virtual ServerExport Export { get; set; }
    }
}
