/*
 * Maps the many-to-many link between File and Hash through the FilesHashes join table. Its FileId
 * column references the file and its HashId column references the hash.
 */
using System.Data.Entity.ModelConfiguration;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    /// <summary>Fluent configuration for <see cref="File"/></summary>
    public class FileConfig : EntityTypeConfiguration<File>
    {
        public FileConfig()
        {
            this.HasMany<Hash>(fi => fi.Hashes).WithMany(h => h.Files).
                 Map(cs =>
                        {
                            _ = cs.MapLeftKey("FileId").MapRightKey("HashId").ToTable("FilesHashes");
                        }
                    );
        } // ctor
    } // class
} // namespace
