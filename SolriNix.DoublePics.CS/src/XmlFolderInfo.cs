/*
 * Describes one folder by id and path; IsReference lets many files point to a single serialized
 * folder entry.
 */
using System.Runtime.Serialization;

namespace SolriNix.DoublePics.CS
{
    [DataContract(Name = "folder", Namespace = SolriNix.DoublePics.Core.Constants.ConnectNamespaceUri, IsReference = true)]
    public sealed class XmlFolderInfo
    {
        [DataMember(Name = "folderId")]
        public long FolderId { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

    }
}
