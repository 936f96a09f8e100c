/*
 * Connects a running job with its host: cancellation, pausing and a sub-status text with an
 * optional fraction done (0..1).
 */
using System.Threading;

namespace SolriNix.Common
{
	public interface IJobCommunicator
	{
		CancellationToken CancellationToken { get; }

		bool IsCancellationRequested { get; }

		/// <summary>
		/// Blocks while the host has paused the job, then returns whether the job is to stop.
		/// </summary>
		bool WaitIfPausedReturnCancellationRequested(bool skipTrackingBecauseHelperThread = false);

		void SetSubstatus(string progress, double? percent);

		void GetLastSubstatus(out string progress, out double? percent);
	}
}
