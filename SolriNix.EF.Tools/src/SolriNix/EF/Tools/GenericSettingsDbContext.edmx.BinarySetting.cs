/*
 * Entity type for a setting whose value is a byte array; rows in the settings table with
 * SettingType 'Y' become this type and read the BinaryValue column. A write to Value goes through
 * the change tracker first and then raises the base class's notification. The untyped
 * NonGenericValue lets shared code read or write the value without knowing the element type.
 */
namespace SolriNix.EF.Tools
{
    using System;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;
    using SolriNix.Public.Basics;

    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [Serializable]
    [EdmEntityTypeAttribute(NamespaceName="GenericSettingsModel", Name="BinarySetting")]
    [DataContractAttribute(IsReference=true)]
    class BinarySetting : GenericSetting, IGenericValueProperty<byte[]>
    {
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public byte[]  Value
        {
            get
            {
                return StructuralObject.GetValidValue(_Value);
            }
            set
            {
                ReportPropertyChanging("Value");
                // The true argument marks the value as nullable, so null is accepted, matching
                // IsNullable=true on the property.
                _Value = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Value");
                OnValueChanged();
            }
        }
        private byte[]  _Value;
        private void OnValueChanged()
        {
            NotifyPropertyChanged();
        }

        protected internal override object NonGenericValue
        {
            get { return Value; }
            // Null passes through the cast; any non-null value that is not a byte array throws
            // InvalidCastException.
            set { Value = (byte[])value; }
        }
        #endregion

        #region Factory Method
    
        /// <summary>
        /// Create a new BinarySetting object.
        /// </summary>
        /// <param name="key">Initial value of the Key property.</param>
        /// <returns>new instance of type <see cref="BinarySetting"/></returns>
        public static BinarySetting CreateBinarySetting(string key)
        {
            return new BinarySetting { Key = key };
        }

        #endregion
    }
}
