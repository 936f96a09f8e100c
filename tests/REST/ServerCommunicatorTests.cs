using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DoublePicsServer;
using SolriNix.Public.DoublePics.REST;
using Xunit;

namespace SolriNix.Tests.REST
{
	/// <summary>
	/// The REST client against the server stand-in, which runs in this process on 127.0.0.1 at a
	/// free port and is reached through its URI only.
	/// </summary>
	public class ServerCommunicatorTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "ServerCommunicatorTests_" + Guid.NewGuid().ToString("N"));
		private readonly StandInServer server;

		public ServerCommunicatorTests()
		{
			server = new StandInServer(folder);
			server.Start(FreePort());
		}

		public void Dispose()
		{
			server.Dispose();
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void AnUploadedJob_IsListedInTheJobStatus()
		{
			var communicator = new JobStatusReader(server.BaseUri);
			const string jobName = "CoPiExSearch_case 1_20240102T030405Z_PC1";

			Assert.Equal(HttpStatusCode.Accepted, communicator.UploadJobFile(jobName, new MemoryStream(), "*"));
			Assert.Equal(HttpStatusCode.OK, communicator.UploadJobFile(jobName, new MemoryStream(Encoding.UTF8.GetBytes("<JobDetails/>")), "JobDetails.xml"));
			Assert.Equal(HttpStatusCode.Created, communicator.UploadJobFile(jobName, new MemoryStream(), "*.Search"));

			var machine = Assert.Single(communicator.GetJobStatus().Jobs);
			Assert.Equal("PC1", machine.Source);
			var job = Assert.Single(machine.Jobs);
			Assert.Equal("case 1_20240102T030405Z", job.JobIdent);
			var partial = Assert.Single(job.JobPartials);
			Assert.Equal(jobName, partial.ID);
			Assert.Equal("Search", partial.JobType);
			Assert.Equal("1 files, 13 bytes", partial.Text);
		}

		[Fact]
		public void GetStatus_OfAServerNotReached_IsNullUnlessTheErrorIsWanted()
		{
			var communicator = new ServerCommunicator($"http://127.0.0.1:{FreePort()}/", null);

			Assert.Null(communicator.GetStatus());
			Assert.Throws<WebException>(() => communicator.GetStatus(false));
		}

		private static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>
		/// Reads the job status as the client's JobStatus.JobDirInfo does (part 010).
		/// </summary>
		private sealed class JobStatusReader : ServerCommunicator
		{
			public JobStatusReader(string baseUri) : base(baseUri, null)
			{
			}

			public JobDir GetJobStatus() => GetBson<JobDir>("jobs");
		}

		private sealed class JobDir
		{
			public List<Machine> Jobs { get; set; }
		}

		private sealed class Machine
		{
			public string Source { get; set; }
			public List<Job> Jobs { get; set; }
		}

		private sealed class Job
		{
			public string JobIdent { get; set; }
			public List<Partial> JobPartials { get; set; }
		}

		private sealed class Partial
		{
			public string ID { get; set; }
			public string JobType { get; set; }
			public string Text { get; set; }
		}
	}
}
