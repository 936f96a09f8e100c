/*
 * Returns, in XAML, the Selectable type nested in the generic ManyToManyRelationShipBinder, closed
 * over the given data type by MakeGenericType on each call.
 */
using System;
using System.Windows.Markup;

namespace SolriNix.WPF.Controls.Extensions
{
    [MarkupExtensionReturnType(typeof(Type))]
    public class ManyManySelectableTypeExtension: MarkupExtension
    {
        private readonly Type dataType;

        public ManyManySelectableTypeExtension(Type dataType)
        {
            this.dataType = dataType;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return typeof(ManyToManyRelationShipBinder<>.Selectable).MakeGenericType(dataType);
        }
    }
}
