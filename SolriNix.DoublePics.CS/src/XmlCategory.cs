/*
 * Writes a category as a "cat" element with an id and an optional name. Two categories are equal
 * exactly when their ids are equal, so instances can serve as set members or dictionary keys
 * whatever their names.
 */
using System.Runtime.Serialization;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.CS
{
    [DataContract(Namespace = SolriNix.DoublePics.Core.Constants.ConnectNamespaceUri, Name = "cat")]
    public sealed class XmlCategory
    {
        /// <summary>
        /// Placeholder id used whenever NullIfEmpty yields null for the given id, so the public
        /// constructors never leave Id null.
        /// </summary>
        public const string NilString = "{nil}";

        public XmlCategory(CategoryValue cat) : this(cat.XmlId, cat.Name)
        {
        }

        public XmlCategory(string xmlId, string name)
        {
            Id = xmlId.NullIfEmpty() ?? NilString;
            Name = name;
        }

        [UsedImplicitly]
        private XmlCategory()
        {
        }

        [DataMember(Name = "id"), NotNull]
        public string Id { get; private set; }

        /// <summary>
        /// A null name is left out of the XML.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; private set; }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="XmlCategory"/>.
        /// Equality is should equal to <see cref="Equals(XmlCategory)"/>.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="XmlCategory"/>.</param>
        /// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to the current <see cref="XmlCategory"/>; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj is XmlCategory && Equals((XmlCategory)obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// Equal objects must have the same hashcode.
        /// </summary>
        public override int GetHashCode()
        {
            // Hash and equality use only Id, so categories with the same id but different names
            // are equal and hash alike.
            return Id.GetHashCode();
        }

        private bool Equals(XmlCategory other)
        {
            return string.Equals(Id, other.Id);
        }

    }
}
