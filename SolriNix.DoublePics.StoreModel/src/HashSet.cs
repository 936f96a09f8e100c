/*
 * Maps a named hash set, with its entries, import users, an optional category and a required
 * creating user. The class name does not clash with System.Collections.Generic.HashSet<T>, because
 * the generic type has a different arity. That is why new HashSet<HashSetEntry>() below still
 * creates the generic collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolriNix.DoublePics.StoreModel
{
    public class HashSet
    {
        #region navigation properties

        public virtual ICollection<HashSetEntry> Entries { get; protected set; } = new HashSet<HashSetEntry>();

        [InversePropertyAttribute("RelatedHashSet")]
        public virtual ICollection<HashSetImportUser> ImageCategoryApplyUser { get; protected set; } = new HashSet<HashSetImportUser>();

        #endregion

        #region ctors

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!", false)]
        public HashSet()
        {
        }

        #endregion

        #region properties (persisted)

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long Id { get; set; }
        [Required(AllowEmptyStrings = false), MaxLength(200)]
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        /// <summary>
        /// Not marked with ForeignKey; Entity Framework pairs it with the Category navigation by
        /// its name, so it is nullable like the category itself.
        /// </summary>
        public virtual long? CategoryId { get; set; }
        [ForeignKey("CreationUser")]
        public virtual long CreationUserId { get; set; }
        public virtual DateTime CreationTimeUtc { get; set; }

        public virtual Category Category { get; set; }
        [Required]
        public virtual User CreationUser { get; set; }

        #endregion
    }
}
