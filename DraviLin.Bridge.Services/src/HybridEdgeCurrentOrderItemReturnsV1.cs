/*
 * Builds and checks per-order lists of returned quantities, with one entry per order item, each
 * tied to a specific order version. Each factory gathers candidate entries from a different
 * source: a durable local read, a floor order, a fresh order with nothing returned, a previous
 * list moved to a newer version, or a previous list plus a refund. Every factory passes its
 * candidates to TryCreateExact, which checks ids, versions and quantities against the order
 * snapshot and returns the entries sorted by item id. IsExactFor reruns that gate on an existing
 * list, and the carry, refund and proof methods use it so their inputs must match the previous
 * order before anything is derived. Most failed checks yield null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Immutable list of returned quantities. When a factory builds it, Items holds one entry per order
/// item sorted by ordinal item id, and AggregateVersion equals the version of the order snapshot it
/// was checked against.
/// </summary>
internal sealed record HybridEdgeCurrentOrderItemReturnsV1(
    string OrderStableSyncId,
    long AggregateVersion,
    ImmutableArray<HybridEdgeCurrentOrderItemReturnV1> Items)
{
    internal static HybridEdgeCurrentOrderItemReturnsV1? TryCreateDurableCurrent(
        PosOpenOrderSnapshot snapshot,
        LocalCurrentOrderReadResult current)
    {
        // Every condition must hold for the local read to be used. The read must be available with
        // no migration pending at either level, match the snapshot's order id and revision, and
        // have an observed revision equal to the stored one. The refund ledger must be known, and
        // every item must carry a returned quantity; a single null means the totals are not known,
        // so nothing is built.
        if (!current.IsAvailable
            || current.MigrationPending
            || current.Current is not { MigrationPending: false } order
            || !string.Equals(order.OrderStableSyncId, snapshot.OrderStableSyncId, StringComparison.Ordinal)
            || order.Revision != snapshot.Version
            || current.ObservedRevision != order.Revision
            || current.RefundLedgerState is not LocalCurrentOrderFactState.Known
            || order.Items.IsDefault
            || order.Items.Any(static item => item.ReturnedQuantity is null))
        {
            return null;
        }

        // The null-forgiving Value cannot fail because the Any check above rejected null
        // quantities. Item revisions become entry versions, so TryCreateExact accepts them only if
        // they equal the snapshot's item versions.
        return TryCreateExact(
            snapshot,
            order.Items.Select(item => new HybridEdgeCurrentOrderItemReturnV1(
                item.OrderItemStableSyncId,
                item.Revision,
                item.ReturnedQuantity!.Value)));
    }

    internal static HybridEdgeCurrentOrderItemReturnsV1? TryCreateVerifiedFloor(
        PosOpenOrderSnapshot snapshot,
        PosFloorOpenOrderV2 source)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(source);
        // The floor order must name the same order at the same version and have as many items as
        // the local snapshot.
        if (snapshot.Items.IsDefault
            || source.Items.IsDefault
            || !string.Equals(snapshot.OrderStableSyncId, source.SyncId, StringComparison.Ordinal)
            || snapshot.Version != source.Version
            || source.Items.Length != snapshot.Items.Length)
        {
            return null;
        }

        var returns = new HybridEdgeCurrentOrderItemReturnV1[source.Items.Length];
        // Local items are keyed by id, and a null item or a repeated id rejects the whole input.
        var localById = new Dictionary<string, PosOpenOrderItemSnapshot>(StringComparer.Ordinal);
        foreach (var item in snapshot.Items)
        {
            if (item is null || !localById.TryAdd(item.OrderItemStableSyncId, item))
            {
                return null;
            }
        }

        for (var index = 0; index < source.Items.Length; index++)
        {
            var floorItem = source.Items[index];
            // Floor items are matched to local items by id, not by position. Their quantities must
            // agree, and the floor's returned quantity must lie within 0..Quantity with at most
            // three decimals; for example, 2.5 returned out of 2 fails.
            if (floorItem is null
                || !localById.TryGetValue(floorItem.SyncId, out var localItem)
                || floorItem.Quantity != localItem.Quantity
                || !IsValidReturnedQuantity(floorItem.ReturnedQuantity, floorItem.Quantity))
            {
                return null;
            }

            // The floor item's version becomes the entry version, so TryCreateExact rejects the
            // list unless it equals the local item's version.
            returns[index] = new HybridEdgeCurrentOrderItemReturnV1(
                floorItem.SyncId,
                floorItem.Version,
                floorItem.ReturnedQuantity);
        }

        // The array's order does not matter because TryCreateExact re-sorts the entries by id.
        return TryCreateExact(snapshot, returns);
    }

    internal static HybridEdgeCurrentOrderItemReturnsV1? TryCreateProtectedLocalGenesis(
        PosOpenOrderSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Items.IsDefault || snapshot.Items.Any(static item => item is null))
        {
            return null;
        }

        // Every item starts at zero returned, stamped with its current version.
        return TryCreateExact(
            snapshot,
            snapshot.Items.Select(item => new HybridEdgeCurrentOrderItemReturnV1(
                item.OrderItemStableSyncId,
                item.Version,
                0m)));
    }

    internal static HybridEdgeCurrentOrderItemReturnsV1? TryCarryForward(
        HybridEdgeCurrentOrderItemReturnsV1? current,
        PosOpenOrderSnapshot previousOrder,
        PosOpenOrderSnapshot resultingOrder)
    {
        // The old list must exactly match previousOrder, the new order must have the same item ids
        // and quantities, and its version must be strictly higher. Any version jump is allowed
        // here, unlike in TryApplyRefund.
        if (current is null
            || !current.IsExactFor(previousOrder)
            || !HasSameItemIdentitiesAndQuantities(previousOrder, resultingOrder)
            || resultingOrder.Version <= previousOrder.Version)
        {
            return null;
        }

        var returnedByItemId = current.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Returned quantities are copied unchanged onto each item's new version. An id missing
        // from the old list produces a null candidate, which makes TryCreateExact return null.
        return TryCreateExact(
            resultingOrder,
            resultingOrder.Items.Select(item => returnedByItemId.TryGetValue(item.OrderItemStableSyncId, out var previous)
                ? new HybridEdgeCurrentOrderItemReturnV1(
                    item.OrderItemStableSyncId,
                    item.Version,
                    previous.ReturnedQuantity)
                : null));
    }

    internal static HybridEdgeCurrentOrderItemReturnsV1? TryApplyRefund(
        HybridEdgeCurrentOrderItemReturnsV1? current,
        PosOpenOrderSnapshot previousOrder,
        PosOpenOrderSnapshot resultingOrder,
        ImmutableArray<PosOrderRefundOperationalItem> itemReturns)
    {
        // The version must step by exactly one, for example from 7 to 8. An empty itemReturns
        // passes these checks and simply re-stamps the list onto the new versions.
        if (current is null
            || !current.IsExactFor(previousOrder)
            || itemReturns.IsDefault
            || !HasSameItemIdentitiesAndQuantities(previousOrder, resultingOrder)
            || resultingOrder.Version != previousOrder.Version + 1L)
        {
            return null;
        }

        // IsExactFor above has already confirmed that previousOrder's items are non-null with
        // unique ids, so these ToDictionary calls meet no duplicate keys.
        var returnedByItemId = current.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var previousItemsById = previousOrder.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var seenDeltaItemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var itemReturn in itemReturns)
        {
            // Each refund line must name a distinct known item, expect that item's previous
            // version, be positive with at most three decimals, and fit in what is left. With
            // Quantity 5 and 2 already returned, a refund of 3 is accepted and 3.5 is rejected.
            if (itemReturn is null
                || !seenDeltaItemIds.Add(itemReturn.OrderItemStableSyncId)
                || !previousItemsById.TryGetValue(itemReturn.OrderItemStableSyncId, out var previousItem)
                || !returnedByItemId.TryGetValue(itemReturn.OrderItemStableSyncId, out var currentReturn)
                || itemReturn.ExpectedItemVersion != previousItem.Version
                || itemReturn.Quantity <= 0m
                || !HasThreeDecimalPlaces(itemReturn.Quantity)
                || itemReturn.Quantity > previousItem.Quantity - currentReturn.ReturnedQuantity)
            {
                return null;
            }

            // The record copy replaces the entry in the map. Because ids cannot repeat in
            // itemReturns, each item's total is raised at most once.
            returnedByItemId[itemReturn.OrderItemStableSyncId] = currentReturn with
            {
                ReturnedQuantity = currentReturn.ReturnedQuantity + itemReturn.Quantity
            };
        }

        // Versions come from resultingOrder, and TryCreateExact checks the new totals again
        // against that order's item quantities.
        return TryCreateExact(
            resultingOrder,
            resultingOrder.Items.Select(item => returnedByItemId.TryGetValue(
                item.OrderItemStableSyncId,
                out var protectedReturn)
                ? new HybridEdgeCurrentOrderItemReturnV1(
                    item.OrderItemStableSyncId,
                    item.Version,
                    protectedReturn.ReturnedQuantity)
                : null));
    }

    internal static bool HasQualifiedItemReturnCollectionProof(
        PosOpenOrderSnapshot previousOrder,
        PosOpenOrderSnapshot resultingOrder,
        HybridEdgeCurrentOrderItemReturnsV1? previousReturns,
        HybridEdgeCurrentOrderItemReturnsV1? resultingReturns,
        ImmutableArray<PosOrderRefundOperationalItem> delta)
    {
        // Both lists must exactly match their orders, both orders must be the same order one
        // version apart, and delta must be non-empty. The checked addition cannot overflow here
        // because IsExactFor already rejects a version of long.MaxValue.
        if (previousOrder is null
            || resultingOrder is null
            || previousReturns is null
            || resultingReturns is null
            || delta.IsDefaultOrEmpty
            || previousOrder.Items.IsDefault
            || resultingOrder.Items.IsDefault
            || previousOrder.Items.Length != resultingOrder.Items.Length
            || !previousReturns.IsExactFor(previousOrder)
            || !resultingReturns.IsExactFor(resultingOrder)
            || !string.Equals(
                previousOrder.OrderStableSyncId,
                resultingOrder.OrderStableSyncId,
                StringComparison.Ordinal)
            || resultingOrder.Version != checked(previousOrder.Version + 1L))
        {
            return false;
        }

        var previousItemsById = previousOrder.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var resultingItems = resultingOrder.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var previousReturnsById = previousReturns.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var resultingReturnsById = resultingReturns.Items.ToDictionary(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // The four maps must cover exactly the same set of item ids.
        if (previousItemsById.Count != previousOrder.Items.Length
            || resultingItems.Count != resultingOrder.Items.Length
            || previousReturnsById.Count != previousReturns.Items.Length
            || resultingReturnsById.Count != resultingReturns.Items.Length
            || previousItemsById.Count != resultingItems.Count
            || previousItemsById.Keys.Any(itemId =>
                !resultingItems.ContainsKey(itemId)
                || !previousReturnsById.ContainsKey(itemId)
                || !resultingReturnsById.ContainsKey(itemId)))
        {
            return false;
        }

        // For each item, Quantity and QuantityPaid must be unchanged. Returned totals may never
        // decrease or exceed the paid quantity, and any changed total must be named in delta.
        foreach (var (itemId, previousItem) in previousItemsById)
        {
            var resultingItem = resultingItems[itemId];
            var previousReturn = previousReturnsById[itemId];
            var resultingReturn = resultingReturnsById[itemId];
            if (resultingItem.Quantity != previousItem.Quantity
                || resultingItem.QuantityPaid != previousItem.QuantityPaid
                || previousReturn.ReturnedQuantity > previousItem.QuantityPaid
                || resultingReturn.ReturnedQuantity < previousReturn.ReturnedQuantity
                || resultingReturn.ReturnedQuantity > resultingItem.QuantityPaid
                || (resultingReturn.ReturnedQuantity != previousReturn.ReturnedQuantity
                    && !delta.Any(deltaItem => deltaItem is not null
                        && string.Equals(deltaItem.OrderItemStableSyncId, itemId, StringComparison.Ordinal))))
            {
                return false;
            }
        }

        // Each delta line must reconcile exactly. With QuantityPaid 4 and 1 previously returned, a
        // delta of 2 requires a resulting total of 3, while a delta of 3.5 exceeds the remaining 3
        // and fails.
        var seenDeltaItemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var itemReturn in delta)
        {
            if (itemReturn is null
                || !seenDeltaItemIds.Add(itemReturn.OrderItemStableSyncId)
                || !previousItemsById.TryGetValue(itemReturn.OrderItemStableSyncId, out var previousItem)
                || !resultingItems.TryGetValue(itemReturn.OrderItemStableSyncId, out var resultingItem)
                || !previousReturnsById.TryGetValue(itemReturn.OrderItemStableSyncId, out var previousReturn)
                || !resultingReturnsById.TryGetValue(itemReturn.OrderItemStableSyncId, out var resultingReturn)
                || itemReturn.ExpectedItemVersion != previousItem.Version
                || itemReturn.Quantity <= 0m
                || !HasThreeDecimalPlaces(itemReturn.Quantity)
                || itemReturn.Quantity > previousItem.QuantityPaid - previousReturn.ReturnedQuantity
                || resultingReturn.ReturnedQuantity != previousReturn.ReturnedQuantity + itemReturn.Quantity
                || resultingReturn.ReturnedQuantity > resultingItem.QuantityPaid)
            {
                return false;
            }
        }

        // Beyond these consistency checks, the result must show something returned and at least
        // one item whose Quantity still exceeds its QuantityPaid.
        return resultingReturns.Items.Any(static item => item.ReturnedQuantity > 0m)
            && resultingItems.Values.Any(static item => item.Quantity - item.QuantityPaid > 0m);
    }

    /// <summary>
    /// Rebuilds the list through TryCreateExact against order. Because candidates are matched by
    /// id, success means every entry lines up with one of the order's items, its version and its
    /// quantity.
    /// </summary>
    internal bool IsExactFor(PosOpenOrderSnapshot order)
    {
        return order is not null
            && !Items.IsDefault
            && AggregateVersion == order.Version
            && string.Equals(OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal)
            && TryCreateExact(order, Items) is not null;
    }

    private static HybridEdgeCurrentOrderItemReturnsV1? TryCreateExact(
        PosOpenOrderSnapshot snapshot,
        IEnumerable<HybridEdgeCurrentOrderItemReturnV1?> candidates)
    {
        // Order-level limits are at most 4096 items, a canonical order id, and a version strictly
        // between 0 and long.MaxValue.
        if (snapshot is null
            || snapshot.Items.IsDefault
            || snapshot.Items.Length > 4096
            || !CanonicalId(snapshot.OrderStableSyncId)
            || snapshot.Version <= 0L
            || snapshot.Version == long.MaxValue)
        {
            return null;
        }

        // Candidates are keyed by id. A null candidate, a non-canonical id, an out-of-range
        // version or a repeated id rejects them all.
        var returnedByItemId = new Dictionary<string, HybridEdgeCurrentOrderItemReturnV1>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            if (candidate is null
                || !CanonicalId(candidate.OrderItemStableSyncId)
                || candidate.ItemVersion <= 0L
                || candidate.ItemVersion == long.MaxValue
                || !returnedByItemId.TryAdd(candidate.OrderItemStableSyncId, candidate))
            {
                return null;
            }
        }

        // Equal counts, together with the per-item lookups below, give a one-to-one match, so any
        // extra or missing candidate fails.
        if (returnedByItemId.Count != snapshot.Items.Length)
        {
            return null;
        }

        var items = snapshot.Items.ToArray();
        if (items.Any(static item => item is null))
        {
            return null;
        }

        var builder = ImmutableArray.CreateBuilder<HybridEdgeCurrentOrderItemReturnV1>(snapshot.Items.Length);
        var seenItemIds = new HashSet<string>(StringComparer.Ordinal);
        // Items are walked in ordinal id order, so the output is sorted by item id whatever order
        // the candidates arrived in.
        foreach (var item in items.OrderBy(
            static item => item.OrderItemStableSyncId,
            StringComparer.Ordinal))
        {
            // Each item needs a canonical, unique id, a version in range and a non-negative
            // quantity. It also needs a candidate with the same version whose returned quantity
            // lies within 0..Quantity.
            if (item is null
                || !CanonicalId(item.OrderItemStableSyncId)
                || item.Version <= 0L
                || item.Version == long.MaxValue
                || item.Quantity < 0m
                || !seenItemIds.Add(item.OrderItemStableSyncId)
                || !returnedByItemId.TryGetValue(item.OrderItemStableSyncId, out var itemReturn)
                || itemReturn.ItemVersion != item.Version
                || !IsValidReturnedQuantity(itemReturn.ReturnedQuantity, item.Quantity))
            {
                return null;
            }

            builder.Add(itemReturn);
        }

        // MoveToImmutable requires the builder's count to equal its capacity, which the one-to-one
        // match guarantees.
        return new HybridEdgeCurrentOrderItemReturnsV1(snapshot.OrderStableSyncId, snapshot.Version, builder.MoveToImmutable());
    }

    /// <summary>
    /// True when both snapshots are the same order and each resulting item matches a previous item
    /// with the same id and quantity. Previous ids must be unique, while item versions may differ.
    /// </summary>
    private static bool HasSameItemIdentitiesAndQuantities(
        PosOpenOrderSnapshot previous,
        PosOpenOrderSnapshot resulting)
    {
        if (previous is null
            || resulting is null
            || !string.Equals(previous.OrderStableSyncId, resulting.OrderStableSyncId, StringComparison.Ordinal)
            || previous.Items.IsDefault
            || resulting.Items.IsDefault
            || previous.Items.Length != resulting.Items.Length)
        {
            return false;
        }

        var previousById = new Dictionary<string, PosOpenOrderItemSnapshot>(StringComparer.Ordinal);
        foreach (var item in previous.Items)
        {
            if (item is null || !previousById.TryAdd(item.OrderItemStableSyncId, item))
            {
                return false;
            }
        }

        foreach (var item in resulting.Items)
        {
            if (item is null
                || !previousById.TryGetValue(item.OrderItemStableSyncId, out var previousItem)
                || previousItem.Quantity != item.Quantity)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// For quantity 2, this accepts 0, 1.25 and 2, and rejects 2.001, -1 and 1.0005.
    /// </summary>
    private static bool IsValidReturnedQuantity(decimal returnedQuantity, decimal quantity)
    {
        return quantity >= 0m
            && returnedQuantity >= 0m
            && returnedQuantity <= quantity
            && HasThreeDecimalPlaces(returnedQuantity);
    }

    /// <summary>
    /// Decimal equality ignores trailing zeros, so 1.5000 passes, while 1.2345 rounds to 1.234 and
    /// fails.
    /// </summary>
    private static bool HasThreeDecimalPlaces(decimal value)
    {
        return decimal.Round(value, 3) == value;
    }

    /// <summary>
    /// Accepts only a non-empty GUID in hyphenated D form, written exactly as Guid formats it,
    /// which is lowercase. Uppercase, braces or null all fail.
    /// </summary>
    private static bool CanonicalId(string? value)
    {
        return Guid.TryParseExact(value, "D", out var guid)
            && guid != Guid.Empty
            && value == guid.ToString("D");
    }
}
