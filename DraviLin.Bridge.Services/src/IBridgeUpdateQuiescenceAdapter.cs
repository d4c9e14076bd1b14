/*
 * Steps for quiescing the bridge before an update: stop the local node host, take a database
 * writer lease, stop command dispatch, stop and drain the edge runtime, and release the domain
 * intake lease.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IBridgeUpdateQuiescenceAdapter
    {
        Task StopLocalNodeHostAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The lease comes back as IAsyncDisposable, so the caller holds it until it disposes of
        /// it, for example with await using.
        /// </summary>
        ValueTask<IAsyncDisposable> AcquireDatabaseWriterLeaseAsync(CancellationToken cancellationToken);
        Task StopCommandDispatchAsync(CancellationToken cancellationToken);
        Task StopAndDrainEdgeRuntimeAsync(CancellationToken cancellationToken);
        Task ReleaseDomainIntakeLeaseAsync(CancellationToken cancellationToken);
    }
