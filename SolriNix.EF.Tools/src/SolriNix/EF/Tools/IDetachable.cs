/*
 * Entities that control whether a context may detach them. DetachPreventingUsageCounter counts
 * the users that still need the entity (ChangeUsageCounter changes it and returns the new count);
 * while it is above zero the entity stays attached. DoRecursiveDetach hands the entity and its
 * dependent entities to the given detach procedure. An IImplicitDetachable follows the entity it
 * depends on.
 */
using System;

namespace SolriNix.EF.Tools
{
	public interface IDetachable
	{
		int DetachPreventingUsageCounter { get; }

		int ChangeUsageCounter(UsageChange direction, string debugReason);

		void DoRecursiveDetach(Action<object> detachProc);
	}

	public interface IImplicitDetachable
	{
		IDetachable Dependency { get; }
	}
}
