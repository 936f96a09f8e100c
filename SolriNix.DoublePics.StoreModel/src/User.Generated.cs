/*
 * Defines the EF-mapped user entity, whose LocationIdentity string identifies where a user came
 * from, plus reference-equality navigation collections for the rows the user owns or created. The
 * public CreateUniqueByLocationIdentity overloads all funnel into one internal overload that takes
 * user name, domain name, machine name and an optional reference id. Parameterless calls and
 * export or hash set calls fill in the running process's Environment values. Export and hash set
 * calls also produce ReferenceTrackingUser subtypes that carry the id of the export or hash set.
 * MachineName reads LocationIdentity back and returns the part before the first separator.
 */
namespace SolriNix.DoublePics.StoreModel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity;
    using System.Text;
    using SolriNix.Common;

    public partial class User
    {

        /// <summary>
        /// MachineName treats everything before the first ':' in LocationIdentity as the machine
        /// name, so a ':' inside the machine part would cut it short.
        /// </summary>
        private const char MachineNameSeparator = ':';
        /// <summary>
        /// AppendToLocationIdentity writes this marker in front of a server export id.
        /// </summary>
        private const string ServerExportParam = ";SE=";
        /// <summary>
        /// AppendToLocationIdentity writes this marker in front of a hash set id, after any server
        /// export marker.
        /// </summary>
        private const string HashSetParam = ";HS=";

        /// <summary>
        /// Nur von EF und internal verwenden. Verwenden Sie CreateUniqueByLocationIdentity stattdessen.
        /// </summary>
        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public User() {
        }

        #region mapped properties

        /// <summary>
        /// 
        ///         This value will be internally used as database primary key and is not intended to be viewable outside the api boundaries of this library. It will however be used however implicitly within the whole library.
        ///         
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long UserId { get; protected set; }

        /// <summary>
        /// database max length: 100
        /// </summary>
        [Required(AllowEmptyStrings = false), MaxLength(100)]
        public virtual string Name { get; set; }

        /// <summary>
        /// Nullable, so a user row may be stored without a value here.
        /// </summary>
        public virtual Guid? PasswordHash { get; set; }

        /// <summary>
        /// database max length: 200
        /// </summary>
        [Required(AllowEmptyStrings = false), MaxLength(200)]
        public virtual string LocationIdentity { get; set; }

        #endregion

        /// <summary>
        /// 
        ///         ImageSearches, for which this user is accountable. Initialized empty; must be explicitly loaded.
        ///         
        /// </summary>
        [InverseProperty("User")]
        public virtual ICollection<ImageSearch> ImageSearches { get; protected set; } = new HashSet<ImageSearch>(System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer.Default);

        /// <summary>
        /// 
        ///         Exports from other users vs. hostnames in DoublePics server. Initialized empty; must be explicitly loaded.
        ///         
        /// </summary>
        [InverseProperty("CreationUser")]
        public virtual ICollection<ServerExport> ServerExports { get; protected set; } = new HashSet<ServerExport>(System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer.Default);

        /// <summary>
        /// Like the other collections, this uses reference equality, so two distinct instances with
        /// equal keys are both kept in the set.
        /// </summary>
        [InverseProperty("User")]
        public virtual ICollection<ImageCategory> ImageCategories { get; protected set; } = new HashSet<ImageCategory>(System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer.Default);

        /// <summary>
        /// 
        ///         Resultsets created by this user. Initialized empty; must be explicitly loaded.
        ///         
        /// </summary>
        [InverseProperty("CreationUser")]
        public virtual ICollection<HashSet> CreatedHashSets { get; protected set; } = new HashSet<HashSet>(System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer.Default);

        /// <summary>
        /// 
        ///         All stored filters, that this user created. Initialized empty; must be explicitly loaded.
        /// 
        ///         Legacy. Should not be used any more.
        ///         
        /// </summary>
        [InverseProperty("User")]
        public virtual ICollection<StoredFilter> Filters { get; protected set; } = new HashSet<StoredFilter>(System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer.Default);

        /// <summary>
        /// 
        ///         All Categories, that this user created (and users report images to) by pushing results from searches. Initialized empty; must be explicitly loaded.
        ///         
        /// </summary>
        [InverseProperty("CreatorUser")]
        public virtual ICollection<Category> IntegratedCategories { get; protected set; } = new HashSet<Category>(System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer.Default);

        /// <summary>
        /// 
        ///         All CategoryValues, that this user created (and users report images to) by pushing results from searches. Initialized empty; must be explicitly loaded.
        ///         
        /// </summary>
        [InverseProperty("CreatorUser")]
        public virtual ICollection<CategoryValue> IntegratedCategoryValues { get; protected set; } = new HashSet<CategoryValue>(System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer.Default);

        /// <summary>
        /// 
        ///         All CustomParserRootFolders, that this user created (and users report images to) by pushing results from searches. Initialized empty; must be explicitly loaded.
        ///         
        /// </summary>
        [InverseProperty("IntegrationCreatorUser")]
        public virtual ICollection<CustomParserRootFolder> IntegratedCustomParserRootFolders { get; protected set; } = new HashSet<CustomParserRootFolder>(System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer.Default);

        /// <summary>
        /// Builds the user from the current process's user name, domain and machine, with no
        /// reference id.
        /// </summary>
        public static User CreateUniqueByLocationIdentity(DoublePicsEntities context) {
            return CreateUniqueByLocationIdentityInternal<User>(context, null);
        }

        /// <summary>
        /// Takes the three identity parts from the caller instead of from Environment, again with
        /// no reference id.
        /// </summary>
        public static User CreateUniqueByLocationIdentity(DoublePicsEntities context, string userName, string userDomainName, string machineName) {
            return CreateUniqueByLocationIdentityInternal<User>(context, userName, userDomainName, machineName, null);
        }

        /// <summary>
        /// export must not be null, because its ExportID is read at once; the id becomes the
        /// reference id of the new ServerExportImportUser.
        /// </summary>
        public static ServerExportImportUser CreateUniqueByLocationIdentity(DoublePicsEntities context, ServerExport export) {
            return CreateUniqueByLocationIdentity<ServerExportImportUser>(context, export.ExportID);
        }

        /// <summary>
        /// hashSet must not be null; its Id becomes the reference id of the new HashSetImportUser.
        /// </summary>
        public static HashSetImportUser CreateUniqueByLocationIdentity(DoublePicsEntities context, HashSet hashSet) {
            return CreateUniqueByLocationIdentity<HashSetImportUser>(context, hashSet.Id);
        }
        
        internal static void UpgradeOldValuesToV042(System.Data.Entity.IDbSet<User> users) {
        }

        /// <summary>
        /// Appends the server export part and then the hash set part, each id formatted with "x". A
        /// null id adds nothing, so with both null sb is left unchanged, and with both set the
        /// export marker always comes first.
        /// </summary>
        private static void AppendToLocationIdentity(StringBuilder sb, long? serverExportId, long? hashSetId) {
            if (serverExportId.HasValue) {
                sb.Append(ServerExportParam).AppendFormat(serverExportId.Value, "x", null);
            }
            if (hashSetId.HasValue) {
                sb.Append(HashSetParam).AppendFormat(hashSetId.Value, "x", null);
            }
        }

        /// <summary>
        /// The constraint limits this path to ReferenceTrackingUser subtypes, so only those user
        /// types are created with a reference id.
        /// </summary>
        private static T CreateUniqueByLocationIdentity<T>(DoublePicsEntities context, long referenceId) where T : ReferenceTrackingUser
            => CreateUniqueByLocationIdentityInternal<T>(context, referenceId);

        /// <summary>
        /// Fills in Environment.UserName, UserDomainName and MachineName of the running process
        /// before the identity is built.
        /// </summary>
        private static T CreateUniqueByLocationIdentityInternal<T>(DoublePicsEntities context, long? referenceId)
                where T : User => CreateUniqueByLocationIdentityInternal<T>(
                    context,
                    Environment.UserName,
                    Environment.UserDomainName,
                    Environment.MachineName,
                    referenceId
                );

        /// <summary>
        /// Not mapped: the value is computed from LocationIdentity on every read and is never
        /// stored.
        /// </summary>
        [NotMapped]
        public string MachineName {
            get {
                // Example: "HOST:rest" gives "HOST", and a value with no ':' is returned whole; a
                // null LocationIdentity throws here.
                int sepIx = LocationIdentity.IndexOf(MachineNameSeparator);
                if (sepIx < 0) {
                    return LocationIdentity;
                }
                return LocationIdentity.Substring(0, sepIx);
            }
        }

    }
}
