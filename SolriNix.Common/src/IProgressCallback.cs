/*
 * Reports the progress of a long operation to whoever shows it (a progress window or nothing at
 * all), and lets the operation see whether the user cancelled it.
 */
using System;
using System.Threading;

namespace SolriNix.Common
{
	public interface IProgressCallback
	{
		event EventHandler Canceled;

		bool IsCanceled { get; }

		/// <summary>
		/// True while a modal display keeps the user from other work.
		/// </summary>
		bool IsBlockingUserFromDoingOtherStuff { get; }

		string CurrentProgressText { get; }

		SynchronizationContext SyncContext { get; }

		void SetProgressText(string newText);

		void SetProgress(double? percent);

		void SetProgress(double? progress, double? total);

		/// <summary>
		/// A null percent shows an indeterminate progress.
		/// </summary>
		void SetProgress(double? percent = null, string text = null);

		void SetProgress(double? progress, double? total, string newText);

		/// <summary>
		/// From now on the operation can no longer be cancelled.
		/// </summary>
		void NotifyNotCancelableAnyMore();

		void Cancel();
	}
}
