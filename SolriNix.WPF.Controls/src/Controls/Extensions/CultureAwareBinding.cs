/*
 * Creates bindings whose converter culture is the current culture captured at construction, for
 * both the parameterless and the path constructor.
 */
using System.Globalization;
using System.Windows.Data;

namespace SolriNix.WPF.Controls.Extensions
{
    public class CultureAwareBinding : Binding
    {
        public CultureAwareBinding()
        {
            ConverterCulture = CultureInfo.CurrentCulture;
        }

        public CultureAwareBinding(string path) : base(path)
        {
            ConverterCulture = CultureInfo.CurrentCulture;
        }
    }
}
