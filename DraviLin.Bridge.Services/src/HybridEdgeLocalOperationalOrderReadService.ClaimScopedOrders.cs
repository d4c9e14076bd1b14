/*
 * Overlays the orders kept in the local current-order store onto a composed operational order
 * list. It also finds which voucher payment types on a refunded order are bound to a gift-card
 * ledger policy. The overlay reads the store's retained keys, then reads rows for the composed and
 * retained ids together in one batch. It reconciles each composed order against its stored row and
 * appends views for stored rows that no composed order covered. When the store field is null, both
 * methods return early without reading anything.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalOperationalOrderConfiguration(int? BusinessId, string NodeId);

internal sealed record HybridEdgeLocalOperationalOrderNoteSnapshot(
    string Notes,
    string OrderStableSyncId,
    long Version)
{
    /// <summary>
    /// Replaces the record-generated ToString so the Notes text prints as [PROTECTED] and
    /// OrderStableSyncId is left out. Only Version shows its value.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeLocalOperationalOrderNoteSnapshot)} {{ Version = {Version}, Notes = [PROTECTED] }}";
}

internal sealed partial class HybridEdgeLocalOperationalOrderReadService
{
    internal async Task<HybridEdgeLocalOperationalOrderList> OverlayClaimScopedCurrentOrdersAsync(
        int businessId,
        string nodeId,
        HybridEdgeLocalOperationalOrderList composed,
        CancellationToken cancellationToken)
    {
        // With no store there is nothing to overlay, so the composed list is returned as the same
        // instance.
        if (_localCurrentOrders is null) { return composed; }
        var cataloguedIds = composed.Orders
            .Select(order => order.OrderStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        IReadOnlyList<LocalCurrentOrderKey> retained =
            await _localCurrentOrders.ReadOperationalOrderKeysAsync(
                businessId,
                nodeId,
                MaximumOrders,
                cancellationToken).ConfigureAwait(false);
        // Composed ids come first, so when the union exceeds MaximumOrders it is retained-only ids
        // that get cut. For example, composed A,B plus retained B,C gives A,B,C.
        string[] missingOrderIds = cataloguedIds
            .Concat(retained.Select(key => key.OrderStableSyncId))
            .Distinct(StringComparer.Ordinal)
            .Take(MaximumOrders)
            .ToArray();
        IReadOnlyList<LocalCurrentOrderReadResult> authoritativeRows =
            await _localCurrentOrders.ReadManyAsync(
                businessId,
                nodeId,
                missingOrderIds,
                cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if the batch read returns two rows with the same id.
        var authoritativeRowsById = authoritativeRows.ToDictionary(
            row => row.Key.OrderStableSyncId,
            StringComparer.Ordinal);

        var reconciledOrders = ImmutableArray.CreateBuilder<HybridEdgeLocalOperationalOrderView>();
        bool changed = false;
        foreach (HybridEdgeLocalOperationalOrderView order in composed.Orders)
        {
            HybridEdgeLocalOperationalOrderView reconciled = authoritativeRowsById.TryGetValue(
                    order.OrderStableSyncId,
                    out LocalCurrentOrderReadResult? authoritativeRow)
                ? ReconcileDurableLocalCurrentHead(
                    composed: order,
                    current: authoritativeRow)
                : order;
            // A composed order counts as changed only when reconciliation returns a different
            // instance than the one passed in.
            changed |= !ReferenceEquals(reconciled, order);
            reconciledOrders.Add(reconciled);
        }

        // Canonical ids already held by reconciled orders, used below so that appended rows never
        // repeat one.
        var existingCanonicalIds = reconciledOrders
            .Where(order => order.CanonicalOrderId is > 0)
            .Select(order => order.CanonicalOrderId!.Value)
            .ToHashSet();
        foreach (LocalCurrentOrderReadResult retainedRow in authoritativeRows)
        {
            // Skips rows whose id the composed list already covered, since they were reconciled
            // above. It also skips rows the store cannot turn into an operational projection.
            if (cataloguedIds.Contains(retainedRow.Key.OrderStableSyncId)
                || !LocalCurrentOrderStore.TryCreateOperationalReadProjection(
                    retainedRow,
                    out var projection)
                || projection is null)
            {
                continue;
            }
            // A positive canonical id is kept only if no earlier order holds it, because
            // HashSet.Add returns false for a duplicate. For example, if composed order A has 7, a
            // retained row C that also has 7 gets null.
            int? canonicalOrderId = retainedRow.DisplayIdentity?.CanonicalOrderId is > 0 &&
                existingCanonicalIds.Add(retainedRow.DisplayIdentity.CanonicalOrderId)
                ? retainedRow.DisplayIdentity.CanonicalOrderId
                : null;
            reconciledOrders.Add(RetainedRowView(retainedRow, projection, canonicalOrderId));
            changed = true;
        }
        // Builds a new list only when some order was reconciled into a new instance or a retained
        // row was appended. Otherwise the composed instance is returned as is.
        return changed
            ? new HybridEdgeLocalOperationalOrderList(
                composed.BusinessId,
                composed.NodeId,
                reconciledOrders.ToImmutable())
            : composed;
    }

    /// <summary>The view of a stored current row that no local chain composed.</summary>
    private static HybridEdgeLocalOperationalOrderView RetainedRowView(
        LocalCurrentOrderReadResult retainedRow,
        PosOpenOrderSnapshot projection,
        int? canonicalOrderId) =>
        new(
            orderStableSyncId: projection.OrderStableSyncId,
            canonicalOrderId: canonicalOrderId,
            aggregateVersion: projection.Version,
            snapshot: projection,
            orderNoteDelta: null!,
            localOperational: null,
            hasUnprojectedDeltas: false,
            operationalPredecessor: retainedRow.OperationalPredecessor)
        {
            OrderNumber = retainedRow.LocalOrderNumber ?? retainedRow.DisplayIdentity?.OrderNumber,
            Daily = retainedRow.Daily,
            Platform = retainedRow.DisplayIdentity?.Platform,
            CreatedAtUtc = retainedRow.DisplayIdentity?.CreatedAtUtc,
        };

    /// <summary>
    /// Returns the distinct ids of voucher payment types on the order whose current policy requires
    /// a gift-card value ledger. Policies are read one at a time, once per distinct id.
    /// </summary>
    private async Task<IReadOnlySet<string>> PaymentPoliciesAreCompleteAsync(
        int businessId,
        string nodeId,
        LocalCurrentOrderReadResult current,
        CancellationToken cancellationToken)
    {
        var enforcedPaymentTypeIds = new HashSet<string>(StringComparer.Ordinal);
        // The set stays empty when there is no store, when the refund ledger is empty or default,
        // or when the payment ledger is default.
        if (_localCurrentOrders is null ||
            current.RefundLedger.IsDefaultOrEmpty ||
            current.PaymentLedger.IsDefault)
        {
            return enforcedPaymentTypeIds;
        }
        foreach (string paymentTypeId in current.PaymentLedger
            .Where(payment =>
                payment.TenderCategory == nameof(PosPaymentTenderCategory.Voucher) &&
                payment.PaymentTypeStableSyncId is not null)
            .Select(payment => payment.PaymentTypeStableSyncId!)
            .Distinct(StringComparer.Ordinal))
        {
            LocalCurrentOrderPaymentPolicyReadResult policy =
                await _localCurrentOrders.ReadPaymentPolicyAsync(
                    businessId,
                    nodeId,
                    paymentTypeId,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            // A policy with no current entry does not add its id.
            if (policy.Current?.PaymentTypePolicy.RequiredValueLedgerKind ==
                PosPaymentValueLedgerKind.GiftCard)
            {
                enforcedPaymentTypeIds.Add(paymentTypeId);
            }
        }
        return enforcedPaymentTypeIds;
    }
}
