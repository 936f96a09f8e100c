/*
 * Common serializable base for settings entries: a Key, a Disabled flag, untyped access to the
 * value, and extension data for members this code does not know.
 */
using System;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace SolriNix.HierarchicalSettings
{
    [DataContract(Name = "Setting", Namespace = Namespace)][UsedImplicitly]
    internal abstract class HierarchicalSettingBase : IExtensibleDataObject
    {
        internal const string Namespace = "http://schemas.solrinix.de/hierarchicalSettings";

        /// <summary>
        /// Lets callers holding only the base type learn the entry's value type and read its value.
        /// </summary>
        internal abstract Type ValueType { get; }

        internal abstract object GetValue();

        /// <summary>
        /// Keeps unknown XML members read during deserialization, so a later serialization writes
        /// them back.
        /// </summary>
        ExtensionDataObject IExtensibleDataObject.ExtensionData { get; set; }

        /// <summary>
        /// Disabled is serialized only when true; an absent element reads back as false.
        /// </summary>
        [DataMember] public string Key { get; set; }

        /// <summary>
        /// If true, don't take the value into account
        /// </summary>
        [DataMember(EmitDefaultValue=false)]
        public bool Disabled { get; set; }
    }
}
