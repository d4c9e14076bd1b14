/*
 * Reconciles a POS refund overlay with an order history batch from the historical domain API
 * source. The two TryUseMaterialized overloads confirm that a completed local refund fact already
 * records the same refund as one historical ledger entry, and then drop that entry so the refund
 * is not counted twice. TryBind instead takes a bare historical refund and fills in its payment
 * allocation and item returns from the overlay. Every method sets bound to the unchanged history
 * first and returns false on any mismatch, so callers can read bound either way. Ids made here
 * come from SHA-256, so rerunning a bind produces the same ids.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace DraviLin.Bridge.Services;

/// <summary>
/// TryUseMaterialized and TryBind read only the first three fields. PersistentRefundId is matched
/// against ledger HistoricalIdentity, SourceOperationId against the overlay's OperationId, and
/// OriginalPaymentSourceOperationId against the overlay's payment source.
/// </summary>
internal sealed record LocalCurrentOrderHistoricalRefundBinding(
    string PersistentRefundId,
    string SourceOperationId,
    string OriginalPaymentSourceOperationId,
    string? IdempotencyKey = null,
    string? OriginalPaymentHistoricalIdentity = null,
    bool AdmittedByCurrentBounded = false);

internal static class HybridEdgeLocalCurrentRefundOverlayBinderV1
{
    /// <summary>
    /// Handles the single-payment overlay: the local fact must be a payment refund with exactly one
    /// allocation covering the whole amount and no item returns.
    /// </summary>
    internal static bool TryUseMaterialized(
        LocalCurrentOrderHistoryBatch history,
        LocalCurrentOrderHistoricalRefundBinding binding,
        HybridEdgePosPaymentRefundOverlayV1 overlay,
        LocalCurrentOrderRefundLedgerFact local,
        out LocalCurrentOrderHistoryBatch bound)
    {
        // Assigned before any return, so a failed check hands back the input batch untouched.
        bound = history;
        // The history revision may be newer than the overlay's result but never older. The local
        // fact must be a completed local operation whose result hash, amount, currency and payment
        // source all equal the overlay's.
        if (!string.Equals(history.SourceKind,"historical-api-domain-v1",StringComparison.Ordinal) || history.Snapshot is null
            || !string.Equals(history.Key.OrderStableSyncId,overlay.OrderStableSyncId,StringComparison.Ordinal)
            || history.LogicalCanonicalRevision < overlay.ResultingVersion
            || !string.Equals(binding.SourceOperationId,overlay.OperationId,StringComparison.Ordinal)
            || !string.Equals(binding.OriginalPaymentSourceOperationId,overlay.PaymentSourceOperationId,StringComparison.Ordinal)
            || !string.Equals(local.SourceKind,"local-operation",StringComparison.Ordinal)
            || !string.Equals(local.SourceOperationId,overlay.OperationId,StringComparison.Ordinal)
            || !string.Equals(local.ResultSha256,overlay.KernelResultSha256,StringComparison.Ordinal)
            || !string.Equals(local.PaymentSourceOperationId,overlay.PaymentSourceOperationId,StringComparison.Ordinal)
            || local.Amount!=overlay.RefundAmount || !string.Equals(local.CurrencyCode,overlay.CurrencyCode,StringComparison.Ordinal)
            || !string.Equals(local.Status,"Completed",StringComparison.Ordinal)
            || local.RefundKind!=LocalCurrentOrderRefundKind.Payment
            || local.PaymentAllocations.IsDefaultOrEmpty || local.PaymentAllocations.Length!=1
            || local.PaymentAllocations[0].AllocatedAmount!=overlay.RefundAmount
            || !local.ItemReturns.IsDefaultOrEmpty)
        {
            return false;
        }

        // Every match is collected, so a duplicated historical identity fails the length check
        // instead of binding an arbitrary entry.
        var matches=history.RefundLedger.Where(value=>string.Equals(value.HistoricalIdentity,binding.PersistentRefundId,StringComparison.Ordinal)).ToArray();
        // The historical entry must not be attributed to an operation yet and must agree on
        // amount, currency and status. Order status is compared only when the history revision
        // equals the overlay's result: with ResultingVersion 5, revision 5 must match, while
        // revision 6 skips the check because later changes may have moved the status.
        if(matches.Length!=1||matches[0].SourceOperationId!=null||!string.Equals(matches[0].SourceKind,history.SourceKind,StringComparison.Ordinal)||matches[0].Amount!=local.Amount
            || !string.Equals(matches[0].CurrencyCode,local.CurrencyCode,StringComparison.Ordinal)
            || !string.Equals(matches[0].Status,"Completed",StringComparison.Ordinal)
            || (history.LogicalCanonicalRevision==overlay.ResultingVersion
                && (history.Snapshot.Status!=overlay.ResultingOrderStatus)))
        {
            return false;
        }

        // Removes the historical duplicate, leaving the local fact as the refund's only ledger
        // record.
        bound=history with{RefundLedger=history.RefundLedger.Where(value=>!string.Equals(value.HistoricalIdentity,binding.PersistentRefundId,StringComparison.Ordinal)).ToImmutableArray()};
        return true;
    }

    /// <summary>
    /// Handles the multi-tender overlay, which can also carry item returns.
    /// </summary>
    internal static bool TryUseMaterialized(
        LocalCurrentOrderHistoryBatch history,
        LocalCurrentOrderHistoricalRefundBinding binding,
        HybridEdgePosOrderRefundOverlayV2 overlay,
        LocalCurrentOrderRefundLedgerFact local,
        out LocalCurrentOrderHistoryBatch bound)
    {
        bound = history;
        // Zero-amount tender lines are ignored when counting. With tenders of 30, 0 and 20, the
        // local fact needs exactly two allocations summing to 50. The binding's original payment
        // only has to appear somewhere among the tenders.
        if (!string.Equals(history.SourceKind,"historical-api-domain-v1",StringComparison.Ordinal)
            || history.Snapshot is not LocalCurrentOrderSnapshot current
            || !string.Equals(history.Key.OrderStableSyncId,overlay.OrderStableSyncId,StringComparison.Ordinal)
            || history.LogicalCanonicalRevision < overlay.ResultingVersion
            || !string.Equals(binding.SourceOperationId,overlay.OperationId,StringComparison.Ordinal)
            || !string.Equals(local.SourceKind,"local-operation",StringComparison.Ordinal)
            || !string.Equals(local.SourceOperationId,overlay.OperationId,StringComparison.Ordinal)
            || !string.Equals(local.ResultSha256,overlay.KernelResultSha256,StringComparison.Ordinal)
            || local.Amount!=overlay.RefundAmount || !string.Equals(local.CurrencyCode,overlay.CurrencyCode,StringComparison.Ordinal)
            || !string.Equals(local.Status,"Completed",StringComparison.Ordinal)
            || local.PaymentAllocations.IsDefaultOrEmpty
            || local.PaymentAllocations.Sum(value=>value.AllocatedAmount)!=overlay.RefundAmount
            || local.PaymentAllocations.Length!=overlay.TenderAllocations.Count(value=>value.AllocationAmount>0m)
            || !overlay.TenderAllocations.Any(value=>string.Equals(value.PaymentSourceOperationId,binding.OriginalPaymentSourceOperationId,StringComparison.Ordinal)))
        {
            return false;
        }

        // Each positive tender needs exactly one local allocation of the same amount whose payment
        // resolves to that tender's source operation, directly or through an alias.
        foreach(var tender in overlay.TenderAllocations.Where(value=>value.AllocationAmount>0m))
        {
            if(local.PaymentAllocations.Count(value=>MatchesPaymentSource(history,value.PaymentStableSyncId,tender.PaymentSourceOperationId)
                && value.AllocatedAmount==tender.AllocationAmount)!=1)
            {
                return false;
            }
        }

        var matches=history.RefundLedger.Where(value=>string.Equals(value.HistoricalIdentity,binding.PersistentRefundId,StringComparison.Ordinal)).ToArray();
        // Same entry checks as the single-payment overload, but at an equal revision the amount
        // due must also match the overlay's result.
        if(matches.Length!=1||matches[0].SourceOperationId!=null||!string.Equals(matches[0].SourceKind,history.SourceKind,StringComparison.Ordinal)||matches[0].Amount!=local.Amount
            || !string.Equals(matches[0].CurrencyCode,local.CurrencyCode,StringComparison.Ordinal)
            || !string.Equals(matches[0].Status,"Completed",StringComparison.Ordinal)
            || (history.LogicalCanonicalRevision==overlay.ResultingVersion
                && (current.AmountDue!=overlay.ResultingAmountDue
                    || !string.Equals(current.Status,overlay.ResultingOrderStatus,StringComparison.Ordinal))))
        {
            return false;
        }

        // A default ImmutableArray throws when its Length is read, so a default is treated as no
        // returns.
        var localReturns=local.ItemReturns.IsDefault?ImmutableArray<LocalCurrentOrderItemReturnFact>.Empty:local.ItemReturns;
        if(localReturns.Length!=overlay.ItemReturns.Length)
        {
            return false;
        }

        foreach(var line in overlay.ItemReturns)
        {
            // Each overlay line needs exactly one local return with the same item and quantity.
            // The current snapshot must already show at least that quantity returned; a null
            // returned quantity makes the lifted comparison false, so it fails.
            if(localReturns.Count(value=>string.Equals(value.OrderItemStableSyncId,line.OrderItemStableSyncId,StringComparison.Ordinal)
                    && value.ReturnedQuantity==line.Quantity)!=1
                || !current.Items.Any(value=>string.Equals(value.OrderItemStableSyncId,line.OrderItemStableSyncId,StringComparison.Ordinal)
                    && value.ReturnedQuantity>=line.Quantity))
            {
                return false;
            }
        }

        bound=history with{RefundLedger=history.RefundLedger.Where(value=>!string.Equals(value.HistoricalIdentity,binding.PersistentRefundId,StringComparison.Ordinal)).ToImmutableArray()};
        return true;
    }

    /// <summary>
    /// Only applies when the overlay is exactly one version step past its previous version, selects
    /// "items" or "full", carries item returns and a single tender, and both ledgers hold entries.
    /// </summary>
    internal static bool TryBind(
        LocalCurrentOrderHistoryBatch history,
        LocalCurrentOrderHistoricalRefundBinding binding,
        HybridEdgePosOrderRefundOverlayV2 overlay,
        out LocalCurrentOrderHistoryBatch bound)
    {
        bound = history;
        // PreviousVersion 4 requires ResultingVersion 5. The history revision must have reached at
        // least 5.
        if (string.Equals(history.SourceKind, "historical-api-domain-v1", StringComparison.Ordinal)
            && history.Snapshot is LocalCurrentOrderSnapshot current
            && string.Equals(history.Key.OrderStableSyncId, overlay.OrderStableSyncId, StringComparison.Ordinal)
            && string.Equals(binding.SourceOperationId, overlay.OperationId, StringComparison.Ordinal)
            && history.LogicalCanonicalRevision >= overlay.ResultingVersion
            && overlay.PreviousVersion > 0L
            && overlay.ResultingVersion == overlay.PreviousVersion + 1L
            && !((overlay.SelectionKind is not ("items" or "full"))
                || !string.Equals(current.CurrencyCode, overlay.CurrencyCode, StringComparison.Ordinal)
                || overlay.ItemReturns.IsDefaultOrEmpty
                || overlay.TenderAllocations.Length != 1
                || history.RefundLedger.IsDefaultOrEmpty
                || history.PaymentLedger.IsDefaultOrEmpty))
        {
            // Two results are enough to tell a unique match from a duplicated one.
            var candidateRefunds = history.RefundLedger.Where(value => string.Equals(value.HistoricalIdentity, binding.PersistentRefundId, StringComparison.Ordinal)).Take(2).ToArray();
            if (candidateRefunds.Length != 1)
            {
                return false;
            }

            var refund = candidateRefunds[0];
            var tender = overlay.TenderAllocations[0];
            // SingleOrDefault throws if more than one payment carries the refund's payment
            // identity.
            var originalPayment = history.PaymentLedger.SingleOrDefault(value => string.Equals(value.HistoricalIdentity, refund.PaymentHistoricalIdentity, StringComparison.Ordinal));
            // The refund must be a completed, positive historical refund equal to the overlay
            // amount and not yet enriched: no operation id, default item and allocation arrays.
            // The original payment must cover it. The single tender must equal its amount and
            // currency and point at the binding's payment. Because && binds tighter than ||, the
            // last clause applies only at an equal revision.
            if (originalPayment is null || refund.SourceOperationId is not null || !refund.ItemReturns.IsDefault || !refund.PaymentAllocations.IsDefault
                || refund.RefundKind != LocalCurrentOrderRefundKind.Historical
                || !string.Equals(refund.Status, "Completed", StringComparison.Ordinal)
                || refund.Amount <= 0m || refund.Amount != overlay.RefundAmount
                || !string.Equals(refund.CurrencyCode, overlay.CurrencyCode, StringComparison.Ordinal)
                || originalPayment.Amount < refund.Amount || tender.AllocationAmount != refund.Amount
                || !string.Equals(tender.CurrencyCode, refund.CurrencyCode, StringComparison.Ordinal)
                || !string.Equals(tender.PaymentSourceOperationId, binding.OriginalPaymentSourceOperationId, StringComparison.Ordinal)
                || history.LogicalCanonicalRevision == overlay.ResultingVersion
                    && (current.AmountDue != overlay.ResultingAmountDue
                        || !string.Equals(current.Status, overlay.ResultingOrderStatus, StringComparison.Ordinal)))
            {
                return false;
            }

            // ToDictionary throws if the snapshot repeats an item id.
            var items = current.Items.ToDictionary(item=>item.OrderItemStableSyncId,StringComparer.Ordinal);
            var seen=new HashSet<string>(StringComparer.Ordinal);
            // Capacity equals the line count and every accepted line adds one entry, which
            // MoveToImmutable requires.
            var returns=ImmutableArray.CreateBuilder<LocalCurrentOrderItemReturnFact>(overlay.ItemReturns.Length);
            decimal itemTotal = 0m;
            foreach(var line in overlay.ItemReturns)
            {
                // The modulo test rejects a return whose prorated price is not exact. TotalPrice
                // 10 over Quantity 3 returning 1 leaves 10 % 3 = 1 and fails; returning 3 gives 30
                // % 3 = 0.
                if(!seen.Add(line.OrderItemStableSyncId)||!items.TryGetValue(line.OrderItemStableSyncId,out var currentItem)
                    || line.Quantity<=0m||line.Quantity>currentItem.Quantity||line.Quantity>(currentItem.ReturnedQuantity ?? 0m)
                    || currentItem.Quantity<=0m || line.ExpectedItemVersion <= 0L
                    || (currentItem.TotalPrice * line.Quantity) % currentItem.Quantity != 0m)
                {
                    return false;
                }

                // The prorated share of the line total: TotalPrice 12, Quantity 4, returning 1
                // adds 3.
                itemTotal+=currentItem.TotalPrice*line.Quantity/currentItem.Quantity;
                // Ids are derived from the refund identity and item id, so binding the same refund
                // again yields identical ids.
                returns.Add(new LocalCurrentOrderItemReturnFact(
                    StableId("refund-item-return",refund.HistoricalIdentity,line.OrderItemStableSyncId),
                    refund.RefundStableSyncId,line.OrderItemStableSyncId,line.Quantity,refund.OccurredAtUtc,refund.SourceKind,
                    null,StableId("historical-refund-item",refund.HistoricalIdentity,line.OrderItemStableSyncId),null));
            }

            // Item shares must add up exactly to the refund, for example 3 and 7 for a refund of
            // 10; otherwise nothing is bound.
            if (itemTotal != refund.Amount)
            {
                return false;
            }

            // The whole refund amount is allocated to the original payment's stable sync id.
            var enriched=refund with
            {
                PaymentAllocations=ImmutableArray.Create(new LocalCurrentOrderRefundPaymentAllocationFact(
                    StableId("refund-payment",refund.HistoricalIdentity,originalPayment.HistoricalIdentity),
                    refund.RefundStableSyncId,originalPayment.PaymentStableSyncId,refund.Amount,refund.OccurredAtUtc,refund.SourceKind,
                    null,StableId("historical-refund-payment",refund.HistoricalIdentity,originalPayment.HistoricalIdentity),null)),
                ItemReturns=returns.MoveToImmutable()
            };
            // The entry is swapped by reference, so only that instance is replaced and ledger
            // order is kept.
            bound=history with{RefundLedger=ImmutableArray.ToImmutableArray(history.RefundLedger.Select(value=>ReferenceEquals(value,refund)?enriched:value))};
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts a payment id equal to the source operation id, or one linked to it through exactly
    /// one canonical alias.
    /// </summary>
    private static bool MatchesPaymentSource(
        LocalCurrentOrderHistoryBatch history,
        string paymentStableSyncId,
        string sourceOperationId)
    {
        if (string.Equals(paymentStableSyncId, sourceOperationId, StringComparison.Ordinal))
        {
            return true;
        }

        if (history.CanonicalPaymentAliases.IsDefaultOrEmpty || history.PaymentLedger.IsDefaultOrEmpty)
        {
            return false;
        }

        // An alias counts only if it is the sole alias for the source operation.
        var aliases = history.CanonicalPaymentAliases
            .Where(value => string.Equals(value.SourceOperationId, sourceOperationId, StringComparison.Ordinal))
            .Take(2).ToArray();
        // The alias must then match exactly one payment with the given stable sync id.
        return aliases.Length == 1 && history.PaymentLedger.Count(payment =>
            string.Equals(payment.PaymentStableSyncId, paymentStableSyncId, StringComparison.Ordinal)
            && LocalCurrentOrderStore.MatchesCanonicalPaymentAlias(payment, aliases[0])) == 1;
    }

    /// <summary>
    /// Returns the kind, a colon and 64 lowercase hex characters of the SHA-256 of
    /// "kind:parent:child" in UTF-8.
    /// </summary>
    private static string StableId(string kind,string parent,string child)
    {
        var value=System.Text.Encoding.UTF8.GetBytes($"{kind}:{parent}:{child}");
        var hash=System.Security.Cryptography.SHA256.HashData(value);
        return kind+":"+Convert.ToHexString(hash).ToLowerInvariant();
    }
}
