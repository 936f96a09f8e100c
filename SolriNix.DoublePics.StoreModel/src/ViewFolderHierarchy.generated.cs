/*
 * Maps the ViewFolderHierarchy table, where each row links a parent folder to a child folder and
 * records a Distance between them, with both folders reachable as navigation properties.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SolriNix.DoublePics.StoreModel {
    [Table("ViewFolderHierarchy")]
    public class ViewFolderHierarchy {
        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public ViewFolderHierarchy() { }

        /// <summary>
        /// Must stay equal to the name in the Table attribute above.
        /// </summary>
        public const string TableName = "ViewFolderHierarchy";

        /// <summary>
        /// Parent id (order 0) and child id (order 1) form a composite key, so each parent–child
        /// pair appears only once.
        /// </summary>
        [Key, Column(Order = 0), ForeignKey("ParentFolder")]
        public long ParentFolderId { get; set; }

        [Key, Column(Order = 1), ForeignKey("ChildFolder")]
        public long ChildFolderId { get; set; }

        public int Distance { get; set; }

        public Folder ParentFolder { get; set; }

        public Folder ChildFolder { get; set; }
    }
}
