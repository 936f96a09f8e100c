/*
 * RecursiveOperations (SolriNix.DoublePics.LogicalModel) imports
 * SolriNix.EF.Tools.SqlManagement.VirtualTables and its VirtualTableManagement, and MainWindow
 * (SolriNix.DoublePics.Cockpit) imports SolriNix.EF.Tools.SpecializedExtensions, but none of their
 * types is used. These internal types only keep the namespaces present so that those
 * using directives resolve.
 */
namespace SolriNix.EF.Tools.SqlManagement.VirtualTables
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace SolriNix.EF.Tools.SqlManagement.VirtualTables.VirtualTableManagement
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace SolriNix.EF.Tools.SpecializedExtensions
{
	internal static class NamespacePlaceholder
	{
	}
}
