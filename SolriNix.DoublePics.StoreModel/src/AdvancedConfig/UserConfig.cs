/*
 * Stores User and two subtypes in one table and tells them apart by the SpecialType column. Plain
 * users carry --, ServerExportImportUser carries SE and HashSetImportUser carries HS.
 */
using System.Data.Entity.ModelConfiguration;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    /// <summary>Fluent configuration for <see cref="User"/></summary>
    public class UserConfig : EntityTypeConfiguration<User>
    {
        public UserConfig()
        {
            // TPH with discriminator on field "SpecialType"
            this.Map<User>(map => map.Requires("SpecialType").HasValue("--"));
            this.Map<ServerExportImportUser>(map => map.Requires("SpecialType").HasValue("SE"));
            this.Map<HashSetImportUser>(map => map.Requires("SpecialType").HasValue("HS"));
        } // ctor
    } // class
} // namespace
