/*
 * Describes one file for the hit XML. IsReference makes a file shared by several slots appear once
 * in the XML, with later uses pointing to it.
 */
using System;
using System.Runtime.Serialization;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.CS
{
    [DataContract(Name = "file", Namespace = SolriNix.DoublePics.Core.Constants.ConnectNamespaceUri, IsReference = true)]
    public sealed class XmlFileInfo
    {
        [DataMember(Name = "fileId")]
        public long FileId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// A zero size, a default creation or modification time and an empty Md5 GUID are omitted
        /// from the XML.
        /// </summary>
        [DataMember(Name = "size", EmitDefaultValue = false)]
        public long Size { get; set; }

        [DataMember(Name = "created", EmitDefaultValue = false)]
        public DateTime CreationUtc { get; set; }

        [DataMember(Name = "modified", EmitDefaultValue = false)]
        public DateTime ModificationUtc { get; set; }

        [DataMember(Name = "md5", EmitDefaultValue = false)]
        public Guid Md5 { get; set; }

        [DataMember(Name = "folder")]
        public XmlFolderInfo Folder { get; set; }

        public string Md5String => File.Md5GuidToString(Md5);
    }
}
