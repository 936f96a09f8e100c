/*
 * Entity subtype that keeps one setting's string in the shared setting set; the context hands it
 * out through CreateXmlSettingField and reads or writes it by Value or, untyped, by
 * NonGenericValue.
 */
using System;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Runtime.Serialization;
using SolriNix.Public.Basics;

namespace SolriNix.EF.Tools
{
    [Serializable]
    [EdmEntityType(NamespaceName = "GenericSettingsModel", Name = "XmlSetting")]
    [DataContract(IsReference = true)]
    internal class XmlSetting : GenericSetting, IGenericValueProperty<string>
    {
        #region Factory Method

        /// <summary>
        /// Create a new XmlSetting object.
        /// </summary>
        /// <param name="key">Initial value of the Key property.</param>
        public static XmlSetting CreateXmlSetting(string key)
        {
            return new XmlSetting { Key = key };
        }

        #endregion
        #region Primitive Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty = false, IsNullable = true)]
        [DataMember]
        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Change tracking needs Changing before the assignment and Changed after it;
                // OnValueChanged then notifies the context, but only once Initialize has bound
                // one.
                ReportPropertyChanging("Value");
                _Value = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Value");
                OnValueChanged();
            }
        }
        private string _Value;

        private void OnValueChanged()
        {
            NotifyPropertyChanged();
        }

        protected internal override object NonGenericValue
        {
            get { return Value; }
            // Throws InvalidCastException for a non-string object; null passes through as null.
            set { Value = (string) value; }
        }

        #endregion
    }
}
