using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DoublePicsServer;
using SolriNix.Common.JobDirectory;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.CS.JobStatus;
using Xceed.FileSystem;
using Xunit;

namespace SolriNix.Tests.CS
{
	/// <summary>
	/// Jobs sent to the server stand-in, which runs in this process on 127.0.0.1 at a free port and
	/// is reached through its URI only.
	/// </summary>
	public class ServerConnectionJobWriterTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "ServerConnectionJobWriterTests_" + Guid.NewGuid().ToString("N"));
		private readonly StandInServer server;

		public ServerConnectionJobWriterTests()
		{
			// Under Mono the details serializer cannot search all loaded types (some need WPF), so the
			// details type is registered as a host program does.
			JobPartial.PreregisterKnownJobDetailsTypes(typeof(SearchJobDetails));
			server = new StandInServer(folder);
			server.Start(SolriNix.Tests.REST.ServerCommunicatorTests.FreePort());
		}

		public void Dispose()
		{
			server.Dispose();
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void UploadedSearchJob_IsListedInTheJobStatus()
		{
			var communicator = new NonPublicServerCommunicator(server.BaseUri, null);
			var writer = JobWriter.Create(null, communicator, "case 1", MainJobType.Search, "CoPi");

			writer.CopyFilesToJob(new[] { ZipTools.CreateSearchJobDetailsFile(writer.JobIdent, "/data/suspect", "examiner@example.com", ".", SpecialResultTransform.NoTransform) }, CancellationToken.None);

			var job = Assert.Single(Assert.Single(communicator.GetJobStatus().Jobs).Jobs);
			Assert.Equal(writer.JobIdent, job.JobIdent);
			var partial = Assert.Single(job.JobPartials);
			Assert.Equal(writer.FullJobName, partial.ID);
			Assert.Equal(MainJobType.Search, partial.JobType);
			Assert.Equal(JobTypeKind.Working, partial.Kind);
		}

		[Fact]
		public void UploadOfEmptyFiles_ReportsProgressBetweenZeroAndOne()
		{
			var communicator = new NonPublicServerCommunicator(server.BaseUri, null);
			var writer = JobWriter.Create(null, communicator, "case 1", MainJobType.Search, "CoPi");
			var empty = new MemoryFile { Name = "empty.txt" };
			empty.Create();
			var progress = new List<double>();

			writer.CopyFilesToJob(new[] { empty }, CancellationToken.None, (name, share) => progress.Add(share));

			Assert.NotEmpty(progress);
			Assert.All(progress, p => Assert.InRange(p, 0, 1));
		}
	}
}
