/*
 * Video probing: the program hosts IVideoProbingService, the helper subscribes to it and answers
 * ProbeFile calls through its callback with the video's format and length in frames (null when
 * the file is no video it can read). The callback is a service contract of its own too, so that a
 * helper under Mono can host it (see SubscribingServiceBase).
 */
using System.ServiceModel;
using SolriNix.Common.RespawnManagement;

namespace SolriNix.DoublePics.VSD.ExternalProcess
{
	[ServiceContract(Namespace = "urn:schemas-solrinix-de:vsd", SessionMode = SessionMode.Required, CallbackContract = typeof(IVideoProbingServiceCallback))]
	public interface IVideoProbingService : ISubscribingService
	{
	}

	[ServiceContract(Namespace = "urn:schemas-solrinix-de:vsd")]
	public interface IVideoProbingServiceCallback
	{
		[OperationContract]
		VideoProbeResult ProbeFile(string path);
	}
}
