/*
 * Marks a settings object (for example a HierarchicalSettingsBase) that other interfaces extend.
 */
namespace SolriNix.Public.Basics
{
    public interface ISettingsBase
    {
    }
}
