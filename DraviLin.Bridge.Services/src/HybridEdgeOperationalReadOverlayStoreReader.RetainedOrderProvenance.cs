/*
 * Builds retained snapshots of each requested order's current local operational state and picks a
 * discount-history base between a signed order and a cloud slice. For each canonical-id binding,
 * it gathers the order's overlay aggregate and discount entries and leaves out operations still
 * active. It then derives a target version and composes the order state from the signed base. It
 * picks provenance from stored retained provenance or the newest tail entry. Finally it attaches
 * folded operation ids, a lineage timeline, workflow evidence and terminal metadata. Orders whose
 * composition fails with data, JSON or cryptographic errors are skipped and can be recorded in a
 * caller-supplied set.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    internal static IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1> CreateRetainedCurrentOperationalOrders(
        HybridEdgeCurrentLocalOrderOverlayReadV1 read,
        IReadOnlySet<int> requestedCanonicalOrderIds,
        int businessId,
        string nodeId,
        IReadOnlySet<string> activeOperationIds,
        IReadOnlySet<int>? sourceCanonicalOrderIds = null,
        DateTimeOffset? sourceCapturedAtUtc = null,
        ISet<string>? unreadableOrderStableSyncIds = null)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(requestedCanonicalOrderIds);
        ArgumentNullException.ThrowIfNull(activeOperationIds);
        // The source id set and source capture time must be given together or not at all;
        // supplying exactly one of them throws.
        if ((sourceCanonicalOrderIds is null) != !sourceCapturedAtUtc.HasValue)
        {
            throw InvalidCurrentLocalOverlay();
        }
        // When a source set is given, it may hold at most 1024 ids, all positive, and its capture
        // time must be non-default with a zero UTC offset.
        if (sourceCanonicalOrderIds is not null &&
            (sourceCanonicalOrderIds.Count > 1024 ||
             sourceCanonicalOrderIds.Any(static value => value <= 0) ||
             sourceCapturedAtUtc is not { } sourceCaptured ||
             sourceCaptured == default ||
             sourceCaptured.Offset != TimeSpan.Zero))
        {
            throw InvalidCurrentLocalOverlay();
        }
        if (requestedCanonicalOrderIds.Count > 1024 || businessId <= 0 || !IsBounded(nodeId, 128))
        {
            throw InvalidCurrentLocalOverlay();
        }
        var result = new List<HybridEdgeRetainedCurrentOperationalOrderV1>();
        // Tracks canonical ids already emitted, so a canonical id bound to several stable sync ids
        // yields at most one result. Because the loop is ordered, the lowest key by ordinal order
        // that passes every check wins.
        var emittedCanonicalIds = new HashSet<int>();

        // Ordering by canonical id, then by stable sync id, keeps the output order and the
        // duplicate resolution deterministic.
        foreach (var binding in read.Overlays.CanonicalOrderIds.OrderBy(static binding => binding.Value)
                     .ThenBy(static binding => binding.Key, StringComparer.Ordinal))
        {
            var orderStableSyncId = binding.Key;
            var canonicalOrderId = binding.Value;
            // Skips bindings that were not requested, that have no signed base, or whose signed
            // base names a different stable sync id.
            if (!requestedCanonicalOrderIds.Contains(canonicalOrderId) ||
                !read.SignedBases.TryGetValue(orderStableSyncId, out var signedBase) ||
                signedBase is null ||
                !string.Equals(
                    signedBase.Order.OrderStableSyncId,
                    orderStableSyncId,
                    StringComparison.Ordinal))
            {
                continue;
            }
            // Holds all of this order's aggregate entries, active ones included, sorted by local
            // sequence then operation id. The retention filter below works from this full set.
            var signedAggregateEntriesForRetention = read.Overlays.AggregateEntries
                .Where(entry => string.Equals(
                    entry.AggregateId,
                    orderStableSyncId,
                    StringComparison.Ordinal))
                .OrderBy(static entry => entry.LocalSequence)
                .ThenBy(static entry => entry.OperationId, StringComparer.Ordinal)
                .ToArray();
            // Non-active entries alone drive the target version, the tail provenance, the timeline
            // and the folded operation ids.
            var aggregateEntries = signedAggregateEntriesForRetention
                .Where(entry => !activeOperationIds.Contains(entry.OperationId))
                .ToArray();
            var signedDiscountEntriesForRetention = read.Overlays.DiscountEntries
                .Where(entry => string.Equals(
                    entry.Payload.OrderStableSyncId,
                    orderStableSyncId,
                    StringComparison.Ordinal))
                .OrderBy(static entry => entry.LocalSequence)
                .ThenBy(static entry => entry.Payload.OperationId, StringComparer.Ordinal)
                .ToArray();
            var discountEntries = signedDiscountEntriesForRetention
                .Where(entry => !activeOperationIds.Contains(entry.Payload.OperationId))
                .ToArray();
            // The target version is the highest of the base version and the non-active resulting
            // versions. For example, base 5, aggregate entries 6 and 8 and a discount at 7 give 8.
            // Active entries can never raise it.
            var targetVersion = new[] { signedBase.Order.Version }
                .Concat(aggregateEntries.Select(static entry => entry.ResultingAggregateVersion))
                .Concat(discountEntries.Select(static entry => entry.Payload.ResultingOrderVersion))
                .Max();
            // An active entry is kept for composition only if it is acked and not beyond the
            // target. With a target of 8, an acked active entry at 7 is kept, while one at 9 or an
            // unacked one is dropped.
            var retentionAggregateEntries = signedAggregateEntriesForRetention
                .Where(entry => !activeOperationIds.Contains(entry.OperationId) ||
                    (string.Equals(entry.TransportState, "acked", StringComparison.Ordinal) &&
                     entry.ResultingAggregateVersion <= targetVersion))
                .ToArray();
            var retentionDiscountEntries = signedDiscountEntriesForRetention
                .Where(entry => !activeOperationIds.Contains(entry.Payload.OperationId) ||
                    (string.Equals(entry.TransportState, "acked", StringComparison.Ordinal) &&
                     entry.Payload.ResultingOrderVersion <= targetVersion))
                .ToArray();
            // Payment reversal evidence is limited to operations that survived the retention
            // filter.
            var retainedAggregateOperationIds = retentionAggregateEntries
                .Select(static entry => entry.OperationId)
                .ToHashSet(StringComparer.Ordinal);
            // Keeps evidence only when it belongs to this order and is keyed by a retained
            // aggregate operation id.
            var paymentReversalItemAllocationEvidence = read.PaymentReversalItemAllocationEvidence
                .Where(binding => string.Equals(
                    binding.Value.OrderStableSyncId,
                    orderStableSyncId,
                    StringComparison.Ordinal) &&
                    retainedAggregateOperationIds.Contains(binding.Key))
                .ToImmutableDictionary(
                    static binding => binding.Key,
                    static binding => binding.Value,
                    StringComparer.Ordinal);
            HybridEdgeCurrentOrderStateV1 composed;
            try
            {
                composed = HybridEdgeCurrentOrderComposerV1.Compose(
                    signedBase,
                    retentionAggregateEntries,
                    retentionDiscountEntries,
                    businessId,
                    nodeId,
                    orderStableSyncId,
                    targetVersion,
                    true,
                    paymentReversalItemAllocationEvidence,
                    null,
                    false);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or
                System.Text.Json.JsonException or
                System.Security.Cryptography.CryptographicException)
            {
                // Only these three exception types mark the order unreadable and move on to the
                // next binding; any other exception propagates out of the method.
                unreadableOrderStableSyncIds?.Add(orderStableSyncId);
                continue;
            }
            var tailProvenance = CreateCurrentTailProvenance(aggregateEntries, discountEntries);
            // Stored provenance is used only when its operation is not active. Otherwise, or when
            // it is older, the tail provenance computed from non-active entries can win.
            var provenance = SelectCurrentRetainedProvenance(
                read.RetainedLocalProvenances.TryGetValue(orderStableSyncId, out var exact) &&
                !activeOperationIds.Contains(exact.LocalOperational.OperationId) ? exact : null,
                tailProvenance);
            // Skips the order when no provenance exists at all, or when the composed version is
            // behind the provenance version. Otherwise it claims the canonical id; the Add runs
            // only after the first two checks pass, so a skipped duplicate never blocks a later
            // one.
            if (provenance is null ||
                composed.Order.Version < provenance.ResultingAggregateVersion ||
                !emittedCanonicalIds.Add(canonicalOrderId))
            {
                continue;
            }
            // Folds in only those retained prefix entries that are non-active and match the chosen
            // provenance's operation id and resulting version exactly.
            var foldedPrefixEntries = read.RetainedPrefixEntries.TryGetValue(
                orderStableSyncId,
                out var retainedPrefix)
                ? retainedPrefix
                    .Where(entry => !activeOperationIds.Contains(entry.OperationId) &&
                        string.Equals(
                            entry.OperationId,
                            provenance.LocalOperational.OperationId,
                            StringComparison.Ordinal) &&
                        entry.ResultingAggregateVersion == provenance.ResultingAggregateVersion)
                    .ToArray()
                : [];
            // Groups entries by operation id so that an operation spanning several entries becomes
            // one group, sorted internally by sequence. Groups are ordered by their first entry's
            // sequence, then by operation id.
            var retainedEntries = aggregateEntries.Concat(foldedPrefixEntries)
                .GroupBy(static entry => entry.OperationId, StringComparer.Ordinal)
                .Select(static group => group.OrderBy(
                        static entry => entry.LocalSequence)
                    .ThenBy(static entry => entry.AggregateId, StringComparer.Ordinal)
                    .ToArray())
                .OrderBy(static group => group[0].LocalSequence)
                .ThenBy(static group => group[0].OperationId, StringComparer.Ordinal)
                .ToArray();
            // Takes the ordinal-sorted, distinct union of aggregate group operation ids and
            // discount operation ids. This list also filters the workflow evidence below.
            var foldedTailOperationIds = retainedEntries
                .Select(static group => group[0].OperationId)
                .Concat(discountEntries.Select(static entry => entry.Payload.OperationId))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(static value => value, StringComparer.Ordinal)
                .ToImmutableArray();
            // Produces one lineage per aggregate operation group and one per discount entry, all
            // marked applied, merged by local sequence then operation id.
            var timeline = retainedEntries.Select(
                    static group => HybridEdgeOfflineReadProjectionV1.BuildLineage(group, "applied"))
                .Concat(discountEntries
                    .Select(static entry => HybridEdgeOfflineReadProjectionV1.BuildDiscountLineage(
                        entry,
                        "applied")))
                .OrderBy(static value => value.LocalSequence)
                .ThenBy(static value => value.OperationId, StringComparer.Ordinal)
                .ToImmutableArray();
            // Workflow evidence is kept only for folded operations, ordered by resulting order
            // version then operation id; with no stored evidence it is empty.
            var workflowEvidence = read.RetainedWorkflowEvidence.TryGetValue(
                orderStableSyncId,
                out var retainedWorkflow)
                ? retainedWorkflow
                    .Where(evidence => foldedTailOperationIds.Contains(
                        evidence.OperationId,
                        StringComparer.Ordinal))
                    .OrderBy(static evidence => evidence.ResultingOrderVersion)
                    .ThenBy(static evidence => evidence.OperationId, StringComparer.Ordinal)
                    .ToImmutableArray()
                : ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1>.Empty;
            HybridEdgeLocalOperationalCanonicalTerminalMetadataV1? terminalMetadata = null;
            // Terminal metadata counts only when it names the same canonical id and its aggregate
            // version does not exceed the composed version. Otherwise the order number below is
            // null.
            var hasTerminalMetadata = read.CanonicalTerminalMetadata.TryGetValue(
                    orderStableSyncId,
                    out terminalMetadata) &&
                terminalMetadata.CanonicalOrderId == canonicalOrderId &&
                terminalMetadata.AggregateVersion <= composed.Order.Version;
            // The boolean is true only when source arguments were supplied and this order's
            // canonical head was captured strictly after the source capture time.
            result.Add(new HybridEdgeRetainedCurrentOperationalOrderV1(
                canonicalOrderId,
                composed,
                provenance,
                foldedTailOperationIds,
                timeline,
                workflowEvidence,
                sourceCanonicalOrderIds is not null &&
                    sourceCapturedAtUtc is { } captured &&
                    read.CanonicalHeadCapturedAtUtc.TryGetValue(
                        orderStableSyncId,
                        out var canonicalHeadCapturedAt) &&
                    canonicalHeadCapturedAt > captured,
                false,
                hasTerminalMetadata ? terminalMetadata!.OrderNumber : null));
        }

        // Returns a read-only wrapper over the list; it is empty when no binding qualifies.
        return result.AsReadOnly();
    }

    /// <summary>
    /// Picks the newest non-active entry across aggregate and discount entries by resulting
    /// version, then local sequence, then operation id, all descending. It returns null when both
    /// lists are empty.
    /// </summary>
    private static HybridEdgeRetainedLocalOrderProvenanceV1? CreateCurrentTailProvenance(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries)
    {
        return aggregateEntries.Select(entry => new HybridEdgeRetainedLocalOrderProvenanceV1(
                HybridEdgeLocalOperationalOrderReadService.ToProvenance(entry),
                entry.ResultingAggregateVersion))
            .Concat(discountEntries.Select(entry => new HybridEdgeRetainedLocalOrderProvenanceV1(
                HybridEdgeLocalOperationalOrderReadService.ToProvenance(entry),
                entry.Payload.ResultingOrderVersion)))
            .OrderByDescending(static value => value.ResultingAggregateVersion)
            .ThenByDescending(static value => value.LocalOperational.LocalSequence)
            .ThenByDescending(static value => value.LocalOperational.OperationId, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns whichever input is non-null, or null when both are null. When both are present, the
    /// higher resulting version wins and a tie falls to the higher local sequence. A full tie
    /// returns the first argument.
    /// </summary>
    private static HybridEdgeRetainedLocalOrderProvenanceV1? SelectCurrentRetainedProvenance(
        HybridEdgeRetainedLocalOrderProvenanceV1? first,
        HybridEdgeRetainedLocalOrderProvenanceV1? second)
    {
        if (first is null) return second;
        if (second is null) return first;
        var comparison = first.ResultingAggregateVersion.CompareTo(second.ResultingAggregateVersion);
        if (comparison == 0)
        {
            comparison = first.LocalOperational.LocalSequence.CompareTo(second.LocalOperational.LocalSequence);
        }
        return comparison < 0 ? second : first;
    }

    /// <summary>
    /// Returns whichever order exists when the other is missing, and otherwise the higher version.
    /// At equal versions the signed order wins only if its capture time is known and strictly later
    /// than the slice's; an unknown or equal time favours the slice.
    /// </summary>
    internal static PosDiscountLedgerOrderV1? ChooseDiscountHistoryBase(
        PosDiscountLedgerOrderV1? signedOrder,
        DateTimeOffset? signedCapturedAtUtc,
        LocalCurrentOrderCloudDiscountLedgerV1? slice)
    {
        if (slice is null) return signedOrder;
        if (signedOrder is null) return slice.Order;
        if (slice.Order.Version != signedOrder.Version)
        {
            return slice.Order.Version > signedOrder.Version ? slice.Order : signedOrder;
        }

        return signedCapturedAtUtc.HasValue && signedCapturedAtUtc.Value > slice.CapturedAtUtc
            ? signedOrder
            : slice.Order;
    }
}
