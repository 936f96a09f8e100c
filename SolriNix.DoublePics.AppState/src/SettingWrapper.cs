/*
 * Keeps one typed setting in memory and mirrors it to a database row. Reload reads the row, or
 * fills a newly created row with the default, then caches the value. Reset restores the default.
 * Setting Value updates the cache, raises ValueChanged and queues a save.
 */
using System.Data.Entity;
using System.Linq.Expressions;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.Public.Basics;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.EF.Tools;

namespace SolriNix.DoublePics.AppState
{

	/// <summary>
	/// I provide a way to manage client side settings.
	/// I keep the values in the database settings.
	/// </summary>
	public abstract class SettingWrapper<T> : SettingWrapperBase, IGenericValueProperty<T>
	{
		public delegate void ValueChangeNotification(T oldValue, T newValue);

		public event ValueChangeNotification ValueChanged;

		private readonly ConfigurationManager owner;
		private readonly DbSetting setting;
		private readonly T defaultValue;


		public T Value
		{
			get => valueCache;
			set => SetValue(value);
		}

		private T valueCache;

		protected SettingWrapper(ConfigurationManager owner, DbSetting setting, T defaultValue)
		{
			this.owner = owner;
			this.setting = setting;
			this.defaultValue = defaultValue;
		}

		/// <summary>
		/// I try to restore the value from the database
		/// </summary>
		internal override void Reload(DoublePicsEntities context)
		{
			var settingValue = context[setting, true];

			T value;
			// A newly created row gets the default written into it, while an existing row is
			// converted by the subclass's GetValue.
			if(settingValue.IsNewCreated)
			{
				value = defaultValue;
				SetValue(settingValue, value);
			}
			else
			{
				value = GetValue(settingValue);
			}
			// skipSave is true here, so Reload and Reset never raise ValueChanged or queue a save.
			SetValue(value, true);
		}

		internal override void Reset()
		{
			SetValue(defaultValue, true);
		}

		protected abstract T GetValue(SettingAccessor accessor);

		protected abstract void SetValue(SettingAccessor accessor, T value);

		private void SetValue(T value, bool skipSave = false)
		{
			var oldValue = valueCache;
			// The single | still runs ChangeAndNotify when skipSave is set. The method returns
			// unless ChangeAndNotify returns true and skipSave is false.
			if(!this.ChangeAndNotify(ref valueCache, value, ValueProp, true) | skipSave)
			{
				return;
			}

			ValueChanged?.Invoke(oldValue, value);

			// The row is fetched again inside the accessor's own context, where it is created if
			// missing.
			owner.AppState.ContextAccessor.ExecuteAgainstContext($"save setting-{this.setting}: {value}", wc =>
			{
				var settingValue = wc.DB[setting, true];
				SetValue(settingValue, value);
				wc.DB.SaveChanges();
			},AsyncMode.ContinueCurrentTask, DispatcherPriority.Normal);
		}


		private static readonly PropCache<SettingWrapper<T>, T> ValueProp = Prop<SettingWrapper<T>,T>(() => sv => sv.Value);

	}
}
