/*
 * Receives decoded video frames from an external scene-detection process and hands them to
 * whichever extractor is currently attached. The sender first calls ConnectMemoryMappedFile to
 * open a read-only view of its shared buffer. For each frame it then calls
 * NotifyBufferHasBeenFilled, which wraps the view's memory into a FrameBufferInfo, queues it on
 * the extractor and calls back so the buffer can be refilled. SetCurrentExtractor must run before
 * any frame, progress or completion call, or those calls fail. WCF creates one instance per
 * session and lets calls arrive concurrently.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Windows.Media;
using SolriNix.Common;
using SolriNix.Common.RespawnManagement;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.VSD.ExternalProcess;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.ScanProcess {
    [UsedImplicitly]
    [ServiceBehavior(
        ConcurrencyMode = ConcurrencyMode.Multiple,
        UseSynchronizationContext = false,
        AutomaticSessionShutdown = true,
        InstanceContextMode = InstanceContextMode.PerSession,
        IncludeExceptionDetailInFaults = true)]
    internal class SceneDetectionService : SubscribingServiceBase<SceneDetectionService, ISceneDetectionServiceCallback, ScanWorkerThread>, ISceneDetectionService {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public override Version ServerVersion {
            get { return VersionHolder.InternalInstance.Version; }
        }

        /// <summary>
        /// Reads the field into a local so that an unset happening between the null check and the
        /// call cannot null it. Returns false when no extractor is attached, so the caller learns
        /// the crash was not delivered.
        /// </summary>
        public bool NotifyProcessCrashed(Exception exception) {
            var curExtractor = currentExtractor;
            if (curExtractor == null)
                return false;

            curExtractor.NotifyProcessCrashed(exception);
            return true;
        }

        #region handle scene detection

        /// <summary>
        /// This extractor receives all frame, progress and completion calls. It is null between
        /// runs and is cleared when the handle returned by SetCurrentExtractor is disposed.
        /// </summary>
        private IExternalImageExtractor currentExtractor;
        /// <summary>
        /// The mapping and its view are replaced on every ConnectMemoryMappedFile and released on
        /// Dispose.
        /// </summary>
        private MemoryMappedFile mmf;
        private MemoryMappedViewAccessor mmva;

        /// <summary>
        /// Overwrites any extractor already set. The caller disposes the returned handle to detach
        /// it again.
        /// </summary>
        public IDisposable SetCurrentExtractor(IExternalImageExtractor extractor) {
            currentExtractor = extractor;

            return DisposableHelpers.RunOnDispose(UnsetCurrentExtractor, false);
        }

        /// <summary>
        /// Exceptions, including the missing-extractor check, are turned into FaultExceptions so
        /// the client receives the error detail.
        /// </summary>
        void ISceneDetectionService.RunCompleted(string error, int frameCount, bool allFramesExtracted) {
            try {
                CheckCurrentExtractorSet();
                currentExtractor.RunCompleted(error, frameCount, allFramesExtracted);
            } catch (Exception e) {
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(e), "RunCompleted failed: " + e.Message);
            }
        }

        /// <summary>
        /// The old mapping is dropped first, so a reconnect under a new name never keeps the
        /// previous view. Offset 0 with size 0 maps the whole file read-only. On failure both
        /// objects are released again, so no half-opened state remains.
        /// </summary>
        long ISceneDetectionService.ConnectMemoryMappedFile(string mapName) {
            DisposeMMF();
            try {
                mmf = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.Read);
                mmva = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                return mmva.Capacity;
            } catch (Exception e) {
                DisposeMMF();
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(e), "ConnectMemoryMappedFile failed: " + e.Message);
            }
        }

        /// <summary>
        /// ConnectMemoryMappedFile must have succeeded earlier; otherwise mmva is null and the call
        /// ends as a fault.
        /// </summary>
        unsafe void ISceneDetectionService.NotifyBufferHasBeenFilled(int frameNumber, TimeSpan framePosition, int bufferSize, int videoWidth, int videoHeight, Matrix? transformMatrix) {
            try {
                CheckCurrentExtractorSet();
                VideoSceneDump.Extension.Common.FrameBufferInfo frameBufferInfo;

                byte* ptr = null;
                // The constrained region pairs AcquirePointer with the ReleasePointer in finally,
                // even under asynchronous exceptions.
                RuntimeHelpers.PrepareConstrainedRegions();
                try {
                    mmva.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);

                    var matrixTransform = transformMatrix == null ? null : new MatrixTransform(transformMatrix.Value);

                    frameBufferInfo = new VideoSceneDump.Extension.Common.FrameBufferInfo(frameNumber, (IntPtr)ptr, bufferSize, framePosition, videoWidth, videoHeight, matrixTransform);
                    // This is called while the pointer is still held, before the callback below
                    // lets the sender overwrite the shared buffer.
                    frameBufferInfo.EnsureBitmapCached();
                }
                finally {
                    // ptr stays null if AcquirePointer threw before assigning it, so release
                    // happens only after a successful acquire.
                    if ((IntPtr)ptr != IntPtr.Zero)
                        mmva.SafeMemoryMappedViewHandle.ReleasePointer();
                }

                // hand over buffer for asynchronous processing
                currentExtractor.QueueFrameBuffer(frameBufferInfo);

                // tell the sender that buffer can be reused now
                Callback.NotifyBufferHasBeenRead();
            } catch (Exception e) {
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(e), "NotifyBufferHasBeenFilled failed: " + e.Message);
            }
        }

        /// <summary>
        /// Unlike the other calls, exceptions here are not wrapped into faults.
        /// </summary>
        void ISceneDetectionService.Progress(double percent, TimeSpan position) {
            CheckCurrentExtractorSet();
            currentExtractor.Progress(percent, position);
        }

        void ISceneDetectionService.CancellationInProgressConfirmation() {
            // if we get the message, all async progress events should already have gone through...

            logger.Trace("all async progress events should got through now...");
        }
        #endregion

        #region Memory mapped files

        protected override void Dispose(bool disposing) {
            DisposeMMF();
            base.Dispose(disposing);
        }

        private void DisposeMMF() {
            // The view is disposed before the mapping it was created from.
            DisposableHelpers.DisposeAndSetNull(ref mmva);
            DisposableHelpers.DisposeAndSetNull(ref mmf);
        }

        #endregion
        #region utility

        /// <summary>
        /// The NullReferenceException is converted into a fault by the service methods that wrap
        /// their bodies.
        /// </summary>
        private void CheckCurrentExtractorSet() {
            if (currentExtractor == null) {
                throw new NullReferenceException("No current extractor active!");
            }
        }

        private void UnsetCurrentExtractor() {
            currentExtractor = null;
        }

        #endregion
    }
}
