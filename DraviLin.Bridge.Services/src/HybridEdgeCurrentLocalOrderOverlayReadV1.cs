/*
 * Bundles a read overlay set with the signed current order states and optional per-order evidence
 * maps into one immutable snapshot. The constructor requires the overlays and the signed bases and
 * replaces each omitted map with an empty one. It rebuilds every map with ordinal string keys, so
 * all later lookups are case-sensitive. It then throws if any canonical-head capture time is bad,
 * and it keeps only the canonical terminal metadata that agrees with the overlays and signed
 * bases. Two init-only arrays default to empty and can be set by an object initializer after
 * construction.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeCurrentLocalOrderOverlayReadV1
{
    /// <summary>
    /// Only overlays and signedBases are required, and a null optional argument means an empty map.
    /// Each stored map is the result of ToImmutableDictionary or ToImmutableHashSet with the
    /// ordinal comparer, so it is immutable whatever collection type the caller passed.
    /// </summary>
    internal HybridEdgeCurrentLocalOrderOverlayReadV1(
        HybridEdgeOfflineReadOverlaySetV1 overlays,
        IReadOnlyDictionary<string, HybridEdgeCurrentOrderStateV1> signedBases,
        IReadOnlyDictionary<string, HybridEdgeRetainedLocalOrderProvenanceV1>? retainedLocalProvenances = null,
        IReadOnlyDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1>? paymentReversalItemAllocationEvidence = null,
        IReadOnlyDictionary<string,
            ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>>? receiptInclusions = null,
        IReadOnlySet<string>? exactCloudOriginSignedBaseIds = null,
        IReadOnlyDictionary<string, HybridEdgeLocalDiscountHistorySourceV1>? discountHistorySources = null,
        IReadOnlyDictionary<
            string,
            HybridEdgeExactProtectedLocalOrderCustomerBaseV1
        >? localCustomerFinancialBases = null,
        IReadOnlyDictionary<string, ImmutableArray<HybridEdgeAggregateOverlayEntryV2>>? retainedPrefixEntries = null,
        IReadOnlyDictionary<string, ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1>>? retainedWorkflowEvidence = null,
        IReadOnlyDictionary<string, DateTimeOffset>? canonicalHeadCapturedAtUtc = null,
        IReadOnlyDictionary<
            string,
            HybridEdgeLocalOperationalCanonicalTerminalMetadataV1
        >? canonicalTerminalMetadata = null,
        IReadOnlyDictionary<string,
            ImmutableArray<HybridEdgePosOrderDiscountStoredOverlayV2>>? retainedDiscountPrefixEntries = null)
    {
        // A null overlays throws at once, before signedBases is even checked.
        Overlays = overlays ?? throw new ArgumentNullException(nameof(overlays));
        ArgumentNullException.ThrowIfNull(signedBases);
        // SignedBases must be assigned before the capture-time check and the terminal-metadata
        // filter below, because both test keys against it.
        SignedBases = signedBases.ToImmutableDictionary(StringComparer.Ordinal);

        RetainedLocalProvenances =
            (retainedLocalProvenances ??
             ImmutableDictionary<string, HybridEdgeRetainedLocalOrderProvenanceV1>.Empty
                 .WithComparers(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);

        PaymentReversalItemAllocationEvidence =
            (paymentReversalItemAllocationEvidence ??
             ImmutableDictionary<
                 string,
                 HybridEdgePaymentReversalItemAllocationEvidenceV1
             >.Empty.WithComparers(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);

        ReceiptInclusions =
            (receiptInclusions ??
             ImmutableDictionary<string,
                 ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>>.Empty
                     .WithComparers(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);

        ExactCloudOriginSignedBaseIds =
            (exactCloudOriginSignedBaseIds ??
             ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal))
            .ToImmutableHashSet(StringComparer.Ordinal);

        DiscountHistorySources =
            (discountHistorySources ??
             ImmutableDictionary<
                 string,
                 HybridEdgeLocalDiscountHistorySourceV1
             >.Empty.WithComparers(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);

        LocalCustomerFinancialBases =
            (localCustomerFinancialBases ??
             ImmutableDictionary<
                 string,
                 HybridEdgeExactProtectedLocalOrderCustomerBaseV1
             >.Empty.WithComparers(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);

        RetainedPrefixEntries =
            (retainedPrefixEntries ??
             ImmutableDictionary<string, ImmutableArray<HybridEdgeAggregateOverlayEntryV2>>
                 .Empty.WithComparers(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);

        // This empty fallback has no ordinal comparer attached, but
        // ToImmutableDictionary(StringComparer.Ordinal) still gives the result ordinal keys like
        // the other maps.
        RetainedDiscountPrefixEntries =
            (retainedDiscountPrefixEntries ??
             ImmutableDictionary<
                 string,
                 ImmutableArray<HybridEdgePosOrderDiscountStoredOverlayV2>
             >.Empty)
            .ToImmutableDictionary(StringComparer.Ordinal);

        RetainedWorkflowEvidence =
            (retainedWorkflowEvidence ??
             ImmutableDictionary<
                 string,
                 ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1>
             >.Empty.WithComparers(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);

        CanonicalHeadCapturedAtUtc =
            (canonicalHeadCapturedAtUtc ??
             ImmutableDictionary<string, DateTimeOffset>.Empty.WithComparers(StringComparer.Ordinal))
            .ToImmutableDictionary(StringComparer.Ordinal);

        // One bad entry rejects the whole snapshot. An entry is bad if its key is missing from
        // SignedBases, its value is default(DateTimeOffset), or its offset is not zero. For
        // example, an instant written with a +02:00 offset throws even though it names a valid
        // moment.
        if (CanonicalHeadCapturedAtUtc.Any(binding =>
                !SignedBases.ContainsKey(binding.Key) ||
                binding.Value == default ||
                binding.Value.Offset != TimeSpan.Zero))
        {
            throw new ArgumentException(
                "The retained canonical-head capture evidence is invalid.",
                nameof(canonicalHeadCapturedAtUtc));
        }

        // Unlike the capture times, bad terminal metadata entries are dropped silently. An entry
        // survives only if all of these hold: its value is non-null with AggregateVersion above
        // zero, its Refunds array is initialized, its key matches metadata.OrderStableSyncId
        // ordinally, Overlays.CanonicalOrderIds maps the key to the same CanonicalOrderId, and the
        // key is in SignedBases. For example, key "A" with OrderStableSyncId "a" is dropped.
        CanonicalTerminalMetadata =
            (canonicalTerminalMetadata ??
             ImmutableDictionary<
                 string,
                 HybridEdgeLocalOperationalCanonicalTerminalMetadataV1
             >.Empty.WithComparers(StringComparer.Ordinal))
            .Where(binding =>
                binding.Value is { AggregateVersion: > 0 } metadata &&
                !metadata.Refunds.IsDefault &&
                string.Equals(binding.Key, metadata.OrderStableSyncId, StringComparison.Ordinal) &&
                Overlays.CanonicalOrderIds.TryGetValue(binding.Key, out var canonicalOrderId) &&
                canonicalOrderId == metadata.CanonicalOrderId &&
                SignedBases.ContainsKey(binding.Key))
            .ToImmutableDictionary(
                static binding => binding.Key,
                static binding => binding.Value,
                StringComparer.Ordinal);
    }

    public HybridEdgeOfflineReadOverlaySetV1 Overlays { get; }

    public ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1> SignedBases { get; }

    public ImmutableDictionary<string, HybridEdgeRetainedLocalOrderProvenanceV1>
        RetainedLocalProvenances { get; }

    internal ImmutableDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1>
        PaymentReversalItemAllocationEvidence { get; }

    public ImmutableDictionary<string,
        ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>> ReceiptInclusions { get; }

    /// <summary>
    /// Membership is ordinal, so ids that differ only in letter case are separate entries.
    /// </summary>
    internal ImmutableHashSet<string> ExactCloudOriginSignedBaseIds { get; }

    internal ImmutableDictionary<string, HybridEdgeLocalDiscountHistorySourceV1>
        DiscountHistorySources { get; }

    [JsonIgnore]
    internal ImmutableDictionary<
        string,
        HybridEdgeExactProtectedLocalOrderCustomerBaseV1
    > LocalCustomerFinancialBases { get; }

    internal ImmutableDictionary<string, ImmutableArray<HybridEdgeAggregateOverlayEntryV2>>
        RetainedPrefixEntries { get; }

    [JsonIgnore]
    internal ImmutableDictionary<
        string,
        ImmutableArray<HybridEdgePosOrderDiscountStoredOverlayV2>
    > RetainedDiscountPrefixEntries { get; }

    internal ImmutableDictionary<string, ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1>>
        RetainedWorkflowEvidence { get; }

    /// <summary>
    /// It defaults to an empty array rather than a default one, so readers can enumerate it without
    /// an IsDefault check.
    /// </summary>
    [JsonIgnore]
    internal ImmutableArray<string> UnreadableOrderStableSyncIds { get; init; } =
        ImmutableArray<string>.Empty;

    /// <summary>
    /// It defaults to empty like UnreadableOrderStableSyncIds, and it is filled only through an
    /// object initializer after the constructor runs.
    /// </summary>
    internal ImmutableArray<
        HybridEdgeOwnLocalCurrentPaymentTransitionV1
    > OwnLocalCurrentPaymentTransitions { get; init; } =
        ImmutableArray<HybridEdgeOwnLocalCurrentPaymentTransitionV1>.Empty;

    /// <summary>
    /// Every key here is also a key in SignedBases, and every value is a non-default time with a
    /// zero offset, because the constructor throws otherwise.
    /// </summary>
    internal ImmutableDictionary<string, DateTimeOffset> CanonicalHeadCapturedAtUtc { get; }

    /// <summary>
    /// Each entry has passed the constructor filter, so its key equals its OrderStableSyncId and
    /// its canonical order id matches the overlay set.
    /// </summary>
    internal ImmutableDictionary<
        string,
        HybridEdgeLocalOperationalCanonicalTerminalMetadataV1
    > CanonicalTerminalMetadata { get; }
}
