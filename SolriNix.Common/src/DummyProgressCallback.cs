/*
 * Implements IProgressCallback without showing anything: progress numbers are dropped and only the
 * latest text is kept for CurrentProgressText. Cancellation is a one-way flag set by DoCancel or
 * the interface's Cancel, and Canceled fires only on the first such call. SyncContext is whatever
 * context was current when the object was built.
 */
using System;
using System.Threading;

namespace SolriNix.Common
{
   public sealed class DummyProgressCallback : IProgressCallback
   {
      readonly SynchronizationContext syncContext;
      readonly bool logToDebug;

      bool isCanceled;
      string currentProgressText = "DummyProgressCallback";

      public DummyProgressCallback(bool logToDebug)
      {
         // This is null when the object is constructed on a thread that has no synchronization
         // context.
         this.syncContext = SynchronizationContext.Current;
         this.logToDebug = logToDebug;
      }

      public event EventHandler Canceled;

      public bool IsBlockingUserFromDoingOtherStuff
      {
         get
         {
            return false;
         }
      }

      bool IProgressCallback.IsCanceled
      {
         get
         {
            return this.isCanceled;
         }
      }

      public SynchronizationContext SyncContext
      {
         get
         {
            return this.syncContext;
         }
      }

      public string CurrentProgressText
      {
         get
         {
            return this.currentProgressText;
         }
      }

      public void DoCancel()
      {
         // Repeated cancels return early, so Canceled fires at most once.
         if (isCanceled)
         {
            return;
         }

         isCanceled = true;

         SolriNixNullSafeEventHandlerFireHelper.Fire(Canceled, this);
      }

      void IProgressCallback.SetProgressText(string newText)
      {
         this.currentProgressText = newText;
      }

      void IProgressCallback.SetProgress(double? percent)
      {
      }

      void IProgressCallback.SetProgress(double? progress, double? total)
      {
      }

      void IProgressCallback.SetProgress(double? percent, string newText)
      {
         this.currentProgressText = newText;
      }

      void IProgressCallback.SetProgress(double? progress, double? total, string newText)
      {
         this.currentProgressText = newText;
      }

      void IProgressCallback.NotifyNotCancelableAnyMore()
      {
      }

      void IProgressCallback.Cancel()
      {
         DoCancel();
      }
   }
}
