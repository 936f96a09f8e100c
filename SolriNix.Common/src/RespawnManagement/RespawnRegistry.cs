/*
 * Links the clients of all running RespawnManagers to their ids, so that a subscribing service
 * instance finds the client its helper process was started for.
 */
using System;
using System.Collections.Concurrent;

namespace SolriNix.Common.RespawnManagement
{
	internal static class RespawnRegistry
	{
		private static readonly ConcurrentDictionary<Guid, Slot> slots = new ConcurrentDictionary<Guid, Slot>();

		internal static Slot Find(Guid clientId)
		{
			Slot slot;
			return slots.TryGetValue(clientId, out slot) ? slot : null;
		}

		internal static void Add(Guid clientId, Slot slot)
		{
			if (!slots.TryAdd(clientId, slot))
			{
				throw new ArgumentException("Client already registered: " + clientId, nameof(clientId));
			}
		}

		internal static void Remove(Guid clientId)
		{
			Slot removed;
			slots.TryRemove(clientId, out removed);
		}

		/// <summary>
		/// One client with its connection state. Connect and Disconnect come from the service
		/// instance bound to the client; a Disconnect of an instance that has been replaced already
		/// is ignored.
		/// </summary>
		internal abstract class Slot
		{
			private readonly object sync = new object();
			private object service;

			internal System.Threading.ManualResetEventSlim Connected { get; } = new System.Threading.ManualResetEventSlim(false);

			internal void Connect(object newService)
			{
				lock (this.sync)
				{
					this.service = newService;
					this.OnConnectionChanged(newService);
					this.Connected.Set();
				}
			}

			internal void Disconnect(object oldService)
			{
				lock (this.sync)
				{
					if (!ReferenceEquals(this.service, oldService))
					{
						return;
					}
					this.service = null;
					this.Connected.Reset();
					this.OnConnectionChanged(null);
				}
			}

			protected abstract void OnConnectionChanged(object newService);
		}
	}
}
