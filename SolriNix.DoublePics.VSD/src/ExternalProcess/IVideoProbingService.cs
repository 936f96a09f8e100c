/*
 * Video probing: the program hosts IVideoProbingService, the helper subscribes to it and answers
 * ProbeFile calls through its callback with the video's format and length in frames (null when
 * the file is no video it can read).
 */
using System.ServiceModel;
using SolriNix.Common.RespawnManagement;

namespace SolriNix.DoublePics.VSD.ExternalProcess
{
	[ServiceContract(Namespace = "urn:schemas-solrinix-de:vsd", SessionMode = SessionMode.Required, CallbackContract = typeof(IVideoProbingServiceCallback))]
	public interface IVideoProbingService : ISubscribingService
	{
	}

	public interface IVideoProbingServiceCallback
	{
		[OperationContract]
		VideoProbeResult ProbeFile(string path);
	}
}
