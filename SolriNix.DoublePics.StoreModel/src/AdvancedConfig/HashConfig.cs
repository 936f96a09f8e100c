/*
 * Maps a self-referencing many-to-many link between hashes through FileHashHistory. Each row's
 * ChildHashId is the hash whose Parents list it appears in, and ParentHashId is the parent.
 */
using System.Data.Entity.ModelConfiguration;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    /// <summary>Fluent configuration for <see cref="Hash"/></summary>
    public class HashConfig : EntityTypeConfiguration<Hash>
    {
        public HashConfig()
        {
            this.HasMany<Hash>(h => h.Parents).WithMany(h => h.Children).
                 Map(cs =>
                        {
                            _ = cs.MapLeftKey("ChildHashId").MapRightKey("ParentHashId").ToTable("FileHashHistory");
                        }
                    );
        } // ctor
    } // class
} // namespace
