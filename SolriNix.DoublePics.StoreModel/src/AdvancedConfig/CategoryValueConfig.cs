/*
 * Marks CategoryValueId of CategoryValue as optional, so Entity Framework treats the column as
 * nullable.
 */
using System.Data.Entity.ModelConfiguration;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    /// <summary>Fluent configuration for <see cref="CategoryValue"/></summary>
    public class CategoryValueConfig : EntityTypeConfiguration<CategoryValue>
    {
        public CategoryValueConfig()
        {
            this.Property(cv => cv.CategoryValueId).IsOptional();
        } // ctor
    } // class
} // namespace
