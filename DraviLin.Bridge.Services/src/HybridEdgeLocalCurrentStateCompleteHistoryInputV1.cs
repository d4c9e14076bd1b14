/*
 * Immutable record holding one order's local current state and its payment, refund and
 * stock-movement history facts, with source provenance (watermark, payload hash, kind).
 * RequiresCompleteHistoryRetry derives from the disposition and missing facts whether the history
 * must be fetched again.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Omitted ImmutableArray arguments stay default, not empty, so check IsDefault before enumerating
/// them.
/// </summary>
internal sealed record HybridEdgeLocalCurrentStateCompleteHistoryInputV1(
    int BusinessId,
    string NodeId,
    string OrderStableSyncId,
    int? CanonicalOrderId,
    HybridEdgeCurrentOrderStateV1 State,
    long? LogicalRevision,
    string SourceWatermark,
    string SourcePayloadSha256,
    string SourceKind,
    HybridEdgeLocalCurrentStateFactSetV1 AvailableFacts,
    HybridEdgeLocalCurrentStateFactSetV1 MissingFacts,
    HybridEdgeLocalCurrentStateSourceDispositionV1 SourceDisposition,
    ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1>
        PaymentHistory = default,
    ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1>
        RefundHistory = default,
    ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1>
        StockMovementReferences = default,
    bool IsMigrationPendingIdentity = false,
    string? SourceGenerationId = null,
    ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1>
        OpaqueStockMovements = default,
    LocalCurrentOrderDisplayIdentity? DisplayIdentity = null,
    LocalCurrentOrderCloudHistorySidecarsV1? CloudSidecars = null)
{
    /// <summary>
    /// Candidate values for SourceKind.
    /// </summary>
    internal const string VerifiedCurrentHistorySourceKind =
        "verified-current-history-v1";
    internal const string HistoricalApiDomainSourceKind =
        "historical-api-domain-v1";

    /// <summary>
    /// True if the disposition is Incomplete or MissingFacts differs from None; a non-Incomplete
    /// disposition with MissingFacts None gives false.
    /// </summary>
    internal bool RequiresCompleteHistoryRetry =>
        SourceDisposition == HybridEdgeLocalCurrentStateSourceDispositionV1
            .Incomplete ||
        MissingFacts != HybridEdgeLocalCurrentStateFactSetV1.None;
}
