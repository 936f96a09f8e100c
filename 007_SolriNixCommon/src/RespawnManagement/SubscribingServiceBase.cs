/*
 * Base of the services that respawned helpers talk to. WCF creates one instance per helper
 * session; the helper's Subscribe call takes the session's callback channel and binds the instance
 * to the client the helper was started for. When the session ends, WCF disposes the instance and
 * the client is told that its service is gone.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace SolriNix.Common.RespawnManagement
{
	public abstract class SubscribingServiceBase<TSelf, TCallback, TClient> : ISubscribingService, IDisposable
		where TSelf : SubscribingServiceBase<TSelf, TCallback, TClient>
		where TCallback : class
		where TClient : class, IWorkerWithRespawningClientService<TSelf, TCallback, TClient>
	{
		private RespawnRegistry.Slot slot;

		public abstract Version ServerVersion { get; }

		/// <summary>
		/// The helper's side of the duplex channel; null until the helper has subscribed.
		/// </summary>
		public TCallback Callback { get; private set; }

		WcfBugsWorkarounds.Version ISubscribingService.Subscribe(Guid clientId)
		{
			var registered = RespawnRegistry.Find(clientId);
			if (registered == null)
			{
				throw new FaultException("Unknown client " + clientId);
			}
			this.Callback = OperationContext.Current.GetCallbackChannel<TCallback>();
			this.slot = registered;
			registered.Connect(this);
			return this.ServerVersion;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			Interlocked.Exchange(ref this.slot, null)?.Disconnect(this);
		}
	}
}
