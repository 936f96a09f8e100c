/*
 * Generates a short MP4 clip with the ffmpeg command-line tool and writes a plain text file next
 * to it. It then opens a scan run context on a long-running task and probes both files through
 * ExternalProcessVideoImageExtractor. The clip must give an extractor that reports its highest
 * frame number and its container and codec, and the text file must give null.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolriNix.DoublePics.AppState.ScanProcess;
using SolriNix.Tests.AppStateJobs;
using SolriNix.Tests.Patterns;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using Xunit;

namespace SolriNix.Tests.Scan
{
	[Collection(nameof(PatternFactoryCollection))]
	public class VideoProbeTests : AppStateTestBase
	{
		[Fact]
		public void Probe_VideoThroughHelperProcess_GivesItsFrameCount_AndNoExtractorForOtherFiles()
		{
			OpenAppState();
			var video = Path.Combine(Directory, "clip.mp4");
			var text = Path.Combine(Directory, "notes.txt");
			// The lavfi test source renders 2 seconds at 25 frames per second, so 2 × 25 = 50
			// frames, the number asserted below. The path is quoted so that a directory with
			// spaces stays one argument.
			using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=duration=2:size=64x48:rate=25 -pix_fmt yuv420p \"" + video + "\"") { UseShellExecute = false }))
			{
				ffmpeg.WaitForExit();
			}
			File.WriteAllText(text, "no video");

			// On a thread of its own, as ScanState runs it: Mono's ServiceHost.Open leaves a
			// transaction scope behind on the thread that opens it.
			Task.Factory.StartNew(() =>
			{
				using (var run = new ScanRunContext(AppState, CancellationToken.None, out var initialization))
				{
					// Probe works through the helper services, so it waits for them to connect
					// (limit 30) and then for the context's initialization task.
					Assert.True(run.WaitForRespawningServicesConnected(30));
					initialization.Wait();
					using (var stream = new LongPathVfsFile(video).OpenRead())
					{
						var extractor = ExternalProcessVideoImageExtractor.Probe(run, stream);
						Assert.Equal(50, extractor.ExpectedHighestFrameNumber);
						Assert.Equal("Movie: mov,mp4,m4a,3gp,3g2,mj2/h264", extractor.Fileformat);
					}
					using (var stream = new LongPathVfsFile(text).OpenRead())
					{
						Assert.Null(ExternalProcessVideoImageExtractor.Probe(run, stream));
					}
				}
			}, TaskCreationOptions.LongRunning).Wait();
		}
	}
}
