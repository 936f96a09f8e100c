/*
 * Lists every stored user as UserInfo and flags the calling user. When a caller triple is given,
 * it is first resolved or created through User.CreateUniqueByLocationIdentity and saved, so its
 * UserId exists before the list query compares ids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.Public.DoublePics.REST.Types.Users;

namespace SolriNix.DoublePics.LogicalModel.DbOperations
{
  public static class UserOperations
  {
    public static List<UserInfo> GetAllUsers(DoublePicsEntities context, CancellationToken cancellation,
                                             IUserTriple currentUser = null)
    {
      long? currentUserId;
      if (currentUser != null)
      {
        var user = User.CreateUniqueByLocationIdentity(context, currentUser.User, currentUser.Domain, currentUser.Machine);
        context.SaveChanges();
        currentUserId = user.UserId;
      }
      else
      {
        // With no caller the id stays null, and IsCaller is false for every user.
        currentUserId = null;
      }

      return
        context.Users.AsCancellable(cancellation)
               .Select(u => new UserInfo
                            {
                              Id = u.UserId,
                              Name = u.Name,
                              MachineName = u.MachineName,
                              IsCaller = u.UserId == currentUserId
                            })
               .ToList();
    }
  }
}
