/*
 * Scene detection: the program hosts ISceneDetectionService and asks the subscribed helper through
 * DetectScenes to grab the scene frames of a video. The helper connects a named memory-mapped
 * buffer once, then for each frame fills the buffer (32 bits per pixel, BGR, rows of width * 4
 * bytes), calls NotifyBufferHasBeenFilled and waits for NotifyBufferHasBeenRead before it fills
 * the buffer again. It reports progress and ends every run with RunCompleted; a cancelled run is
 * confirmed with CancellationInProgressConfirmation before its RunCompleted. The callback is a
 * service contract of its own too, so that a helper under Mono can host it (see
 * SubscribingServiceBase).
 */
using System;
using System.ServiceModel;
using System.Windows.Media;
using SolriNix.Common.RespawnManagement;

namespace SolriNix.DoublePics.VSD.ExternalProcess
{
	[ServiceContract(Namespace = "urn:schemas-solrinix-de:vsd", SessionMode = SessionMode.Required, CallbackContract = typeof(ISceneDetectionServiceCallback))]
	public interface ISceneDetectionService : ISubscribingService
	{
		[OperationContract]
		void RunCompleted(string error, int frameCount, bool allFramesExtracted);

		/// <summary>
		/// Opens the helper's buffer by name; returns the capacity that the program can read.
		/// </summary>
		[OperationContract]
		long ConnectMemoryMappedFile(string mapName);

		[OperationContract]
		void NotifyBufferHasBeenFilled(int frameNumber, TimeSpan framePosition, int bufferSize, int videoWidth, int videoHeight, Matrix? transformMatrix);

		[OperationContract(IsOneWay = true)]
		void Progress(double percent, TimeSpan position);

		[OperationContract]
		void CancellationInProgressConfirmation();
	}

	[ServiceContract(Namespace = "urn:schemas-solrinix-de:vsd")]
	public interface ISceneDetectionServiceCallback
	{
		[OperationContract(IsOneWay = true)]
		void DetectScenes(string path);

		[OperationContract(IsOneWay = true)]
		void CancelCurrentDetection();

		[OperationContract(IsOneWay = true)]
		void NotifyBufferHasBeenRead();
	}
}
