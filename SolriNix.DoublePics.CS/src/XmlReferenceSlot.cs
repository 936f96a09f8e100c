/*
 * Describes the image slot of a reference hit by index, size, file and categories. IsReference
 * lets several references share one serialized slot.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.CS
{
    [DataContract(Namespace = SolriNix.DoublePics.Core.Constants.ConnectNamespaceUri, 
        Name = "referenceSlot", IsReference = true)]
    public sealed class XmlReferenceSlot
    {
        public XmlReferenceSlot(ImageSlot refHit, List<XmlCategory> categories)
        {
            // The constructor leaves File unset, so it must be assigned separately. An index of 0
            // is omitted from the XML.
            Index = refHit.Index;
            Width = refHit.Width;
            Height = refHit.Height;
            this.categories = categories;
        }

        public XmlReferenceSlot()
        { }

        [DataMember(Name = "file")]
        public XmlFileInfo File { get; set; }

        [DataMember(Name = "index", EmitDefaultValue = false)]
        public int Index { get; set; }

        [DataMember(Name = "width")]
        public int Width { get; set; }

        [DataMember(Name = "height")]
        public int Height { get; set; }

        private ICollection<XmlCategory> categories;
        /// <summary>
        /// The getter creates an empty list on first access, so Categories never returns null, even
        /// after deserialization without a cats element.
        /// </summary>
        [DataMember(Name = "cats")]
        public ICollection<XmlCategory> Categories { get => categories ?? (categories = new List<XmlCategory>()); set => categories = value; }
    }
}
