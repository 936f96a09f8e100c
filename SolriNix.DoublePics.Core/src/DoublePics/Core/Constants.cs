/*
 * XML namespaces of the files DoublePics writes: the pattern collection (.dpdb) and the data
 * contracts exchanged between client and server.
 */
using System.Xml.Linq;

namespace SolriNix.DoublePics.Core
{
    public static class Constants
    {
        private const string DoublePicsNamespaceUri = "http://schemas.solrinix.de/doublepics";

        public const string ConnectNamespaceUri = DoublePicsNamespaceUri + "/connect";

        public static readonly XNamespace DoublePicsXNamespace = DoublePicsNamespaceUri;
    }
}
