/*
 * Base contract of every service that a respawned helper process talks to. The helper's first call
 * is Subscribe with the client id it was started for; the service then belongs to that client
 * until the helper's session ends. The answer is the service's version. A helper that hosts its
 * callback at an address of its own (under Mono, see SubscribingServiceBase) passes that address,
 * otherwise null.
 */
using System;
using System.ServiceModel;

namespace SolriNix.Common.RespawnManagement
{
	[ServiceContract(Namespace = "urn:schemas-solrinix-de:respawn", SessionMode = SessionMode.Required)]
	public interface ISubscribingService
	{
		[OperationContract]
		WcfBugsWorkarounds.Version Subscribe(Guid clientId, string callbackAddress);
	}
}
