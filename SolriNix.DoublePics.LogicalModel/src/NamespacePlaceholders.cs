/*
 * SolriNix.DoublePics.CS (DatabaseStructureCopyContext) imports SolriNix.DoublePics.LogicalModel.Vfs,
 * SolriNix.DoublePics.AppState (ServerImageHit) imports SolriNix.DoublePics.LogicalModel.Targets and
 * this project's FreeSlotNumberProvider imports
 * SolriNix.Public.Basics.Helpers(.Extensions), but none of their types is used (ToVfs is
 * MediaManager's, in SolriNix.DoublePics.LogicalModel; the range helpers are SolriNix.Common's).
 * These internal types only keep the namespaces present so that those using directives resolve.
 */
namespace SolriNix.DoublePics.LogicalModel.Vfs
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.DoublePics.LogicalModel.Targets
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.Public.Basics.Helpers
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace SolriNix.Public.Basics.Helpers.Extensions
{
    internal static class NamespacePlaceholder
    {
    }
}
