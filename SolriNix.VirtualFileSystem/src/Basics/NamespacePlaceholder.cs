/*
 * SolriNix.DoublePics.AppState imports the namespace SolriNix.VirtualFileSystem.Basics, but none of its types is used
 * any more. This internal type only keeps the namespace present so that the using directive
 * resolves.
 */
namespace SolriNix.VirtualFileSystem.Basics
{
    internal static class NamespacePlaceholder
    {
    }
}
