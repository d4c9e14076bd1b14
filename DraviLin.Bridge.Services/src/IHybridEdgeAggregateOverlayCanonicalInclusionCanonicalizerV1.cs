/*
 * Turns verified aggregate overlay operations into canonical form through three asynchronous,
 * cancellable paths. One takes only the verified proof. Another handles an order-created operation
 * together with its canonical order head. A third refreshes that head from the same inputs.
 */
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeAggregateOverlayCanonicalInclusionCanonicalizerV1
{
    Task<HybridEdgeAggregateOverlayCanonicalizationOutcomeV2> CanonicalizeAsync(HybridEdgeAggregateOverlayVerifiedOperationV2 proof, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the candidate, proof, operation and head together, the same four inputs as the head
    /// refresh below.
    /// </summary>
    Task<HybridEdgeAggregateOverlayCanonicalizationOutcomeV2> CanonicalizeOrderCreatedWithHeadAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate, HybridEdgeAggregateOverlayVerifiedOperationV2 proof, PosAggregateOverlayCanonicalInclusionOperationV1 operation, PosAggregateOverlayCanonicalOrderHeadV1 head, CancellationToken cancellationToken);
    /// <summary>
    /// Returns its own head-refresh outcome type rather than the canonicalization outcome the other
    /// two methods return.
    /// </summary>
    Task<HybridEdgeCanonicalOrderHeadRefreshOutcomeV1> RefreshCanonicalOrderHeadAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate, HybridEdgeAggregateOverlayVerifiedOperationV2 proof, PosAggregateOverlayCanonicalInclusionOperationV1 operation, PosAggregateOverlayCanonicalOrderHeadV1 head, CancellationToken cancellationToken);
}
