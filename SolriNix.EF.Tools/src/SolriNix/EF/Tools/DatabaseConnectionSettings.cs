/*
 * Holds SQL Server connection values in a SqlConnectionStringBuilder and splices them into an
 * Entity Framework connection string. The public string properties read and write the builder
 * directly, so XML serialization round-trips them through the parameterless constructor and the
 * setters, while the builder itself is excluded from binary serialization.
 * UpdateEntityConnectionString keeps the model's metadata and provider parts and swaps in the
 * provider connection string built here. DataComplete stays false until all four values contain
 * non-whitespace text.
 */
using System;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace SolriNix.EF.Tools
{
    /// <summary>
    /// UI class for entering the SQL server connection settings (from example project DbContextAwareViewModels.Application).
    /// </summary>
    [Serializable]
    public class DatabaseConnectionSettings
    {
        /// <summary>
        /// Only the public properties carry the settings; this builder is their sole storage.
        /// </summary>
        [NonSerialized] private SqlConnectionStringBuilder sqlConnectionStringBuilder;

        /// <summary>
        /// The builder is not serialized, so a deserialized instance starts with empty settings.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            sqlConnectionStringBuilder = new SqlConnectionStringBuilder { MultipleActiveResultSets = true };
        }

        /// <summary>
        /// Parameterless constructor for use in Xml serialization only.
        /// </summary>
        public DatabaseConnectionSettings()
        {
            // Multiple active result sets are switched on for every instance, so the generated
            // provider string always contains that option.
            sqlConnectionStringBuilder = new SqlConnectionStringBuilder { MultipleActiveResultSets = true };
        }

        /// <summary>
        /// Passes this instance&apos;s <see cref="DataSource"/>, <see cref="InitialCatalog"/>, <see cref="UserID"/> and <see cref="Password"/> properties into an entity connection string.
        /// </summary>
        /// <param name="entityConnectionString">A valid entity framework connection string.</param>
        /// <returns>a new valid entity framework connection string that is valid and will work together with the <see cref="DataSource"/>, <see cref="InitialCatalog"/>, <see cref="UserID"/> and <see cref="Password"/> properties.</returns>
        public string UpdateEntityConnectionString(string entityConnectionString)
        {
            // Throws ArgumentException when the given string is not a well-formed entity
            // connection string.
            var entityConnectionStringBuilder = new EntityConnectionStringBuilder(entityConnectionString);
            // The provider part is replaced whole rather than merged, so options present only in
            // the given string, such as a timeout, are dropped.
            entityConnectionStringBuilder.ProviderConnectionString = sqlConnectionStringBuilder.ToString();
            // The result keeps the original metadata and provider name; only the provider
            // connection string differs.
            return entityConnectionStringBuilder.ToString();
        }

        /// <summary>
        /// The server to connect to.
        /// </summary>
        public string DataSource { get { return sqlConnectionStringBuilder.DataSource; } set { sqlConnectionStringBuilder.DataSource = value; } }

        /// <summary>
        /// Details: http://msdn.microsoft.com/de-de/library/system.data.sqlclient.sqlconnectionstringbuilder(v=vs.110).aspx
        /// </summary>
        /// <returns>System.String.</returns>
        public string InitialCatalog { get { return sqlConnectionStringBuilder.InitialCatalog; } set { sqlConnectionStringBuilder.InitialCatalog = value; } }

        /// <summary>
        /// Details: http://msdn.microsoft.com/de-de/library/system.data.sqlclient.sqlconnectionstringbuilder(v=vs.110).aspx
        /// </summary>
        /// <returns>System.String.</returns>
        public string UserID { get { return sqlConnectionStringBuilder.UserID; } set { sqlConnectionStringBuilder.UserID = value; } }

        /// <summary>
        /// Details: http://msdn.microsoft.com/de-de/library/system.data.sqlclient.sqlconnectionstringbuilder(v=vs.110).aspx.
        /// </summary>
        /// <returns>System.String.</returns>
        public string Password { get { return sqlConnectionStringBuilder.Password; } set { sqlConnectionStringBuilder.Password = value; } }

        /// <summary>
        /// Indicates whether all properties are set.
        /// </summary>
        /// <value><c>true</c> if [data complete]; otherwise, <c>false</c>.</value>
        /// <returns>true when all properties are set</returns>
        public bool DataComplete
        { get { return !string.IsNullOrWhiteSpace(DataSource) && !string.IsNullOrWhiteSpace(InitialCatalog) && !string.IsNullOrWhiteSpace(UserID) && !string.IsNullOrWhiteSpace(Password); } }
    }
}
