/*
 * Names the settings rows, and SettingAccessor.Key holds one of these names. The members have no
 * explicit numbers, so they count 0, 1, 2 and on in declaration order; if a key is stored by
 * number, reordering or inserting members changes what stored rows mean. Writing an empty string
 * to DisableServer through AsString deletes the row instead of storing it.
 */
namespace SolriNix.DoublePics.StoreModel.Helpers
{
    /// <summary>alle settings die gespeichert werden.</summary>
    // ReSharper disable once InconsistentNaming
    public enum DbSetting
    {
        /// <summary>GUID der DB als Identifizierungsmerkmal</summary>
        DBGUID,
        CS,
        /// <summary>wurden hier bearbeitungsergebnisse exportiert i.e. jemand wollte daten setzen</summary>
        ForensicIdent,
        /// <summary>vorher wurden alle dbs hier integriert, nachher sind die quell-dbs weg</summary>
        SourceDB,
        /// <summary>ein SE wird nicht eindeutig bestimmbar über seinen dateinamen in der Firmware sein, den kann man aus der DB holen und mit dem namen des loaders abgleichen</summary>
        SourceIdentName,
        HashStoragePaths,
        /// <summary>URL identifying the DB as an export/import user, usually http://host:port/path </summary>
        ServerUri,
        /// <summary>HTTP auth user</summary>
        ServerUser,
        /// <summary>HTTP auth password</summary>
        ServerPassword,
        /// <summary>set to a non-empty string to prevent any affected behaviour on services side</summary>
        DisableServer,
        /// <summary>if content of a file containing the categories file is updated on disk, we once want to update our user DB structure</summary>
        SyncCategories,
        /// <summary>call has been received but not yet handled</summary>
        SyncFilters,
        /// <summary>used when update disk</summary>
        SyncHashTreeStorage,
        /// <summary>used for master DB: values from <see cref="IntegrationStatus"/></summary>
        IntegrationStatus,
        /// <summary>when the DB was created (UTC)</summary>
        CreationDate,
        /// <summary>when an integration DB was transferred (UTC)</summary>
        TransferDateTime,
        /// <summary>server option: use the categories of the server for integration</summary>
        UseRemoteCategories,
        /// <summary>server option: hide the integration categories of the server</summary>
        HideRemoteCategories,

        // names the callers use; the stored key is the name declared first for a value
        ServerDefaultUri = ServerUri,
        ServerDisabled = DisableServer,
        ServerIsIntegrationPoint = IntegrationStatus,
        ImageHashTreeStoragePaths = HashStoragePaths,
        SourceDbId = SourceDB,
        IntegrationId = SourceIdentName,
        LocalSchemaChecksum = SourceIdentName,
        IntegrationTransferDateTime = TransferDateTime,
        ServerOption_UseRemoteCategoriesForIntegration = UseRemoteCategories,
        ServerOption_HideRemoteIntegrationCategories = HideRemoteCategories
    }
}
