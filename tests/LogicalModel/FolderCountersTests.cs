/*
 * Checks that a statistics clone of FolderCounters is a snapshot: problems reported to the
 * counters after cloning do not reach the clone.
 */
using SolriNix.DoublePics.LogicalModel.ScanProcess;
using Xunit;

namespace SolriNix.Tests.LogicalModel
{
	public class FolderCountersTests
	{
		[Fact]
		public void StatisticsClone_KeepsItsProblemListsWhenTheScanAddsMoreFiles()
		{
			var counters = new FolderCounters(1, null);
			counters.IncTotalFiles();
			counters.IncQueuedFiles();
			counters.SetProbeProblem(new ScanFileStatistics { Name = "a.jpg" }, FolderCounters.ProbeProblem.Error);
			counters.IncProcessingErrors(new ScanFileStatistics { Name = "a.jpg" });

			// At clone time one file out of one has a failed probe and a processing error, so both
			// percentages are 1.0.
			var clone = counters.CreatePureStatisticsClone();
			counters.SetProbeProblem(new ScanFileStatistics { Name = "b.jpg" }, FolderCounters.ProbeProblem.Error);
			counters.SetProbeProblem(new ScanFileStatistics { Name = "c.jpg" }, FolderCounters.ProbeProblem.IsData);
			counters.IncProcessingErrors(new ScanFileStatistics { Name = "b.jpg" });

			Assert.Equal(1, clone.FailedProbes);
			Assert.Equal(1.0, clone.FailedProbesPercent);
			Assert.Equal(0, clone.DataFiles);
			Assert.Equal(1, clone.ProcessingErrors);
			Assert.Equal(1.0, clone.ProcessingErrorsPercent);
			// The original now counts a.jpg and b.jpg as failed probes, while c.jpg was reported
			// as data and not as a failure.
			Assert.Equal(2, counters.FailedProbes);
		}
	}
}
