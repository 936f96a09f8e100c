// Stand-in for Actipro's IPropertyDataAccessor: one property as a property grid shows it.
using System;

namespace ActiproSoftware.Windows.Controls.PropertyGrid.Primitives
{
    public interface IPropertyDataAccessor
    {
        string Category { get; }

        string ValueName { get; }

        Type ValueType { get; }

        object Value { get; set; }

        bool IsReadOnly { get; }
    }
}
