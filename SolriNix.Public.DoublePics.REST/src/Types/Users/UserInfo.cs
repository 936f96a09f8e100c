/*
 * A user known to the server; IsCaller marks the user who made the request.
 */
namespace SolriNix.Public.DoublePics.REST.Types.Users
{
    public class UserInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string MachineName { get; set; }

        public bool IsCaller { get; set; }
    }
}
