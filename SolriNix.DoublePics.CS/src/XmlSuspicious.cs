/*
 * Holds one scanned image that produced hits, together with the repository references it matched,
 * in serializable form. The constructor turns each RepoHitInfo of a group into an XmlReference
 * through the shared slot retriever; the scanned file itself is assigned by the creator
 * afterwards.
 */
using System.Drawing;
using System.Linq;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.CS
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using SolriNix.DoublePics.StoreModel;

    [DataContract(Namespace = "http://schemas.solrinix.de/doublepics", Name = "hit")]
    public sealed class XmlSuspicious
    {
        #region Setup / De-Construction

        public XmlSuspicious(IGrouping<ImageSlot, RepoHitInfo> group, Func<ImageSlot, XmlReferenceSlot> cachedSlotRetriever)
        {
            var susHit = group.Key;
            // Index has EmitDefaultValue off, so an index of 0 is not written and reads back as 0.
            this.Index = susHit.Index;
            this.references = group.Select(
                rhi => new XmlReference(rhi, cachedSlotRetriever, susHit)).ToList();
        }

        public XmlSuspicious()
        {
        }

        #endregion

        #region Public Properties

        [DataMember(Name = "file")]
        public XmlFileInfo File
        {
            get; set;
        }

        [DataMember(EmitDefaultValue = false, Name = "index")]
        public int Index
        {
            get; set;
        }

        /// <summary>
        /// Thumbnail, Width and Height are not data members, so they never reach the XML; Thumbnail
        /// stays null until SetThumbnail supplies a loader.
        /// </summary>
        private ILazyLoadedBitmap lazyLoadedBitmap;

        [UsedImplicitly]
        public Bitmap Thumbnail
        {
            get { return lazyLoadedBitmap?.Bitmap; }
        }

        public int Width
        {
            get; set;
        }

        public int Height
        {
            get; set;
        }

        private List<XmlReference> references;

        [DataMember(Name = "refs")]
        public List<XmlReference> References
        {
            // The field is null after reading XML without a refs element; the getter replaces it
            // with an empty list on first read.
            get { return references ?? (references = new List<XmlReference>()); }
            set { references = value; }
        }

        #endregion

        #region Public Methods

        public void SetThumbnail(ILazyLoadedBitmap creator)
        {
            lazyLoadedBitmap = creator;
        }

        #endregion
    }
}
