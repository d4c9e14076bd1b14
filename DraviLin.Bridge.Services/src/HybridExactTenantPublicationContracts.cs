/*
 * Immutable records carrying a retained order's state, provenance, folded tail operations and
 * workflow evidence, plus a principal cache scope. They hold data only; ImmutableArray members
 * compare by array reference, not contents, in record equality.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The three trailing parameters are optional; omitting them yields false, false and null.
/// </summary>
internal sealed record HybridEdgeRetainedCurrentOperationalOrderV1(
    int CanonicalOrderId,
    HybridEdgeCurrentOrderStateV1 State,
    HybridEdgeRetainedLocalOrderProvenanceV1 LocalProvenance,
    ImmutableArray<string> FoldedTailOperationIds,
    ImmutableArray<HybridEdgeOfflineReadLineageV1> FoldedTailLineage,
    ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1> WorkflowEvidence,
    bool SupersedesSelectedSignedFloorSource = false,
    bool HasDurableLocalMembership = false,
    string? CanonicalOrderNumber = null);

internal sealed record HybridEdgeRetainedWorkflowEvidenceV1(
    string OperationId,
    long ResultingOrderVersion,
    string KitchenSnapshotSha256,
    string DeliverySnapshotSha256,
    ImmutableArray<HybridEdgeRetainedWorkflowItemEvidenceV1> Items);

internal sealed record HybridEdgeRetainedWorkflowItemEvidenceV1(
    string OrderItemStableSyncId,
    long ResultingItemVersion,
    string ResultingPreparationStatus,
    bool ResultingPreparationWorkflowBypassed);

/// <summary>
/// All three values take part in record equality, so a change in any one makes a different scope.
/// </summary>
internal sealed record HybridEdgeOperationalReadPrincipalCacheScopeV1(
    string UserScopeSha256,
    int RoleVersion,
    string DeviceId);
