/*
 * Lazily loads file information for a derived class and holds the result only through a weak
 * reference. The garbage collector can therefore discard it, and the next read builds it again.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.Common.PublicBasics;
using SolriNix.DoublePics.AppState.ScanEvents;
using SolriNix.DoublePics.CSTypes;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Standard;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.Overview {
    public abstract class FileInfoLoader {
        /// <summary>
        /// The reference starts empty, so the first FileInfo read triggers creation.
        /// </summary>
        private readonly WeakReference<GarbageCollectableDataHolder<FileInformationBase>> fileInfoCache = new WeakReference<GarbageCollectableDataHolder<FileInformationBase>>(null);

        protected FileInfoLoader() {
        }

        /// <summary>
        /// Each read either returns the live holder or creates a new one, with setter left null and
        /// Background dispatcher priority. The new holder's update runs RetrieveSlotInfo.
        /// </summary>
        public GarbageCollectableDataHolder<FileInformationBase> FileInfo =>
            fileInfoCache.RecreateSimpleDataIfNeeded(new SingleValueUpdateRunner<FileInformationBase>(RetrieveSlotInfo),
                                                     new AsyncTaskStarter((run, token) => {
                                                         // The run is queued on the network loader queue with
                                                         // a null target. The cancellation token is not used
                                                         // here.
                                                         AsyncLoaderStack.AddToNetworkLoaderQueue<object>(null, target => run.Invoke());
                                                         return;
                                                     }),
                                                     successFinalizer: null,
                                                     priority: DispatcherPriority.Background);

        public abstract string Placeholder {
            get;
        }

        /// <summary>
        /// This is called by the update runner with its cancellation token, from the network loader
        /// queue.
        /// </summary>
        protected abstract FileInformationBase RetrieveSlotInfo(CancellationToken cancellation);
    }
}
