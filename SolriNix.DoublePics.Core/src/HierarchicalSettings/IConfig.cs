/*
 * The handle a settings class gets for each registered property: reading Value resolves it
 * through the priority files, writing it stores it for the next Save.
 */
using SolriNix.Common;

namespace SolriNix.HierarchicalSettings
{
    public interface IConfig<T> : IGenericValuePropertyWithName<T>
    {
    }
}
