/*
 * One typed, serializable settings entry. The "{0}" contract name takes the data contract name of
 * T, so each value type gets its own element name. ValueType and GetValue expose the value without
 * generics.
 */
using System;
using System.Runtime.Serialization;
using SolriNix.Public.Basics;
using JetBrains.Annotations;

namespace SolriNix.HierarchicalSettings
{
    /// <summary>
    /// Einzelne Konfigurationsoption (angelehnt an <see cref="IGenericValueProperty{T}"/>)
    /// </summary>
    [DataContract(Name = "{0}", Namespace = Namespace)]
    internal class HierarchicalSetting<T> : HierarchicalSettingBase
        , IGenericValueProperty<T>
    {
        [DataMember]
        [CanBeNull]
        public T Value { get; set; }

        internal override Type ValueType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// Value types are boxed; an unset reference value returns null.
        /// </summary>
        internal override object GetValue()
        {
            return Value;
        }
    }
}
