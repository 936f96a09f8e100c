/*
 * Maps the many-to-many link between ServerExport and CategoryValue through the
 * ServerExportCategories table. ExportID references the export, and CategoryId plus CategoryIndex
 * reference the category value.
 */
using System.Data.Entity.ModelConfiguration;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    /// <summary>Fluent configuration for <see cref="ServerExport"/></summary>
    public class ServerExportConfig : EntityTypeConfiguration<ServerExport>
    {
        public ServerExportConfig()
        {
            this.HasMany<CategoryValue>(se => se.CategoryValues).WithMany(cv => cv.ConsumingExports).
                 Map(cs =>
                        {
                            // The text CategoryIndex here is the same as
                            // HashSetEntryConfig.CategoriesM2NCategoryIndex, but changing one
                            // leaves the other unchanged.
                            _ = cs
                                .MapLeftKey("ExportID") // FK for ServerExport
                                .MapRightKey("CategoryId", "CategoryIndex") // FK for CategoryValue, fields part of PK of CategoryValue
                                .ToTable(nameof(ServerExport) + "Categories");
                        }
                    );
        } // ctor
    } // class
} // namespace
