/*
 * Entity type for a nullable Boolean setting, mapped to rows whose SettingType is 'B' and to the
 * BooleanValue column. Setting Value reports changing and changed to the change tracker around the
 * assignment, then raises the base class's notification. NonGenericValue exposes the same value
 * untyped for code that handles all setting types alike.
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
    [EdmEntityTypeAttribute(NamespaceName="GenericSettingsModel", Name="BooleanSetting")]
    [DataContractAttribute(IsReference=true)]
    class BooleanSetting : GenericSetting, IGenericValueProperty<bool?>
    {
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<bool> Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Changing must be reported before the field is overwritten and Changed after it,
                // so the tracker sees both the old and the new value.
                ReportPropertyChanging("Value");
                _Value = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Value");
                OnValueChanged();
            }
        }
        private Nullable<bool> _Value;
        private void OnValueChanged()
        {
            NotifyPropertyChanged();
        }

        protected internal override object NonGenericValue
        {
            get { return Value; }
            // A boxed bool or null unboxes to bool?; a value of any other type throws
            // InvalidCastException.
            set { Value = (bool?)value; }
        }
        #endregion

        #region Factory Method
    
        /// <summary>
        /// Create a new BooleanSetting object.
        /// </summary>
        /// <param name="key">Initial value of the Key property.</param>
        /// <returns>new instance of type <see cref="BooleanSetting"/></returns>
        public static BooleanSetting CreateBooleanSetting(string key)
        {
            return new BooleanSetting { Key = key };
        }

        #endregion
    }
}
