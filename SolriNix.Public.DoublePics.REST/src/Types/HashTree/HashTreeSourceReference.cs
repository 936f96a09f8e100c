/*
 * A source reference of a hash-tree entry as the server sends it, and the answer to storing
 * content in the server's hash tree: the name of the entry and the hash it is stored under.
 */
using System;

namespace SolriNix.Public.DoublePics.REST.Types.HashTree
{
    public class HashTreeSourceReference : IHashTreeSourceReference
    {
        public string FileName { get; set; }

        public int IntegrationCounter { get; set; }

        public DateTimeOffset CreationTime { get; set; }

        public string CreationMachineName { get; set; }

        public string OnBehalfOfMachineName { get; set; }

        public string CreationUser { get; set; }
    }

    public class HashTreeIntegrationResult
    {
        public string Name { get; set; }

        public byte[] Hash { get; set; }
    }
}
