/*
 * One database held by the server: the name requests select it by, and the identity and counts
 * a client's DatabaseInfo carries.
 */
using System;
using System.Collections.Generic;

namespace SolriNix.Public.DoublePics.REST.Types
{
    public class PerDbInfo
    {
        public string Name { get; set; }

        public string Ident { get; set; }

        public Guid? DBGUID { get; set; }

        public int FileCount { get; set; }

        public int ImageCount { get; set; }

        public int CategoryCount { get; set; }

        public int CategoryWithXmlIdCount { get; set; }

        public ICollection<string> HashAcronyms { get; set; }

        public bool IsAnonymized { get; set; }
    }

    /// <summary>
    /// Who calls: the user, the user's domain and the machine. The communicator sends its own with
    /// every request, and the server marks what this user owns with UserInfo.IsCaller.
    /// </summary>
    public interface IUserTriple
    {
        string User { get; }

        string Domain { get; }

        string Machine { get; }
    }
}
