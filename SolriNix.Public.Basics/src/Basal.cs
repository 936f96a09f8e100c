/*
 * Several files import the namespace SolriNix.Basal, but none of its types is used any more. This
 * internal type only keeps the namespace present so that those using directives resolve.
 */
namespace SolriNix.Basal
{
    internal static class NamespacePlaceholder
    {
    }
}
