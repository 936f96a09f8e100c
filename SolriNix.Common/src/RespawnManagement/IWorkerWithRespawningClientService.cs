/*
 * A client of a RespawnManager: each client gets its own helper process, and with it its own
 * service instance, which is handed over through ConnectionChanged when the helper subscribes (and
 * null when its session ends). ProcessDied reports a helper that ended while the manager was
 * running; the manager starts a new one.
 */
using System;

namespace SolriNix.Common.RespawnManagement
{
	public interface IWorkerWithRespawningClientService<TService, TCallback, TClient>
		where TService : class
		where TCallback : class
		where TClient : class
	{
		Guid UniqueId { get; }

		void ConnectionChanged(TService boundService);

		void ProcessDied(Exception exception);
	}
}
