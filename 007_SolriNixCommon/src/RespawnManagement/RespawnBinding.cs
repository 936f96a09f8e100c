/*
 * The WCF binding between the program and its respawned helper processes: TCP on the loopback
 * address without transport security, sessions kept open as long as the helper lives, and messages
 * large enough for a whole frame description.
 */
using System;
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
	}
}
