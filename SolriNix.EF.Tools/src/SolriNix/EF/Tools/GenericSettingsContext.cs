/*
 * Settings context that works on the same store connection as another object context, using the
 * model metadata embedded in this assembly.
 */
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;

namespace SolriNix.EF.Tools
{
    /// <remarks>
    /// Mit namensgleichen EF-DbContext-Klassen in verschiedenen Assemblies gibt es große Probleme,
    /// bedingt durch GeneratedEdmMetData.EmbeddedResources. Deshalb ist diese Klasse als abstract
    /// markiert.
    /// </remarks>
    public abstract class GenericSettingsContext : AbstractGenericSettingsContext
    {
        /// <summary>
        /// Entity metadata naming the embedded conceptual, storage and mapping resources; passed
        /// with the store connection to ContextTools.CreateConnection.
        /// </summary>
        private const string MetaDataConnectionStringPart = "res://SolriNix.EF.Tools/GlobalSettingsModel.csdl|res://SolriNix.EF.Tools/GlobalSettingsModel.ssdl|res://SolriNix.EF.Tools/GlobalSettingsModel.msl";

        public GenericSettingsContext(ObjectContext contextToAttach, bool autoSave)
            : this(((EntityConnection)contextToAttach.Connection).StoreConnection)
        {
            // With autoSave, every save of the attached context first saves this settings context
            // too, because SavingChanges is raised before that save; the handler keeps this object
            // reachable for as long as the attached context is.
            if (autoSave)
                contextToAttach.SavingChanges += (sender, e) => SaveChanges();
        }

        public GenericSettingsContext(DbConnection connection)
            : base(ContextTools.CreateConnection(connection, MetaDataConnectionStringPart))
        {
        }
    }
}
