/*
 * ScanWorkerInfo publishes the item a worker is currently processing, with change notification.
 * ScanWorkerThread consumes the run's shared queue on its own thread, checks that its
 * scene-detection helper is connected, passes each item to the owner, and then clears CurrentItem.
 * The helper manager updates currentService through ConnectionChanged and reports crashes through
 * ProcessDied, which forwards the crash to the current item's extractor. Locking on the thread
 * object keeps CurrentItem consistent between the worker loop and the crash callback.
 */
using System;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.Common.RespawnManagement;
using SolriNix.DoublePics.VSD.ExternalProcess;
using SolriNix.EF.Tools;
using NLog;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
    public abstract class ScanWorkerInfo : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// A cached expression is reused for every notification instead of building a new lambda on
        /// each set.
        /// </summary>
        private static readonly Expression<Func<ScanWorkerInfo, FileProcessingProgressInfo>> CurrentItemExpression = swi => swi.CurrentItem;

        private FileProcessingProgressInfo currentItem;

        internal ScanWorkerInfo()
        {
        }

        public abstract int Number { get; }

        public FileProcessingProgressInfo CurrentItem
        {
            get => currentItem;
            protected set
            {
                currentItem = value;
                OnPropertyChanged(CurrentItemExpression);
            }
        }
    }

	internal sealed partial class ScanWorkerThread : ScanWorkerInfo, IWorkerWithRespawningClientService<SceneDetectionService, ISceneDetectionServiceCallback, ScanWorkerThread>, IDisposable {
		private readonly ScanRunContext owner;
		private readonly System.Threading.Thread thread;
        private SceneDetectionService currentService;

        public override int Number { get; }

		/// <summary>
		/// Blocks until ThreadStart returns, which happens after the queue is completed and drained
		/// or after a cancellation check.
		/// </summary>
		public void Dispose() {
			thread.Join();
		}

		#region IWorkerWithRespawningClientService<IIdle>

		Guid IWorkerWithRespawningClientService<SceneDetectionService, ISceneDetectionServiceCallback, ScanWorkerThread>.UniqueId { get; } = Guid.NewGuid();

		void IWorkerWithRespawningClientService<SceneDetectionService, ISceneDetectionServiceCallback, ScanWorkerThread>.ConnectionChanged(SceneDetectionService boundService) {
			this.currentService = boundService;
		}

		/// <summary>
		/// CurrentItem is read under the same lock the loop uses to set it. The crash reaches only
		/// an item whose extractor runs externally; otherwise it is just logged.
		/// </summary>
		void IWorkerWithRespawningClientService<SceneDetectionService, ISceneDetectionServiceCallback, ScanWorkerThread>.ProcessDied(Exception exception)
		{
			FileProcessingData ipd;
			lock (thread)
			{
				ipd = (FileProcessingData)CurrentItem;
			}
			if (ipd == null)
			{
				logger.Error(exception, "External process died while no current item: {0}", exception.Message);
				return;
			}

			var extractor = ipd.Extractor as IExternalImageExtractor;
			if (extractor == null)
			{
				logger.Error(exception, "External process died while current item does not use IExternalImageExtractor: {0}", exception.Message);
				return;
			}

			extractor.NotifyProcessCrashed(exception);
		}

		#endregion

		/// <summary>
		/// Exceptions are logged and not rethrown, so one failing item does not stop the worker.
		/// Cancellation is checked only after an item finishes, so an item that has started always
		/// runs to the end.
		/// </summary>
		private void ThreadStart() {
			foreach (var ipd in owner.GetWorkQueueConsumingEnumerable()) {
				lock (thread) {
					CurrentItem = ipd;
				}
					
				try {
				    if (!owner.WaitForSceneDetectionServiceCallbackReady(this)) {
				        throw new TimeoutException("SceneDetectionService not connected!");
				    }
                    if (this.currentService == null) {
				        throw new NullReferenceException("SceneDetectionService is null!?");
				    }
				    owner.ProcessItemTask(ipd, this.currentService);
				} catch (Exception e) {
					logger.Error(e, "unhandled scanworker-exception: {0}", e.Message);
				} finally {
					lock (thread) {
						CurrentItem = null;
					}
				}
				if (owner.IsCancellationRequested) {
					break;
				}
			}
		}

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
	}
}
