using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Canonical refund row exposed for legacy priced print/render.
/// Original-payment allocations default to empty and are excluded from JSON serialization.
/// </summary>
internal sealed record HybridEdgeLocalOperationalCanonicalRefundRowV1(
    string StableReadKey,
    decimal Amount,
    string Method,
    string Status,
    string Reason,
    string Currency,
    DateTimeOffset RefundDateUtc,
    ImmutableArray<string> RefundedItemSyncIds)
{
    /// <summary>
    /// Because this is ignored for JSON, a deserialized row always gets the empty default. Code
    /// reading it after a round trip must treat empty as normal, not as missing.
    /// </summary>
    [JsonIgnore]
    public ImmutableArray<PosFloorRefundOriginalPaymentAllocationV1> OriginalPaymentAllocations { get; init; } =
        ImmutableArray<PosFloorRefundOriginalPaymentAllocationV1>.Empty;
}

/// <summary>
/// Roster-exact, already-load-parsed canonical operational terminal metadata. Carries no
/// settlement-component surface. <see cref="CreatedAtUtc"/> is excluded from JSON serialization.
/// </summary>
internal sealed record HybridEdgeLocalOperationalCanonicalTerminalMetadataV1(
    string OrderStableSyncId,
    int CanonicalOrderId,
    long AggregateVersion,
    string OrderNumber,
    ImmutableArray<HybridEdgeLocalOperationalCanonicalRefundRowV1> Refunds)
{
    /// <summary>
    /// Null means no creation time is known. A deserialized instance is always null here because
    /// JSON skips it.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? CreatedAtUtc { get; init; }
}

/// <summary>
/// Paired value for a single exact edge-local terminal commercial/render compose.
/// Redacted from ToString.
/// </summary>
internal sealed record HybridEdgeExactTerminalOrderOverlayReadV1(
    HybridEdgeOfflineReadOverlaySetV1 Overlays,
    HybridEdgeCurrentOrderStateV1 VerifiedSignedBase,
    HybridEdgeRetainedLocalOrderProvenanceV1? RetainedLocalProvenance = null,
    HybridEdgeLocalDiscountHistorySourceV1? DiscountHistorySource = null,
    HybridEdgeLocalOperationalCanonicalTerminalMetadataV1? CanonicalTerminalMetadata = null)
{
    /// <summary>
    /// Records synthesize a ToString that prints every positional member, so this override is what
    /// keeps overlay and signed-base contents out of logs. It is a fixed string, so any new member
    /// stays hidden without changes here.
    /// </summary>
    public override string ToString()
    {
        return "HybridEdgeExactTerminalOrderOverlayReadV1 { Overlays = [PROTECTED], SignedBase = [PROTECTED] }";
    }
}
