// Stand-in for Actipro's TypeDescriptorFactory: lists an object's browsable properties through the
// .NET TypeDescriptor. Several objects at once are not merged here: only a single object yields
// properties.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ActiproSoftware.Windows.Controls.PropertyGrid.Primitives
{
    public class DataFactoryOptions
    {
    }

    public class TypeDescriptorFactory
    {
        public virtual IList<IPropertyDataAccessor> GetProperties(object[] values, DataFactoryOptions options)
        {
            return values != null && values.Length == 1 ? this.GetProperties(values[0], options) : new List<IPropertyDataAccessor>();
        }

        protected virtual IList<IPropertyDataAccessor> GetProperties(object value, DataFactoryOptions options)
        {
            if (value == null)
                return new List<IPropertyDataAccessor>();
            return TypeDescriptor.GetProperties(value).Cast<PropertyDescriptor>()
                .Where(pd => pd.IsBrowsable)
                .Select(pd => (IPropertyDataAccessor)new PropertyDescriptorDataAccessor(value, pd))
                .ToList();
        }

        protected virtual ICategoryDataAccessor CreateCategoryDataAccessor(string displayName)
        {
            return new CategoryDataAccessor(displayName);
        }

        private class PropertyDescriptorDataAccessor : CachedPropertyDataAccessorBase
        {
            private readonly object target;
            private readonly PropertyDescriptor descriptor;

            public PropertyDescriptorDataAccessor(object target, PropertyDescriptor descriptor)
            {
                this.target = target;
                this.descriptor = descriptor;
            }

            public override bool CanReset => this.descriptor.CanResetValue(this.target);
            public override object Target => this.target;
            protected override string CategoryInternal => this.descriptor.Category;
            protected override bool IsLimitedToStandardValuesInternal => this.descriptor.Converter.GetStandardValuesExclusive();
            protected override bool IsMergableInternal => true;
            protected override bool IsModifiedInternal => this.descriptor.ShouldSerializeValue(this.target);
            protected override bool IsReadOnlyInternal => this.descriptor.IsReadOnly;
            protected override object ValueInternal
            {
                get => this.descriptor.GetValue(this.target);
                set => this.descriptor.SetValue(this.target, value);
            }
            protected override string ValueNameInternal => this.descriptor.DisplayName;
            protected override Type ValueTypeInternal => this.descriptor.PropertyType;

            public override void Reset() => this.descriptor.ResetValue(this.target);
        }
    }
}
