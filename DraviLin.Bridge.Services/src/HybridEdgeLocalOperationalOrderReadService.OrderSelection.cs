/*
 * Narrows a current local order overlay read to the data of one order. The static selector filters
 * each collection in the source by ordinal comparison with the given order stable sync id, then
 * builds a new overlay read of the same type from the entries that remain. Most maps are matched
 * on their key. Discount entries and payment reversal evidence are matched on a field of the entry
 * instead. The source's own-local current payment transitions are carried over unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalOperationalOrderReadService
{
    /// <summary>
    /// Matching is ordinal and so case-sensitive: with id "Ord-7", an entry keyed "ord-7" is
    /// dropped. Each filter is independent of the others, so the steps can run in any order. The
    /// source is only read, and every map in the result is a new immutable dictionary using an
    /// ordinal comparer.
    /// </summary>
    private static HybridEdgeCurrentLocalOrderOverlayReadV1 SelectCurrentOrderStableSyncId(
        HybridEdgeCurrentLocalOrderOverlayReadV1 source,
        string orderStableSyncId)
    {
        // Aggregate entries are matched on their AggregateId and discount entries on their
        // payload's OrderStableSyncId. Canonical order ids keep only the binding keyed by the id.
        // The seven remaining overlay set arguments are passed as null rather than filtered from
        // the source.
        var overlays = new HybridEdgeOfflineReadOverlaySetV1(
            source.Overlays.AggregateEntries.Where(
                entry => string.Equals(entry.AggregateId, orderStableSyncId, StringComparison.Ordinal)).ToArray(),
            source.Overlays.DiscountEntries.Where(
                entry => string.Equals(
                    entry.Payload.OrderStableSyncId,
                    orderStableSyncId,
                    StringComparison.Ordinal)).ToArray(),
            source.Overlays.CanonicalOrderIds.Where(
                    binding => string.Equals(
                        binding.Key,
                        orderStableSyncId,
                        StringComparison.Ordinal))
                .ToImmutableDictionary(
                    binding => binding.Key,
                    binding => binding.Value,
                    StringComparer.Ordinal),
            null,
            null,
            null,
            null,
            null,
            null,
            null);
        // This map and the id-keyed maps after it keep only the binding whose key equals the id,
        // so each result holds that order's value or nothing.
        var signedBases = source.SignedBases
            .Where(binding => string.Equals(binding.Key, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        var retainedLocalProvenances = source.RetainedLocalProvenances
            .Where(binding => string.Equals(binding.Key, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        // Unlike the other maps, this one is filtered on the value's OrderStableSyncId and keeps
        // its original keys, so several entries can remain, all belonging to this order.
        var paymentReversalItemAllocationEvidence = source.PaymentReversalItemAllocationEvidence
            .Where(binding => string.Equals(
                binding.Value.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        var receiptInclusions = source.ReceiptInclusions
            .Where(binding => string.Equals(binding.Key, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        // Because this is a set filtered to one value, the result either holds the id itself, if
        // the source contained it, or is empty.
        var exactCloudOriginSignedBaseIds = source.ExactCloudOriginSignedBaseIds
            .Where(aggregateId => string.Equals(aggregateId, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableHashSet(StringComparer.Ordinal);
        var discountHistorySources = source.DiscountHistorySources
            .Where(binding => string.Equals(binding.Key, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        var localCustomerFinancialBases = source.LocalCustomerFinancialBases
            .Where(binding => string.Equals(binding.Key, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        var retainedPrefixEntries = source.RetainedPrefixEntries
            .Where(binding => string.Equals(binding.Key, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        IReadOnlyDictionary<string, ImmutableArray<HybridEdgePosOrderDiscountStoredOverlayV2>> retainedDiscountPrefixEntries = source.RetainedDiscountPrefixEntries
            .Where(binding => string.Equals(binding.Key, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        var canonicalTerminalMetadata = source.CanonicalTerminalMetadata
            .Where(binding => string.Equals(binding.Key, orderStableSyncId, StringComparison.Ordinal))
            .ToImmutableDictionary(
                binding => binding.Key,
                binding => binding.Value,
                StringComparer.Ordinal);
        // Two constructor arguments are passed as null instead of being taken from the source.
        // OwnLocalCurrentPaymentTransitions is copied from the source as it is and is not narrowed
        // to this order.
        return new HybridEdgeCurrentLocalOrderOverlayReadV1(
            overlays,
            signedBases,
            retainedLocalProvenances,
            paymentReversalItemAllocationEvidence,
            receiptInclusions,
            exactCloudOriginSignedBaseIds,
            discountHistorySources,
            localCustomerFinancialBases,
            retainedPrefixEntries,
            null,
            null,
            canonicalTerminalMetadata,
            retainedDiscountPrefixEntries)
        {
            OwnLocalCurrentPaymentTransitions = source.OwnLocalCurrentPaymentTransitions
        };
    }
}
