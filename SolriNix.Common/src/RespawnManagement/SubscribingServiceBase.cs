/*
 * Base of the services that respawned helpers talk to. WCF creates one instance per helper
 * session; the helper's Subscribe call takes the session's callback channel and binds the instance
 * to the client the helper was started for. When the session ends, WCF disposes the instance and
 * the client is told that its service is gone. Mono's WCF cannot take the reply of a callback
 * operation on the service side of a duplex channel (its dispatcher reads the reply as a request),
 * so a helper under Mono hosts its callback at an address of its own, and the instance reaches it
 * through a channel of its own instead of the session's callback channel.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace SolriNix.Common.RespawnManagement
{
	public abstract class SubscribingServiceBase<TSelf, TCallback, TClient> : ISubscribingService, IDisposable
		where TSelf : SubscribingServiceBase<TSelf, TCallback, TClient>
		where TCallback : class
		where TClient : class, IWorkerWithRespawningClientService<TSelf, TCallback, TClient>
	{
		private RespawnRegistry.Slot slot;
		private ICommunicationObject ownCallbackChannel;

		public abstract Version ServerVersion { get; }

		/// <summary>
		/// The helper's side of the duplex channel; null until the helper has subscribed.
		/// </summary>
		public TCallback Callback { get; private set; }

		WcfBugsWorkarounds.Version ISubscribingService.Subscribe(Guid clientId, string callbackAddress)
		{
			var registered = RespawnRegistry.Find(clientId);
			if (registered == null)
			{
				throw new FaultException("Unknown client " + clientId);
			}
			if (callbackAddress == null)
			{
				this.Callback = OperationContext.Current.GetCallbackChannel<TCallback>();
			}
			else
			{
				// Opening the channel's factory leaves a transaction scope on the opening thread under
				// Mono (see RespawnManager); this pool thread goes on to other work, so it opens elsewhere.
				this.Callback = Task.Factory.StartNew(() => ChannelFactory<TCallback>.CreateChannel(RespawnBinding.Create(), new EndpointAddress(callbackAddress)), TaskCreationOptions.LongRunning).GetAwaiter().GetResult();
				this.ownCallbackChannel = (ICommunicationObject) this.Callback;
			}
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
			Interlocked.Exchange(ref this.ownCallbackChannel, null)?.Abort();
		}
	}
}
