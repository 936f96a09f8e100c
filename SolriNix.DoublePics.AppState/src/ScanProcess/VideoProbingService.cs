/*
 * Hosts the video-probing endpoint as a per-session WCF service that accepts concurrent calls.
 * Apart from reporting the server version, its behaviour comes from the subscribing base class
 * bound to ScanRunContext.
 */
using System;
using System.ServiceModel;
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
    internal class VideoProbingService : SubscribingServiceBase<VideoProbingService, IVideoProbingServiceCallback, ScanRunContext>, IVideoProbingService {

        /// <summary>
        /// Reports the same shared version as the scene-detection service.
        /// </summary>
        public override Version ServerVersion {
            get { return VersionHolder.InternalInstance.Version; }
        }
    }
}
