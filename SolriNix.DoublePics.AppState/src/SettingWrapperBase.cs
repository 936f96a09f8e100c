/*
 * Declares the common base for settings.
 */
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState
{

	/// <summary>
	/// I provide a way to manage client side settings.
	/// </summary>
	public abstract class SettingWrapperBase : PureNotifyPropertyChangedBase
	{
		/// <summary>
		/// This lets settings of any value type be reloaded from a database context or reset
		/// together.
		/// </summary>
		internal abstract void Reload(DoublePicsEntities context);
		internal abstract void Reset();

		protected SettingWrapperBase()
		{
		}
	}
}
