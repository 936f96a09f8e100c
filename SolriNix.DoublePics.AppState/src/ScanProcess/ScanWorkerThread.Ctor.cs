/*
 * Starts a worker: its number shows in the progress view and names its background thread, which
 * runs ThreadStart until the run's queue is completed.
 */
using System.Threading;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
	internal sealed partial class ScanWorkerThread
	{
		internal ScanWorkerThread(ScanRunContext owner, int number)
		{
			this.owner = owner;
			Number = number;
			thread = new Thread(ThreadStart)
			{
				IsBackground = true,
				Name = "ScanWorker #" + number
			};
			thread.Start();
		}
	}
}
