/*
 * Records one repository hit as a reference: the hit's slot, its total difference, and whether
 * that slot's file hash equals the hash of the susHit file.
 */
using System;
using System.Runtime.Serialization;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.CS
{
    [DataContract(Name = "ref", Namespace = Constants.ConnectNamespaceUri)]
    public sealed class XmlReference
    {
        public XmlReference(RepoHitInfo hitInfo, Func<ImageSlot, XmlReferenceSlot> cachedSlotRetriever, ImageSlot susHit)
        {
            // The slot comes from the supplied retriever, so callers can hand back one shared
            // XmlReferenceSlot per ImageSlot.
            RefSlot = cachedSlotRetriever(hitInfo.ImageSlot);
            TotalDiff = hitInfo.TotalDifference;
            FileHashMatch = hitInfo.ImageSlot.File.HasSameHash(susHit.File);
        }

        public XmlReference()
        { }

        [DataMember(Name = "slot")]
        public XmlReferenceSlot RefSlot { get; set; }

        [DataMember(Name = "diff", EmitDefaultValue = false)]
        public int TotalDiff { get; set; }

        [DataMember(Name = "haMa", EmitDefaultValue = false)]
        public bool FileHashMatch { get; set; }
    }
}
