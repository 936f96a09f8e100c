/*
 * The WCF binding between the program and its respawned helper processes: TCP on the loopback
 * address without transport security, sessions kept open as long as the helper lives, and messages
 * large enough for a whole frame description. Addresses lie on the loopback address at a free port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SolriNix.Common.RespawnManagement
{
	public static class RespawnBinding
	{
		public static Binding Create()
		{
			return new NetTcpBinding(SecurityMode.None)
			{
				MaxReceivedMessageSize = 64 * 1024 * 1024,
				ReceiveTimeout = TimeSpan.MaxValue,
				SendTimeout = TimeSpan.FromMinutes(10)
			};
		}

		/// <summary>
		/// A net.tcp address on the loopback address at a port that is free now, with the given
		/// path.
		/// </summary>
		public static Uri CreateLoopbackAddress(string path)
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				return new Uri(string.Format("net.tcp://127.0.0.1:{0}/{1}", ((IPEndPoint) listener.LocalEndpoint).Port, path));
			}
			finally
			{
				listener.Stop();
			}
		}
	}
}
