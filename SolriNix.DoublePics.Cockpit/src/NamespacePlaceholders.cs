/*
 * ImageSearchPatternSelector imports SolriNix.DoublePics.Basics and IntegrationPointManagerDocWin's
 * XAML maps SolriNix.DoublePics.Cockpit.Converters, but none of their types is used. These internal
 * types only keep the namespaces present so that those imports resolve.
 */
namespace SolriNix.DoublePics.Basics
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace SolriNix.DoublePics.Cockpit.Converters
{
	internal static class NamespacePlaceholder
	{
	}
}
