/*
 * Records one result set exported to or imported from a server, with its hits, hit folders,
 * category values and import users as collections, and keeps database info and compare options as
 * XML text. The XElement properties parse and serialise that text on each access, so changes to a
 * returned element persist only when it is assigned back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace SolriNix.DoublePics.StoreModel {
    public class ServerExport {
        /// <summary>
        /// Navigation collections as expressions, so callers can name them without writing the
        /// lambdas again.
        /// </summary>
        public static readonly Expression<Func<ServerExport, ICollection<ServerExportImportUser>>> ImportUserExpression = se => se.ImportUser;
        public static readonly Expression<Func<ServerExport, ICollection<CategoryValue>>> CategoryValuesExpression = se => se.CategoryValues;
        public static readonly Expression<Func<ServerExport, ICollection<ServerHitFolder>>> ServerFoldersExpression = se => se.ServerFolders;
        public static readonly Expression<Func<ServerExport, ICollection<ServerHit>>> HitsExpression = se => se.Hits;

        [InverseProperty(nameof(ServerExportImportUser.RelatedExport))]
        public virtual ICollection<ServerExportImportUser> ImportUser { get; protected set; } = new HashSet<ServerExportImportUser>();
        public virtual ICollection<CategoryValue> CategoryValues { get; protected set; } = new HashSet<CategoryValue>();

        /// <summary>
        /// Pairs with the Export navigation on ServerHitFolder, and the next one with Export on
        /// ServerHit.
        /// </summary>
        [InverseProperty("Export")]
        public virtual ICollection<ServerHitFolder> ServerFolders { get; protected set; } = new HashSet<ServerHitFolder>();
        [InverseProperty("Export")]
        public virtual ICollection<ServerHit> Hits { get; protected set; } = new HashSet<ServerHit>();

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public ServerExport() { }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long ExportID { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(100)]
        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        public virtual DateTime CreationTimeUtc { get; set; }

        public virtual long? FolderId { get; set; }

        /// <summary>
        /// Has a protected setter, so outside code sets CreationUser and this foreign key follows
        /// from the relation.
        /// </summary>
        [ForeignKey(nameof(CreationUser))]
        public virtual long UserId { get; protected set; }

        public virtual DateTime? ImportTimeUtc { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(260)]
        public virtual string ExportFile { get; set; }

        public virtual string DatabaseInfoXml { get; set; }


        public virtual string CompareOptionsXml { get; set; }

        public virtual Folder Folder { get; set; }

        [Required]
        public virtual User CreationUser { get; set; }

        
        [NotMapped]
        public XElement DatabaseInfo {
            // Null or empty text yields null; otherwise a fresh element is parsed on every read.
            get => !string.IsNullOrEmpty(DatabaseInfoXml) ? XElement.Parse(DatabaseInfoXml) : null;
            // Null clears the text; other values are stored on one line without repeated namespace
            // declarations.
            set => DatabaseInfoXml = value?.ToString(SaveOptions.OmitDuplicateNamespaces | SaveOptions.DisableFormatting);
        }

        [NotMapped]
        public XElement CompareOptions {
            get => !string.IsNullOrEmpty(CompareOptionsXml) ? XElement.Parse(CompareOptionsXml) : null;
            set => CompareOptionsXml = value?.ToString(SaveOptions.OmitDuplicateNamespaces | SaveOptions.DisableFormatting);
        }
    }
}
