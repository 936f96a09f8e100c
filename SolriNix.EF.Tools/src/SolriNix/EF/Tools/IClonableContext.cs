/*
 * A context that a threaded context accessor can rebuild: the new context takes over the settings
 * of the old one.
 */
namespace SolriNix.EF.Tools
{
	public interface IClonableContext<in T>
	{
		void ApplySettingsFrom(T source);
	}
}
