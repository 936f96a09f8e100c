/*
 * Takes over the settings of a template of the same type, such as stored compare options applied
 * to the options of the selected pattern.
 */
namespace SolriNix.DoublePics.Core
{
    public interface IApplyDataMemberValues<T>
    {
        void ApplyFrom(T source);
    }
}
