/*
 * The part of User that finds or creates a user by its location identity: machine name, ':',
 * domain, '\' and user name, followed for reference-tracking users by the ";SE=" or ";HS=" token
 * and the referenced id in hex. A user already in the context or in the database is reused.
 */
namespace SolriNix.DoublePics.StoreModel
{
    using System.Linq;
    using System.Text;

    public partial class User
    {
        private static T CreateUniqueByLocationIdentityInternal<T>(DoublePicsEntities context, string userName, string userDomainName, string machineName, long? referenceId)
                where T : User {
            var sb = new StringBuilder(machineName).Append(MachineNameSeparator).Append(userDomainName).Append('\\').Append(userName);
            AppendToLocationIdentity(sb,
                                     typeof(T) == typeof(ServerExportImportUser) ? referenceId : null,
                                     typeof(T) == typeof(HashSetImportUser) ? referenceId : null);
            var locationIdentity = sb.ToString();

            // users added but not yet saved count as well, so two calls before a save give one user
            var user = context.Users.Local.OfType<T>().FirstOrDefault(u => u.LocationIdentity == locationIdentity)
                       ?? context.Users.OfType<T>().FirstOrDefault(u => u.LocationIdentity == locationIdentity);
            if (user != null) {
                return user;
            }

            user = context.Users.Create<T>();
            user.Name = userName;
            user.LocationIdentity = locationIdentity;
            if (referenceId.HasValue) {
                ((ReferenceTrackingUser)(User)user).SetReferenceValue(referenceId.Value);
            }
            context.Users.Add(user);
            return user;
        }
    }
}
