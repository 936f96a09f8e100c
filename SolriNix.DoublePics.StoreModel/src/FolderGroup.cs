/*
 * Maps a named group that bundles folders. Folders and Folder.FolderGroups form a many-to-many
 * relation. Name is required, may not be empty, and is limited to 100 characters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolriNix.DoublePics.StoreModel
{
    public class FolderGroup
    {
        #region navigation properties

        /// <summary>
        /// Uses default equality, while Folder's own collections compare by reference.
        /// </summary>
        public virtual ICollection<Folder> Folders { get; protected set; } = new HashSet<Folder>();

        #endregion

        #region ctors

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!", false)]
        public FolderGroup()
        {
        }

        #endregion

        #region properties (persisted)

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long FoldergroupId { get; set; }

        [Required(AllowEmptyStrings = false), MaxLength(100)]
        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        #endregion
    }
}
