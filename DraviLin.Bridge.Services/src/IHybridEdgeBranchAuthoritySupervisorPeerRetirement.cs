/*
 * Asks a peer on a named pipe to retire and waits up to a timeout for its release, reporting
 * success as a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBranchAuthoritySupervisorPeerRetirement
{
    Task<bool> RetireAndWaitForReleaseAsync(string pipeName, HybridEdgeBranchAuthoritySupervisorPeerResponse peer, TimeSpan timeout, CancellationToken cancellationToken);
}
