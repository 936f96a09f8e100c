/*
 * Maps the many-to-many link between HashSetEntry and CategoryValue, both of which have two-column
 * keys, through a join table. The join table's name and its CategoryIndex column name are public
 * constants.
 */
using System.Data.Entity.ModelConfiguration;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    /// <summary>Fluent configuration for <see cref="HashSetEntry"/></summary>
    public class HashSetEntryConfig : EntityTypeConfiguration<HashSetEntry>
    {
        /// <summary>The name of the table used for storing the many-to-many associations</summary>
        public const string CategoriesM2N = "HashSetEntryCategories";
        /// <summary>The name of the CategoryIndex column in the <see cref="CategoriesM2N"/> CR table</summary>
        public const string CategoriesM2NCategoryIndex = "CategoryIndex";


        public HashSetEntryConfig()
        {
            this.HasMany<CategoryValue>(hse => hse.CategoryValues).WithMany(cv => cv.HashSetEntries).
                 Map(cs =>
                        {
                            // Entity Framework pairs these column names with each side's key
                            // properties by position, so their order must match the key order of
                            // HashSetEntry and of CategoryValue.
                            _ = cs
                                .MapLeftKey("HashSetId", "HashId") // FK for HashSetEntry, fields part of PK of HashSetEntry
                                .MapRightKey("CategoryId", CategoriesM2NCategoryIndex) // FK for CategoryValue, fields part of PK of CategoryValue
                                .ToTable(CategoriesM2N);
                        }
                    );
        } // ctor
    } // class
} // namespace
