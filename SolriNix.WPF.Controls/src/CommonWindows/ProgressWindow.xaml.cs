/*
 * Runs a caller's operation on a thread-pool thread while this window is shown modally, and turns
 * the user's attempt to close into a confirmed cancel request. The constructor only queues the
 * start on the dispatcher. The wrapped operation records its thread and, when it returns,
 * ThreadCallback sets finished and closes the dialog with DialogResult equal to whether it was
 * still running. Cancel state lives in status.IsRunning, which the worker reads through IsCanceled
 * and the UI clears in DoCancel before raising Canceled. An exception from the operation is kept
 * and rethrown by Execute after the dialog closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ActiproSoftware.Windows.Controls;
using SolriNix.Common;
using SolriNix.WPF.Controls.Dictionaries;
using JetBrains.Annotations;

namespace SolriNix.WPF.CommonWindows
{
	/// <summary>
	///   Shows progress and can notify listeners: <see cref="Canceled" />.
	///   <para>
	///     Designed for threads in progress that need to repoort to the UI thread.
	///   </para>
	/// </summary>
	[SuppressMessage( "Microsoft.Naming", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable" )]
	public partial class ProgressWindow : IProgressCallback {
		/// <summary>
		///   Runs the operation and catches exceptions in the worker thread.
		/// </summary>
		[SuppressMessage( "Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed" )]
		private readonly Action<ProgressWindow> exceptionSafeOperation;
		/// <summary>
		/// Bound view model read and written from both threads: IsRunning doubles as the
		/// not-canceled flag, CanCancel decides what closing does, and ProgressText and
		/// ProgressValue feed the display.
		/// </summary>
		private readonly ProgressStatus status;
		/// <summary>
		///   Thread interaction, handed out by <see cref="SyncContext" />.
		/// </summary>
		private readonly DispatcherSynchronizationContext syncContext;
		/// <summary>
		///   Work is done when <see langword="true" />.
		/// </summary>
		private volatile bool finished;
		/// <summary>
		///   Thread running the operation.
		///   <para>
		///     <see langword="null" /> when the operation is not running.
		///   </para>
		/// </summary>
		private Thread workerThread;
		/// <summary>
		/// Set on the worker thread when the operation throws anything other than this window's own
		/// cancel exception; Execute rethrows it wrapped once ShowDialog returns.
		/// </summary>
		private Exception error;
		/// <summary>
		/// Three seconds after the moment of canceling; once that has passed and the worker thread
		/// is still alive, trying to close offers to abort that thread.
		/// </summary>
		private DateTime? cancelTimeout;

		/// <summary>
		/// Creates and shows a progress window.
		/// </summary>
		/// <param name="owner">
		///   The parent <see cref="Window" />. Must not be <see langword="null" />.
		/// </param>
		/// <param name="asyncOperation">
		///   What to do. Must not be <see langword="null" />.
		/// </param>
		public ProgressWindow( [NotNull] Window owner, [NotNull] Action<IProgressCallback> asyncOperation ) {
			// The operation is only queued here, so the worker starts when the dispatcher works
			// through its queue, which for Execute happens after ShowDialog has started its modal
			// loop.
			if ( owner == null )
				throw new ArgumentNullException( "owner" );
			if ( asyncOperation == null )
				throw new ArgumentNullException( "asyncOperation" );
			Owner = owner;
			InitializeComponent();
			// Created on the UI thread so that work the operation posts through SyncContext runs
			// on this window's dispatcher.
			syncContext = new DispatcherSynchronizationContext( Dispatcher );
			DataContext = status = new ProgressStatus();
			// IsCanceled is checked first so that a cancel issued before the worker starts skips
			// the operation entirely.
			exceptionSafeOperation = pb => {
			                         	try {
			                         		if ( IsCanceled )
			                         			return;
			                         		try {
			                         			// Recorded only while the operation runs;
			                         			// Window_Closing needs it to offer an abort.
			                         			workerThread = Thread.CurrentThread;
			                         			asyncOperation( pb );
			                         		}
			                         		finally {
			                         			// Cleared synchronously on the UI thread, where
			                         			// Window_Closing reads it, so no abort is offered
			                         			// once the operation has returned.
			                         			Dispatcher.Invoke( (Action)( () => workerThread = null ) );
			                         		}
			                         	}
			                         	catch ( CancelProgressException ex ) {
			                         		// Only a cancel raised for this window is swallowed;
			                         		// one carrying another progress object is kept as the
			                         		// error for Execute to rethrow.
			                         		if ( ex.Progress != this ) {
			                         			error = ex;
			                         			status.IsRunning = false;
			                         			return;
			                         		}
			                         		Trace.Assert( IsCanceled );
			                         	}
			                         	catch ( Exception ex ) {
			                         		// Clearing IsRunning makes ThreadCallback close the
			                         		// dialog with false, after which Execute throws with
			                         		// this as the inner exception. An abort the user
			                         		// confirmed after canceling stays a cancel.
			                         		if ( ex is ThreadAbortException && IsCanceled ) {
			                         			Thread.ResetAbort();
			                         			return;
			                         		}
			                         		error = ex;
			                         		status.IsRunning = false;
			                         	}
			                         };
			Dispatcher.BeginInvoke( (Action)DoAsyncInvoke );
		}

#region IProgressCallback Members
		/// <summary>
		/// Always true because the window runs as a modal dialog.
		/// </summary>
		bool IProgressCallback.IsBlockingUserFromDoingOtherStuff {
			get { return true; }
		}

		/// <summary>
		/// Informs the caller that the user has canceled their request.
		/// </summary>
		/// <remarks>
		/// This value is <see langword="true"/> if the user does not want to execute the asyncOperation any more; if the user selects about 
		/// in the progress windows; or if the user aborts the operation.
		/// </remarks>
		public bool IsCanceled {
			// Cancellation shows only as IsRunning becoming false, which also happens when the
			// operation fails.
			get { return !status.IsRunning; }
		}

		/// <summary>
		/// Handed to the operation so it can marshal UI work onto this window's dispatcher; the
		/// getter first waits on the dispatcher at Background priority.
		/// </summary>
		public SynchronizationContext SyncContext {
			get {
				Dispatcher.WaitForIdleOfPriority( DispatcherPriority.Background );
				return syncContext;
			}
		}

		string IProgressCallback.CurrentProgressText {
			get { return status.ProgressText; }
		}

		public void SetProgressText( string newText ) {
			status.ProgressText = newText;
		}

		public void SetProgress( double? percent ) {
			status.ProgressValue = percent;
		}

		public void SetProgress( double? progress, double? total ) {
			// Converts to a percentage with lifted nullable arithmetic: 30 of 120 gives 30 / 1.2 =
			// 25, and a null progress or total yields null.
			status.ProgressValue = progress / ( total / 100 );
		}

		public void SetProgress( double? percent, string newText ) {
			SetProgress( percent );
			SetProgressText( newText );
		}

		public void SetProgress( double? progress, double? total, string newText ) {
			SetProgress( progress, total );
			SetProgressText( newText );
		}

		public void NotifyNotCancelableAnyMore() {
			// Once cleared, Window_Closing neither asks to cancel nor offers an abort; it only
			// refuses to close until the operation finishes.
			status.CanCancel = false;
		}

		public void DisableProgressbarAnimation() {
			progressBar.IsAnimationEnabled = false;
		}

		/// <summary>
		/// Informs the caller that the user has canceled their request.
		/// </summary>
		/// <remarks>
		/// This can be fired from another thread than the UI thread that runs this window.
		/// This value is true if the user does not want to execute the asyncOperation any more, if the user selects about in the 
		/// progress windows, or if the user aborts the operation.
		/// </remarks>
		public event EventHandler Canceled {
			// A handler added after cancellation fires at once, so a late subscriber still learns
			// of the cancel.
			add {
				InternalCancelled += value;
				if ( IsCanceled )
					// ReSharper disable MustUseReturnValue
					value.FireSynchronized( this );
				// ReSharper restore MustUseReturnValue
			}
			remove { InternalCancelled -= value; }
		}
		/// <summary>
		///   Informs the caller that the user has canceled their request.
		/// </summary>
		/// <remarks>
		///   This can be fired from another thread than the UI thread that runs this window.
		/// </remarks>
		private event EventHandler InternalCancelled;

		/// <summary>
		/// Callable from any thread; posts a cancel without a confirmation prompt to the UI thread,
		/// where DoCancel does nothing if the run is already canceled.
		/// </summary>
		public void Cancel() {
			Action act = () => DoCancel( false );
			Dispatcher.BeginInvoke( act );
		}
#endregion

		/// <summary>
		/// Delegate BeginInvoke runs the wrapper on a thread-pool thread and calls ThreadCallback
		/// there when it returns, whether it finished, was canceled or failed.
		/// </summary>
		private void DoAsyncInvoke() {
			exceptionSafeOperation.BeginInvoke( this, ThreadCallback, this );
		}

		/// <summary>
		/// Executes an <paramref name="asyncOperation"/> and shows progress.
		/// </summary>
		/// <param name="owner">The parent <see cref="Window"/>. Must not be <see langword="null"/>.</param>
		/// <param name="asyncOperation">What to do. Must not be <see langword="null"/>.</param>
		/// <returns><see langword="true"/> if the asyncOperation was completed; <see langword="false"/> is the operation has been canceled.</returns>
		public static bool Execute( [NotNull] Window owner, [NotNull] Action<IProgressCallback> asyncOperation ) {
			if ( owner == null )
				throw new ArgumentNullException( "owner" );
			if ( asyncOperation == null )
				throw new ArgumentNullException( "asyncOperation" );
			return Execute( owner, null, asyncOperation );
		}

		/// <summary>
		/// Executes an <paramref name="asyncOperation"/> within <paramref name="owner"/> and shows progress.
		/// Values set by <see cref="IProgressCallback.SetProgress(double?)"/> will be updated and animated, if 
		/// <paramref name="animatedValueChange"/> is set to <see langword="true"/>.
		/// </summary>
		/// <param name="owner">The parent <see cref="Window"/>. Must not be <see langword="null"/>.</param>
		/// <param name="windowTitle">The title of the progress window.</param>
		/// <param name="asyncOperation">What to do. Must not be <see langword="null"/>.</param>
		/// <param name="animatedValueChange">En/Disables smoothing of progress value</param>
		/// <returns><see langword="true"/> if the asyncOperation was completed; <see langword="false"/> is the operation has been canceled.</returns>
		public static bool Execute( [NotNull] Window owner, string windowTitle, [NotNull] Action<IProgressCallback> asyncOperation, bool animatedValueChange = true ) {
			if ( owner == null )
				throw new ArgumentNullException( "owner" );
			if ( asyncOperation == null )
				throw new ArgumentNullException( "asyncOperation" );
			// The progress bar's animation flag is set through a nested object initializer on the
			// generated progressBar field before the window is shown.
			var pb = new ProgressWindow( owner, asyncOperation ) { progressBar = { IsAnimationEnabled = animatedValueChange } };
			// A null or empty title leaves the window's existing Title.
			if ( !string.IsNullOrEmpty( windowTitle ) )
				pb.Title = windowTitle;
			return pb.Execute();
		}

		/// <summary>
		/// Shows this window modally and runs the operation.
		/// </summary>
		/// <returns><see langword="true"/> if the operation was completed; <see langword="false"/> is the operation has been canceled.</returns>
		public bool Execute() {
			// Window_Closing refuses every close before finished is set, so this returns after
			// ThreadCallback sets DialogResult; the value is true unless the run was canceled or
			// failed.
			var result = ShowDialog().Value;
			if ( error != null )
				throw new ThreadInterruptedException( "Async progress failed!", error );
			return result;
		}

		private void ThreadCallback( [NotNull] IAsyncResult ar ) {
			Trace.Assert( ar.AsyncState == this );
			// Set before posting so that the close triggered by DialogResult gets past
			// Window_Closing.
			finished = true;
			// Setting DialogResult on a modal window closes it; true means the run was never
			// canceled.
			Dispatcher.BeginInvoke( (Action)( () => DialogResult = status.IsRunning ) );
		}

		/// <summary>
		/// While work is running, the first close attempt asks to cancel; later attempts, once the
		/// three-second grace period has passed, offer to abort the worker thread if it is still
		/// busy.
		/// </summary>
		private void Window_Closing( object sender, CancelEventArgs e ) {
			if ( finished )
				return;
			if ( status.CanCancel ) {
				if ( status.IsRunning )
					DoCancel( true );
				else {
					var now = DateTime.Now;
					// Example: canceling at time T sets cancelTimeout to T+3, closing at T+5
					// passes the check, and now+3 minus cancelTimeout reports 5 seconds since the
					// cancel; workerThread is checked again after the question because the
					// operation may end while the box is open.
					if ( workerThread != null && cancelTimeout.HasValue && now > cancelTimeout )
						if ( MessageBox.Show( this,
						                      Messages.Get( CultureInfo.CurrentCulture, Message.AbortThreadMessage, ( now.AddSeconds( 3 ) - cancelTimeout.Value ).TotalSeconds ),
						                      Messages.Get( Message.NoResponseTitle ),
						                      MessageBoxButton.YesNo,
						                      MessageBoxImage.Question,
						                      MessageBoxResult.No ) == MessageBoxResult.Yes && workerThread != null )
							workerThread.Abort();
				}
			}
			// Closing is refused until the worker finishes; the window then closes through
			// DialogResult in ThreadCallback.
			e.Cancel = !finished;
		}

		/// <summary>
		/// Runs on the UI thread, from the Closing handler or from Cancel's post; returns early
		/// when already canceled, so a repeated cancel does nothing.
		/// </summary>
		private void DoCancel( bool askUser ) {
			if ( !status.IsRunning )
				return;
			if ( askUser ) {
				Func<MessageBoxResult> ask = AskForCancel;
				// finished is checked again because the operation may complete while the question
				// is shown, and the cancel is then skipped.
				if ( (MessageBoxResult)Dispatcher.Invoke( ask ) == MessageBoxResult.No || finished )
					return;
			}
			// Clearing IsRunning is what the operation sees through IsCanceled; the progress bar
			// then switches to its error state to show the cancel.
			status.IsRunning = false;
			cancelTimeout = DateTime.Now.AddSeconds( 3 );
			InternalCancelled.FireSynchronized( this );
			progressBar.State = OperationState.Error;
			hourglass.Text = "I";
		}

		private MessageBoxResult AskForCancel() {
			// The cancel button's caption serves as the message box title, and No is the default
			// answer.
			return MessageBox.Show( this, Messages.Get( Message.CancelConfirmationQuestion ), btnTxt.Text, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No );
		}
	}
}
