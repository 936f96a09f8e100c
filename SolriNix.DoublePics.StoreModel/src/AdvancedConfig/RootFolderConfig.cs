/*
 * Maps CustomParserRootFolder and Medium with MapInheritedProperties, so each gets its own table
 * holding the RootFolder columns as well as its own columns.
 */
using System.Data.Entity.ModelConfiguration;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    /// <summary>Fluent configuration for <see cref="RootFolder"/></summary>
    public class RootFolderConfig : EntityTypeConfiguration<RootFolder>
    {
        public RootFolderConfig()
        {
            // for SelectMany-materialization of Folders:
            this.Map<CustomParserRootFolder>(map => map.MapInheritedProperties());
            this.Map<Medium>(map => map.MapInheritedProperties());
        } 
    } // class
} // namespace
