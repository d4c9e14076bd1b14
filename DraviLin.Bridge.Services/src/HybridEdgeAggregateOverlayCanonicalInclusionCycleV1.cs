/*
 * Holds the result shape of an overlay canonical-inclusion cycle, a canonicalizer that hands each
 * verified operation, order-created-with-head request and order-head refresh straight to the
 * aggregate overlay store, and the contract for asking that a scope's read base be refreshed. The
 * canonicalizer keeps no state beyond the store it wraps, so ordering and persistence rules are
 * the store's.
 */
namespace DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Text.Json;
using System.Security.Cryptography;

/// <summary>
/// The factories fix the flag combinations: Idle and Retryable report no work and a zero count,
/// Completed always sets DidWork with the reason overlay_inclusion_canonicalized, and only Deferred
/// sets IsReadBaseDeferred. Target sequences are copied into hash sets, so duplicate targets
/// collapse to one. No factory sets ObservedTargets, so it stays null unless the constructor is
/// called directly.
/// </summary>
internal sealed record HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1(bool DidWork,string Reason,int CanonicalizedCount,bool IsReadBaseDeferred=false,bool ShouldContinueDraining=false,IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>? RetryTargets=null,IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>? ObservedTargets=null)
{internal static HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1 Idle(string reason)=>new(false,reason,0);internal static HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1 Retryable(string reason,IEnumerable<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets)=>new(false,reason,0,RetryTargets:targets.ToHashSet());internal static HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1 Completed(int count)=>new(true,"overlay_inclusion_canonicalized",count);internal static HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1 Completed(int count,IEnumerable<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> retryTargets)=>new(true,"overlay_inclusion_canonicalized",count,RetryTargets:retryTargets.ToHashSet());internal static HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1 Deferred(string reason,bool shouldContinueDraining=false)=>new(false,reason,0,true,shouldContinueDraining);}
/// <summary>
/// Adapts the canonicalizer interface to the overlay store and adds no validation, caching or
/// retries, so the store's outcome or faulted task reaches the caller unchanged.
/// </summary>
internal sealed class HybridEdgeAggregateOverlayCanonicalInclusionCanonicalizerV1:IHybridEdgeAggregateOverlayCanonicalInclusionCanonicalizerV1{
 public Task<HybridEdgeAggregateOverlayCanonicalizationOutcomeV2>CanonicalizeAsync(HybridEdgeAggregateOverlayVerifiedOperationV2 proof,CancellationToken cancellationToken)=>_store.CanonicalizeVerifiedOperationAsync(proof,cancellationToken);public Task<HybridEdgeAggregateOverlayCanonicalizationOutcomeV2>CanonicalizeOrderCreatedWithHeadAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate,HybridEdgeAggregateOverlayVerifiedOperationV2 proof,PosAggregateOverlayCanonicalInclusionOperationV1 operation,PosAggregateOverlayCanonicalOrderHeadV1 head,CancellationToken cancellationToken)=>_store.CanonicalizeVerifiedOrderCreatedWithHeadAsync(candidate,proof,operation,head,cancellationToken);public Task<HybridEdgeCanonicalOrderHeadRefreshOutcomeV1>RefreshCanonicalOrderHeadAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate,HybridEdgeAggregateOverlayVerifiedOperationV2 proof,PosAggregateOverlayCanonicalInclusionOperationV1 operation,PosAggregateOverlayCanonicalOrderHeadV1 head,CancellationToken cancellationToken)=>_store.RefreshVerifiedCanonicalOrderHeadAsync(candidate,proof,operation,head,cancellationToken);HybridEdgeAggregateOverlayStoreV2 _store;
public HybridEdgeAggregateOverlayCanonicalInclusionCanonicalizerV1(HybridEdgeAggregateOverlayStoreV2 store){_store=store;}
}
/// <summary>
/// Only TryRefreshAsync must be implemented; an implementer that keeps the other two defaults
/// reports no missing-lease retry interval (null) and always answers false when asked whether a
/// missing lease has returned.
/// </summary>
internal interface IHybridEdgeAggregateOverlayReadBaseRefreshSignalV1{Task<bool>TryRefreshAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,IReadOnlySet<string> bundleTypes,CancellationToken cancellationToken);TimeSpan? MissingLeaseRetryInterval(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope)=>null;Task<bool>HasMissingLeaseReturnedAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,CancellationToken cancellationToken)=>Task.FromResult(false);}
