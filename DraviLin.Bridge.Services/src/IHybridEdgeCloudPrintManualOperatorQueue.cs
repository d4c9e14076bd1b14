/*
 * Queue of cloud print jobs for manual operator handling. It lists jobs per business and node up
 * to a limit, and lists terminal disposition proofs for a set of source operation ids. It also
 * applies an operator's disposition with a reason.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeCloudPrintManualOperatorQueue
{
    IReadOnlyList<HybridEdgeCloudPrintManualOperatorItem> ListManualJobs(int businessId, string nodeId, int limit);
    IReadOnlyList<HybridEdgePrintTerminalDispositionProof> ListTerminalDispositionProofs(int businessId, string nodeId, IReadOnlyCollection<string> sourceOperationIds);
    /// <summary>
    /// Identifies the job by its cloud job id but also takes business and node. The cancellation
    /// token has a default, so callers may omit it.
    /// </summary>
    Task<HybridEdgeCloudPrintManualDispositionResult> ApplyDispositionAsync(long cloudJobId, int businessId, string nodeId, HybridEdgeCloudPrintManualDisposition disposition, HybridEdgePrintManualOperatorIdentityV1 operatorIdentity, string reason, CancellationToken cancellationToken = default);
}
