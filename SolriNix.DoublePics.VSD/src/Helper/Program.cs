/*
 * The helper program that the program's RespawnManager starts, once for video probing and once per
 * scan worker for scene detection. Its arguments are the service address, the client id it was
 * started for, the full name of the service contract and the program's process id. It connects to
 * the service, subscribes for its client and then serves the callbacks until the program's session
 * ends or the program itself is gone. The decoding itself is done by ffprobe and ffmpeg.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using SolriNix.Common.RespawnManagement;
using SolriNix.DoublePics.VSD.ExternalProcess;

namespace SolriNix.DoublePics.VSD.Helper
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.Error.WriteLine("usage: VideoSceneGrabber <service address> <client id> <contract> <program process id>");
				return 2;
			}
			var clientId = Guid.Parse(args[1]);
			var program = Process.GetProcessById(int.Parse(args[3]));
			ICommunicationObject channel;
			if (args[2] == typeof(IVideoProbingService).FullName)
			{
				channel = (ICommunicationObject) Connect<IVideoProbingService, IVideoProbingServiceCallback>(new VideoProber(), args[0], clientId);
			}
			else if (args[2] == typeof(ISceneDetectionService).FullName)
			{
				var grabber = new SceneGrabber();
				grabber.Service = Connect<ISceneDetectionService, ISceneDetectionServiceCallback>(grabber, args[0], clientId);
				channel = (ICommunicationObject) grabber.Service;
			}
			else
			{
				Console.Error.WriteLine("unknown contract: " + args[2]);
				return 2;
			}
			while (!program.HasExited && channel.State == CommunicationState.Opened)
			{
				Thread.Sleep(500);
			}
			return 0;
		}

		/// <summary>
		/// Under Mono the callback is also hosted at an address of its own, which the service then
		/// calls instead of the session's callback channel (see SubscribingServiceBase).
		/// </summary>
		private static TContract Connect<TContract, TCallback>(TCallback callback, string address, Guid clientId)
			where TContract : ISubscribingService
		{
			string callbackAddress = null;
			if (Type.GetType("Mono.Runtime") != null)
			{
				var host = new ServiceHost(callback);
				var uri = RespawnBinding.CreateLoopbackAddress("VideoSceneGrabber/" + clientId + "/" + typeof(TCallback).Name);
				host.AddServiceEndpoint(typeof(TCallback), RespawnBinding.Create(), uri);
				host.Open();
				callbackAddress = uri.ToString();
			}
			var factory = new DuplexChannelFactory<TContract>(new InstanceContext(callback), RespawnBinding.Create(), new EndpointAddress(address));
			var service = factory.CreateChannel();
			service.Subscribe(clientId, callbackAddress);
			return service;
		}
	}
}
