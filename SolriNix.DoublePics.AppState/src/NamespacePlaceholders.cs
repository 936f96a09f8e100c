/*
 * Files of this project and of SolriNix.DoublePics.Cockpit import these namespaces, but none of
 * their types is used any more. These internal types only keep the namespaces present so that
 * those using directives resolve.
 */
namespace SolriNix.Basal.DataTypes
{
    /// <summary>
    /// This class has no members and nothing refers to it; only its presence matters. A namespace
    /// exists for the compiler once some type is declared in it. Deleting a placeholder can
    /// therefore make a using directive for its namespace fail to compile, unless another type
    /// declares that namespace. The same applies to every placeholder below.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.Basal.Dispat
{
    /// <summary>
    /// Each placeholder is static and empty, so it can neither be instantiated nor hold state. The
    /// shared name does not clash because each class lives in its own namespace.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.Basal.Enumerables
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.Basal.ObjectMem
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.Standard
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace System.Linq.Fluent
{
    /// <summary>
    /// Declaring a type under System is allowed like any other namespace. This one only makes
    /// System.Linq.Fluent exist and adds nothing to System.Linq itself.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.EF
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.Common.PublicBasics
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.Common.InternalWorkerFabrik
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.Catalog
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.CSTypes
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.Repo
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.Core.Comparison
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.Core.DataModel
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.Core.Patterns
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.Core.Repo
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.StoreModel.Types
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.Brightness
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.Customer
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.Files
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.FileSystemSearch
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.FolderContentSearch.Fragments
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.ImagesByNameSearch
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.Main
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.Native
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.Properties
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.Scan
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.ScanEvents
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.Search.Patterns
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.AppState.TagsSearch
{
    /// <summary>
    /// The last placeholder; a namespace added to those using directives needs a class of its own
    /// like these.
    /// </summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics
{
    /// <summary>
    /// AppState.Files.Preview.cs imports this class with using static, but uses none of its members.
    /// </summary>
    internal static class ImageCommon
    {
    }
}
