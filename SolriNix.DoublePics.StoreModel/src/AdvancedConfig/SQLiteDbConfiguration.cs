/*
 * Registers System.Data.SQLite with Entity Framework's code-based configuration under one
 * invariant name. It sets both the ADO.NET factory and the EF provider services, fetching the
 * services from SQLiteProviderFactory as DbProviderServices.
 */
using System;

using System.Data.Entity;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

using JetBrains.Annotations;


namespace SolriNix.DoublePics.StoreModel.AdvancedConfig
{
    public class SQLiteDbConfiguration : DbConfiguration
    {
        public SQLiteDbConfiguration()
        {
            this.SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            var svc = GetService<System.Data.Entity.Core.Common.DbProviderServices>(SQLiteProviderFactory.Instance);
            this.SetProviderServices("System.Data.SQLite", svc);
        }

        /// <summary>
        /// A service of another type makes the cast throw InvalidCastException, while a null result
        /// passes through as null.
        /// </summary>
        private static T GetService<T>([NotNull] IServiceProvider provider) { return (T)provider.GetService(typeof(T)); }
    }
}
