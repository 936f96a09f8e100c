// Stand-in for Actipro's CachedPropertyDataAccessorBase: a property accessor whose public face reads
// the *Internal members a subclass provides (the stand-in caches nothing).
using System;

namespace ActiproSoftware.Windows.Controls.PropertyGrid.Primitives
{
    public abstract class CachedPropertyDataAccessorBase : IPropertyDataAccessor
    {
        public abstract bool CanReset { get; }

        public abstract object Target { get; }

        protected abstract string CategoryInternal { get; }

        protected abstract bool IsLimitedToStandardValuesInternal { get; }

        protected abstract bool IsMergableInternal { get; }

        protected abstract bool IsModifiedInternal { get; }

        protected abstract bool IsReadOnlyInternal { get; }

        protected abstract object ValueInternal { get; set; }

        protected abstract string ValueNameInternal { get; }

        protected abstract Type ValueTypeInternal { get; }

        public string Category => this.CategoryInternal;

        public string ValueName => this.ValueNameInternal;

        public Type ValueType => this.ValueTypeInternal;

        public object Value
        {
            get => this.ValueInternal;
            set => this.ValueInternal = value;
        }

        public bool IsReadOnly => this.IsReadOnlyInternal;

        public abstract void Reset();
    }
}
