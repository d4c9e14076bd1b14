/*
 * Immutable records carry the state used to check a refund locally: the current order item
 * snapshot with the SHA-256 of the exact refund snapshot, optional version proofs, and the item
 * and tender returns from the update log. Item returns name an order item by its stable sync ID
 * with a positive returned quantity. In JSON, version proofs are left out while default and
 * returns while null. The current-state record combines base payload hashes, the operational
 * snapshot, tender authorities and several optional proofs.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DraviLin.PosKernel;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>Current order item and exact refund state used to prove local availability.</summary>
public sealed record PosOrderRefundRuntimeLocalCurrentProof(
    PosOrderItemCancelSnapshot OrderState,
    string RefundSnapshotSha256,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    ImmutableArray<PosOrderRefundRuntimeLocalCurrentVersionProof> VersionProofs = default,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PosOrderRefundRuntimeLocalCurrentReturns? Returns = null);

/// <summary>The exact quantity returns and settled-payment returns referenced by the current update log.</summary>
public sealed record PosOrderRefundRuntimeLocalCurrentReturns(
    ImmutableArray<PosOrderRefundRuntimeLocalCurrentItemReturn> Items,
    ImmutableArray<PosOrderRefundRuntimeLocalCurrentTenderReturn> Tenders);

/// <summary>Positive local-unit quantity for one whole-order target item.</summary>
public sealed record PosOrderRefundRuntimeLocalCurrentItemReturn(
    string OrderItemStableSyncId,
    decimal ReturnedQuantity);

/// <summary>
/// Optional arrays default to an uninitialized ImmutableArray rather than an empty one, so
/// IsDefault is true and reading Length or enumerating throws; check IsDefault first.
/// </summary>
public sealed record PosOrderRefundRuntimeCurrentState(
    string BaseFloorPayloadSha256,
    string BaseReversalTargetsPayloadSha256,
    PosOrderRefundOperationalSnapshot Snapshot,
    ImmutableArray<PosOrderRefundRuntimeTenderAuthority> TenderAuthorities,
    ImmutableArray<PosOrderRefundRuntimeLocalPaymentTenderProof> LocalPaymentTenderProofs = default,
    ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> PaymentItemStates = default,
    ImmutableArray<PosOrderRefundRuntimeLocalOrderRefundProof> LocalOrderRefundProofs = default,
    ImmutableArray<PosOrderRefundRuntimeLocalPaymentRefundProof> LocalPaymentRefundProofs = default,
    DateTimeOffset? LatestSignedPaymentAtUtc = null,
    PosOrderRefundRuntimeLocalOrderCreatedProof? LocalOrderCreatedProof = null,
    PosOrderRefundRuntimeLocalCurrentProof? LocalCurrentProof = null);
