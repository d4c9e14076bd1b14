/*
 * Holds one order's local operational view: its sync id, optional canonical id, aggregate version,
 * open-order snapshot and optional companion facts. The constructor throws for an out-of-range
 * receipt version or inclusion list. It quietly drops any companion whose identity or version
 * disagrees with the order's own, so kept companions describe the same aggregate version.
 * Display-only and delivery-input properties are set through initializers and left out of JSON.
 * DeliverySnapshotSha256 returns a supplied canonical digest, or else derives one on each read
 * from the delivery state, courier facts and snapshot.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json.Serialization;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalOperationalOrderView
{
    /// <summary>
    /// Bad receipt arguments throw, while mismatched companion facts are replaced with null instead
    /// of raising an error.
    /// </summary>
    internal HybridEdgeLocalOperationalOrderView(
        string orderStableSyncId,
        int? canonicalOrderId,
        long aggregateVersion,
        PosOpenOrderSnapshot snapshot,
        HybridEdgeLocalOperationalOrderNoteSnapshot orderNoteDelta,
        HybridEdgeLocalOperationalOrderProvenance? localOperational,
        bool hasUnprojectedDeltas,
        long? localReceiptAggregateVersion = null,
        ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>? localReceiptInclusions = null,
        HybridEdgeLocalOperationalDiscountHistoryV1? discountHistory = null,
        HybridEdgeLocalOperationalOrderCustomerFinancialV1? customerFinancial = null,
        HybridEdgeLocalOperationalCanonicalTerminalMetadataV1? canonicalTerminalMetadata = null,
        HybridEdgeLocalOperationalOrderPredecessorV1? operationalPredecessor = null,
        HybridEdgeCurrentOrderItemReturnsV1? itemReturns = null,
        HybridEdgeLocalOperationalAppliedCampaignsV1? appliedCampaigns = null)
    {
        // A receipt version must lie in 1..aggregateVersion: with aggregateVersion 7, a value of 7
        // passes and 0 or 8 throws, and null skips the check.
        if (localReceiptAggregateVersion is { } receiptVersion
            && (receiptVersion <= 0 || receiptVersion > aggregateVersion))
        {
            throw new ArgumentOutOfRangeException(nameof(localReceiptAggregateVersion));
        }

        // A default (uninitialized) array or one with more than 4096 entries throws; an empty
        // array passes, and null skips the check.
        if (localReceiptInclusions is { } inclusions
            && (inclusions.IsDefault || inclusions.Length > 4096))
        {
            throw new ArgumentOutOfRangeException(nameof(localReceiptInclusions));
        }

        // Terminal metadata survives only if the canonical id, version and sync id (ordinal,
        // case-sensitive) all match and Refunds is initialized; two null canonical ids count as a
        // match.
        if (canonicalTerminalMetadata is not null
            && (canonicalOrderId != canonicalTerminalMetadata.CanonicalOrderId
                || aggregateVersion != canonicalTerminalMetadata.AggregateVersion
                || !string.Equals(orderStableSyncId, canonicalTerminalMetadata.OrderStableSyncId, StringComparison.Ordinal)
                || canonicalTerminalMetadata.Refunds.IsDefault))
        {
            canonicalTerminalMetadata = null;
        }

        // A predecessor is kept only with non-blank operation, receipt and digest values, an
        // AggregateId equal to this order's sync id, and a resulting version equal to
        // aggregateVersion.
        if (operationalPredecessor is not null
            && (string.IsNullOrWhiteSpace(operationalPredecessor.OperationId)
                || string.IsNullOrWhiteSpace(operationalPredecessor.ReceiptId)
                || string.IsNullOrWhiteSpace(operationalPredecessor.ResultSha256)
                || !string.Equals(operationalPredecessor.AggregateId, orderStableSyncId, StringComparison.Ordinal)
                || operationalPredecessor.ResultingAggregateVersion != aggregateVersion))
        {
            operationalPredecessor = null;
        }

        // Item returns need the snapshot itself to be at aggregateVersion: with snapshot version 5
        // and aggregateVersion 6, returns are dropped even if they report version 6.
        if (itemReturns is not null
            && (snapshot.Version != aggregateVersion
                || itemReturns.AggregateVersion != aggregateVersion
                || !itemReturns.IsExactFor(snapshot)))
        {
            itemReturns = null;
        }

        // Campaigns follow the same version rule and also require an initialized Entries array.
        if (appliedCampaigns is not null
            && (snapshot.Version != aggregateVersion
                || appliedCampaigns.Version != aggregateVersion
                || appliedCampaigns.Entries.IsDefault))
        {
            appliedCampaigns = null;
        }

        // CustomerFinancial, AppliedCampaigns and OrderNoteDelta also have init accessors, so an
        // object initializer or with expression can replace them after the checks above have run.
        OrderStableSyncId = orderStableSyncId;
        CanonicalOrderId = canonicalOrderId;
        AggregateVersion = aggregateVersion;
        Snapshot = snapshot;
        OrderNoteDelta = orderNoteDelta;
        LocalOperational = localOperational;
        HasUnprojectedDeltas = hasUnprojectedDeltas;
        LocalReceiptAggregateVersion = localReceiptAggregateVersion;
        LocalReceiptInclusions = localReceiptInclusions;
        DiscountHistory = discountHistory;
        CustomerFinancial = customerFinancial;
        CanonicalTerminalMetadata = canonicalTerminalMetadata;
        OperationalPredecessor = operationalPredecessor;
        ItemReturns = itemReturns;
        AppliedCampaigns = appliedCampaigns;
    }

    /// <summary>
    /// Omitted from JSON when null, like the other nullable members marked this way.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrderNumber { get; init; }

    /// <summary>
    /// Operational display daily-label companion. It is display-only and excluded
    /// from JSON serialization.
    /// </summary>
    [JsonIgnore]
    public HybridEdgeLocalDailyOrderNumberV1.DisplayDaily? Daily { get; init; }

    /// <summary>
    /// Operational platform-source color companion, display-only.
    /// </summary>
    [JsonIgnore]
    public LocalCurrentOrderPlatformFactsV1? Platform { get; init; }

    /// <summary>
    /// Local creation timestamp of the current order, used for display only;
    /// a null value means the time is unavailable.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? CreatedAtUtc { get; init; }

    public string OrderStableSyncId { get; }

    public int? CanonicalOrderId { get; }

    public long AggregateVersion { get; }

    public PosOpenOrderSnapshot Snapshot { get; }

    /// <summary>
    /// Passed to the constructor without validation.
    /// </summary>
    public HybridEdgeLocalOperationalOrderNoteSnapshot OrderNoteDelta { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeLocalOperationalOrderProvenance? LocalOperational { get; }

    /// <summary>
    /// Serialized even when false, unlike the nullable members.
    /// </summary>
    public bool HasUnprojectedDeltas { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? LocalReceiptAggregateVersion { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>? LocalReceiptInclusions { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeLocalOperationalDiscountHistoryV1? DiscountHistory { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeLocalOperationalOrderCustomerFinancialV1? CustomerFinancial { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeLocalOperationalCanonicalTerminalMetadataV1? CanonicalTerminalMetadata { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeLocalOperationalOrderPredecessorV1? OperationalPredecessor { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeCurrentOrderItemReturnsV1? ItemReturns { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeLocalOperationalAppliedCampaignsV1? AppliedCampaigns { get; init; }

    /// <summary>
    /// Delivery enrichment input: the local delivery object and the courier facts.
    /// This is an internal input and is not serialized.
    /// </summary>
    [JsonIgnore]
    internal PosDeliveryOrderSnapshot? DeliveryState { get; init; }

    /// <summary>
    /// When set, this digest is returned by DeliverySnapshotSha256 as is, with no derivation.
    /// </summary>
    [JsonIgnore]
    internal string? CanonicalDeliverySnapshotSha256 { get; init; }

    /// <summary>
    /// One of the three courier sources combined in ResolveDeliverySnapshotSha256.
    /// </summary>
    [JsonIgnore]
    internal HybridEdgeDeliveryCourierFactV1? FloorDeliveryCourier { get; init; }

    [JsonIgnore]
    internal LocalCurrentOrderCloudDeliveryFactsV1? CloudDeliveryFacts { get; init; }

    /// <summary>
    /// Fallback business id, used when DeliveryState yields none.
    /// </summary>
    [JsonIgnore]
    internal int? DeliveryBusinessId { get; init; }

    /// <summary>
    /// Evaluated on every read and never cached; it is the only serialized form of the delivery
    /// digest.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DeliverySnapshotSha256 =>
        CanonicalDeliverySnapshotSha256 ?? ResolveDeliverySnapshotSha256();

    /// <summary>
    /// Prints only the version so that logs do not expose order contents.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeLocalOperationalOrderView)} {{ AggregateVersion = {AggregateVersion}, Payload = [PROTECTED] }}";

    /// <summary>
    /// Used when the caller does not supply the digest. A preserved cloud digest of the
    /// same version is returned as is; otherwise the digest is derived from the current
    /// snapshot and a known courier identity, and is null when no courier is known.
    /// </summary>
    private string? ResolveDeliverySnapshotSha256()
    {
        // A snapshot from another version cannot produce a digest for this one, so the result is
        // null.
        if (Snapshot.Version != AggregateVersion)
        {
            return null;
        }

        // Builds one courier fact from the local delivery object and another from the cloud
        // delivery history, both scoped to this version.
        var local = HybridEdgeDeliveryCourierFactV1.FromLocal(
            DeliveryState,
            OrderStableSyncId,
            AggregateVersion);
        var repositoryProof = HybridEdgeDeliveryCourierFactV1.FromHistory(
            CloudDeliveryFacts,
            AggregateVersion);
        // A cloud digest already recorded for this exact version is returned before any courier
        // resolution or hashing.
        if (repositoryProof?.CloudDeliverySnapshotSha256 is { } preservedCloudDigest
            && repositoryProof.Version == AggregateVersion)
        {
            return preservedCloudDigest;
        }

        // Merges the local, floor and history courier facts into one; the choice between them is
        // made inside Resolve.
        var courier = HybridEdgeDeliveryCourierFactsV1.Resolve(
            local,
            FloorDeliveryCourier,
            repositoryProof);
        var businessId = DeliveryState?.BusinessId ?? DeliveryBusinessId;
        // Without a known courier or a positive business id, no digest is produced.
        if (courier is null || !courier.IsCourierKnown || businessId is null or <= 0)
        {
            return null;
        }

        // For a local courier, the hash uses the business id and courier fields read straight from
        // DeliveryState rather than from the resolved fact.
        if (courier.Source == HybridEdgeDeliveryCourierSourceV1.Local)
        {
            return HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2
                .ComputeCanonicalOrderSnapshotHash(
                    Snapshot,
                    DeliveryState!.BusinessId,
                    DeliveryState.CourierStableSyncId,
                    DeliveryState.CourierUserStableSyncId,
                    DeliveryState.CourierName);
        }

        // For other sources, the hash uses the resolved courier and the fallback business id. An
        // InvalidDataException from hashing becomes null here, while the local branch above is not
        // wrapped.
        try
        {
            return HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2
                .ComputeCanonicalOrderSnapshotHash(
                    Snapshot,
                    businessId.Value,
                    courier.CourierStableSyncId,
                    courier.CourierUserStableSyncId,
                    courier.CourierName);
        }
        catch (InvalidDataException)
        {
            // Hashing rejected the data, so the view reports no digest.
            return null;
        }
    }
}
