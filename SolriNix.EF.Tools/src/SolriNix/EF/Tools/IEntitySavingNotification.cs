using System.Data.Entity.Core.Objects;
using NLog;

namespace SolriNix.EF.Tools
{
	/// <summary>
	///  Optional notification up the entity before it is saved.
	/// </summary>
	/// <typeparam name="TContext">
	///  The type of the object context we need.
	/// </typeparam>
	public interface IEntitySavingNotification<in TContext>
		where TContext : ObjectContext
	{
		/// <summary>
		///  Notifies about imminent save.
		/// </summary>
		/// <param name="context">
		///  The object context on which it will soon be saved.
		/// </param>
		void NotifySaving(TContext context);
	}
}
