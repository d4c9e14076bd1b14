/*
 * Immutable records describe one order's locally materialized current state and the outcome of
 * applying a batch of them. The materialization record holds identity, revision, watermark, fact
 * sets and optional history arrays. Its computed properties sort a record into authoritative,
 * identity-only or neither. The result record tallies the batch outcomes and flags when every
 * conflict is a locally deferred order.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalCurrentStateMaterializationV1(
    int BusinessId,
    string NodeId,
    string OrderStableSyncId,
    int? CanonicalOrderId,
    long? LogicalRevision,
    string SourceWatermark,
    HybridEdgeCurrentOrderStateV1? State,
    HybridEdgeLocalCurrentStateFactSetV1 AvailableFacts,
    HybridEdgeLocalCurrentStateFactSetV1 MissingFacts,
    HybridEdgeLocalCurrentStateSourceDispositionV1 SourceDisposition,
    bool IsMigrationPendingIdentity,
    HybridEdgeLocalCurrentStateStoreApplyModeV1 ApplyMode,
    string SourceKind,
    string SourceGenerationId,
    string SourcePayloadSha256,
    ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> PaymentHistory = default,
    ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> RefundHistory = default,
    ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1> StockMovementReferences = default,
    ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1> OpaqueStockMovements = default,
    LocalCurrentOrderDisplayIdentity? DisplayIdentity = null,
    LocalCurrentOrderCloudHistorySidecarsV1? CloudSidecars = null)
{
    internal const string VerifiedCurrentStateSourceKind = "verified-current-order-state-v1";
    internal const string VerifiedCurrentHistorySourceKind = "verified-current-history-v1";
    internal const string HistoricalApiDomainSourceKind = "historical-api-domain-v1";
    internal const string IdentityOnlySourceKind = "identity-only-current-state-v1";

    /// <summary>
    /// Every condition must hold, so a null, zero, negative or long.MaxValue revision, an empty
    /// watermark or kind, or an empty fact set makes the record non-authoritative.
    /// </summary>
    internal bool CarriesAuthoritativeFacts => State is not null
        && LogicalRevision is > 0
        && LogicalRevision != long.MaxValue
        && !string.IsNullOrEmpty(SourceWatermark)
        && !string.IsNullOrEmpty(SourceKind)
        && SourceDisposition == HybridEdgeLocalCurrentStateSourceDispositionV1.CarriesAuthoritativeFacts
        && AvailableFacts != HybridEdgeLocalCurrentStateFactSetV1.None;

    /// <summary>
    /// This is not the negation of CarriesAuthoritativeFacts: a record with a State, some facts and
    /// revision 0 is neither authoritative nor identity-only.
    /// </summary>
    internal bool IsIdentityOnly => State is null
        || AvailableFacts == HybridEdgeLocalCurrentStateFactSetV1.None;
}

internal sealed record HybridEdgeLocalCurrentStateApplyResultV1(
    int AppliedCount,
    int ReplayedCount,
    int SkippedOlderCount,
    int DeferredCount,
    int ConflictCount)
{
    internal static HybridEdgeLocalCurrentStateApplyResultV1 Empty => new(0, 0, 0, 0, 0);

    internal ImmutableArray<string> LocalWorkDeferredOrders { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>
    /// Example: ConflictCount 2, DeferredCount 0 and two listed orders gives true, while zero
    /// conflicts always gives false.
    /// </summary>
    internal bool IsOnlyLocalWorkDeferred =>
        DeferredCount == 0 &&
        ConflictCount > 0 &&
        ConflictCount == LocalWorkDeferredOrders.Length;
}
