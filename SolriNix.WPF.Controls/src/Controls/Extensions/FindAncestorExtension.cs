/*
 * Returns, from XAML, a RelativeSource in FindAncestor mode whose AncestorType is TypeToFind;
 * AncestorLevel keeps its default of 1, so bindings resolve to the nearest matching ancestor.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace SolriNix.WPF.Controls.Extensions
{
    /// <summary>
    /// A MarkupExtension that returns a RelativeSource element set up to find an ancestor that matches the TypeToFind property.
    /// </summary>
    [MarkupExtensionReturnType(typeof(RelativeSource))]
    public class FindAncestorExtension : MarkupExtension
    {
        public FindAncestorExtension()
        {

        }
        public FindAncestorExtension(Type typeToFind)
        {
            TypeToFind = typeToFind;
        }

        /// <summary>
        /// ConstructorArgument maps this property to the constructor parameter, so XAML writers can
        /// emit the positional form.
        /// </summary>
        [ConstructorArgument("typeToFind")]
        public Type TypeToFind
        {
            get;
            set;
        }

        public override Object ProvideValue(IServiceProvider serviceProvider)
        {
            // A new RelativeSource is created on each call, and TypeToFind is passed through even
            // when it is null.
            return new RelativeSource(RelativeSourceMode.FindAncestor)
                       {
                           AncestorType = TypeToFind
                       };
        }
    }
}
