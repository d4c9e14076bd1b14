/*
 * Shutdown steps for the bridge service: stopping domain intake, completing a graceful stop,
 * stopping command dispatch and draining the edge runtime within timeouts, and disposing single
 * services by type or the whole provider.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IBridgeServiceShutdownAdapter
    {
        void DisposeService(Type serviceType);
        Task StopDomainIntakeAsync(CancellationToken cancellationToken);
        Task CompleteGracefulStopAsync(CancellationToken cancellationToken);
        Task StopCommandDispatchWorkerAsync(TimeSpan timeout, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the command dispatch stop, this call is synchronous and takes only a timeout,
        /// with no cancellation token.
        /// </summary>
        void StopAndDrainEdgeRuntime(TimeSpan timeout);
        void DisposeProvider();
    }
