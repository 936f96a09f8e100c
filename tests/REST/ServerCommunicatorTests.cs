using System.Net;
using System.Net.Sockets;
using SolriNix.Public.DoublePics.REST;
using Xunit;

namespace SolriNix.Tests.REST
{
	/// <summary>
	/// The REST client; a job sent to the server stand-in and listed back is tested through part
	/// 010's classes (CS/ServerConnectionJobWriterTests).
	/// </summary>
	public class ServerCommunicatorTests
	{
		[Fact]
		public void GetStatus_OfAServerNotReached_IsNullUnlessTheErrorIsWanted()
		{
			var communicator = new ServerCommunicator($"http://127.0.0.1:{FreePort()}/", null);

			Assert.Null(communicator.GetStatus());
			Assert.Throws<WebException>(() => communicator.GetStatus(false));
		}

		internal static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}
	}
}
