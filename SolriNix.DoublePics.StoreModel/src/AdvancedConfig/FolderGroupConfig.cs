/*
 * Maps the many-to-many link between FolderGroup and Folder through the FolderGroupFolders table.
 * FoldergroupId references the group and FolderId references the folder, so one folder can belong
 * to several groups.
 */
using System.Data.Entity.ModelConfiguration;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    /// <summary>Fluent configuration for <see cref="FolderGroup"/></summary>
    public class FolderGroupConfig : EntityTypeConfiguration<FolderGroup>
    {
        public FolderGroupConfig()
        {
            this.HasMany<Folder>(fg => fg.Folders).WithMany(f => f.FolderGroups).
                 Map(cs =>
                        {
                            _ = cs.MapLeftKey("FoldergroupId").MapRightKey("FolderId").ToTable("FolderGroupFolders");
                        }
                    );
        } // ctor
    } // class
} // namespace
