/*
 * Attribute giving a field a setting property name and a default value.
 */
using System;

namespace SolriNix.EF.Tools
{
    /// <summary>
    /// Allowed only on fields, and at most once per field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field,AllowMultiple = false)]
    public class GenericSettingFieldAttribute : Attribute
    {
        public GenericSettingFieldAttribute(string propertyName, object defaultValue)
        {
            PropertyName = propertyName;
            DefaultValue = defaultValue;
        }

        public string PropertyName { get; private set; }
        public object DefaultValue { get; private set; }
    }
}
