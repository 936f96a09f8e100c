/*
 * Adapts an IProgressCallback to IJobCommunicator, so job code can report substatus and watch for
 * cancellation; pausing is not supported.
 */
using System;
using System.Threading;
using SolriNix.Common;

namespace SolriNix.DoublePics.CS
{
	public sealed class JobCommunicatorFromProgressCallback : IJobCommunicator, IDisposable
	{
		private IProgressCallback pcb;

		public JobCommunicatorFromProgressCallback(IProgressCallback pcb)
		{
			this.pcb = pcb;
		}

		CancellationToken IJobCommunicator.CancellationToken
		{
			get
			{
				// The token source is created and hooked to the callback's Canceled event on first
				// request; a cancellation that happened earlier is carried over at that point.
				if (cts == null)
				{
					cts = new CancellationTokenSource();
					pcb.Canceled += OnPcbOnCanceled;
					if (pcb.IsCanceled)
					{
						cts.Cancel();
					}
				}
				return cts.Token;
			}
		}

		bool IJobCommunicator.IsCancellationRequested => pcb.IsCanceled;

		bool IJobCommunicator.WaitIfPausedReturnCancellationRequested(bool skipTrackingBecauseHelperThread)
		{
			// for now, cannot pause!
			return pcb.IsCanceled;
		}

		void IJobCommunicator.SetSubstatus(string progress, double? percent)
		{
			// Fractions become percentages, e.g. 0.25 gives 25; a null percent stays null.
			pcb.SetProgress(percent * 100, progress);
		}

		void IJobCommunicator.GetLastSubstatus(out string progress, out double? percent)
		{
			progress = pcb.CurrentProgressText;
			// The callback exposes no percentage, so percent is always null.
			percent = null;
		}

		public void Dispose()
		{
			// If the token was never requested, nothing was subscribed, and Dispose does nothing
			// and keeps the callback reference.
			if (cts == null) return;
			if (pcb != null)
			{
				pcb.Canceled -= OnPcbOnCanceled;
			}
			pcb = null;
			DisposableHelpers.DisposeAndSetNull(ref cts);
		}

		private void OnPcbOnCanceled(object sender, EventArgs args)
		{
			cts.Cancel();
		}

		private CancellationTokenSource cts;
	}
}
