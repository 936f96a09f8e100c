/*
 * Supplies Entity Framework with pre-generated mapping views, read as strings from the Views
 * resources, so that it does not have to generate them at runtime.
 */
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.MappingViews;
using SolriNix.DoublePics.StoreModel.Properties;


namespace SolriNix.DoublePics.StoreModel
{
    /// <summary>delivers the pre-generated mapping views stored in the resources</summary>
    public class ViewCache : DbMappingViewCache
    {
        public override string MappingHashValue { get { return Views.ComputedHash; } }

        public override DbMappingView GetView(EntitySetBase extent)
        {
            // Example: container Entities, kind EntitySet and set Files give the resource key
            // Entities_EntitySet_Files.
            string fileName = extent.EntityContainer.Name + "_" + extent.BuiltInTypeKind + "_" + extent.Name;
            string s = Views.ResourceManager.GetString(fileName, Views.Culture);
            return s is null ? null : new DbMappingView(s);
        }
    }
}
