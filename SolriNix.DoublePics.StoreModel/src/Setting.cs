/*
 * Stores one versioned settings record, keyed by a version number that the caller assigns, with
 * its slot source, minimum version and creator.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolriNix.DoublePics.StoreModel {
    public class Setting {
        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public Setting() { }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public virtual short Version { get; set; }

        /// <summary>
        /// Nullable, so a record can exist without a creating user.
        /// </summary>
        [ForeignKey(nameof(CreationUser))]
        public virtual long? CreationUserId { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(1000)]
        public virtual string SlotSource { get; set; }

        public virtual short MinimumVersion { get; set; }

        public virtual DateTime CreationTime { get; set; }

        public virtual User CreationUser { get; set; }
    }
}
