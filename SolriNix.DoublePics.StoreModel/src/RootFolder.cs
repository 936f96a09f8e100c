/*
 * Abstract base for the roots of a folder tree: each root shares its key with its top Folder and
 * hands folder lookups and tree rebuilds down to it. Subclasses supply the display text, the
 * file-system test, the start of the full path and the copying of stored values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using SolriNix.DoublePics.StoreModel.Helpers;

namespace SolriNix.DoublePics.StoreModel {
    public abstract class RootFolder:CloneableStorageBase<RootFolder> {
        [NotNull]
        [NotMapped]
        public abstract bool IsFileSystem { get; }
        [NotNull]
        [NotMapped]
        public abstract string ShortDescription { get; }

        [NotNull]
        public abstract override string ToString();

        protected internal abstract void BuildFullPath([NotNull] StringBuilder sb);


        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        protected RootFolder() { }

        /// <summary>
        /// Key and foreign key at once and not generated, so a root takes the id of its Folder in a
        /// one-to-one link.
        /// </summary>
        [Key]
        [ForeignKey(nameof(Folder))]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public virtual long FolderId { get; set; }

        public virtual Folder Folder { get; set; }

        [NotNull]
        public Folder FindOrCreateFolder([NotNull] IEnumerable<string> pathSegments, Action<Folder> creationNotification, [NotNull] IDbSet<Folder> folderSet) {
            Folder cur = Folder;
            foreach (string pathSegment in pathSegments) {
                bool created;
                cur = cur.GetOrCreateSubFolder(pathSegment, out created, folderSet);
                if (created && creationNotification != null) {
                    creationNotification(cur);
                }
            }
            return cur;
        }

        public void RebuildFullFolderTree([NotNull] DoublePicsEntities context, CancellationToken cancelToken) {
            Folder.RebuildFullFolderTree(context, cancelToken);
        }
    }
}
