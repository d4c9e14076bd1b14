using System.Collections.Immutable;

namespace DraviLin.PosKernel.Customers;

/// <summary>
/// Pure policy that decides which open account charges a customer's remaining
/// debt still covers. <see cref="Plan"/> works on order charges and
/// <see cref="PlanByKey"/> on charges identified by a caller-supplied key.
/// </summary>
public static class PosCustomerCollectionSettlementPlanner
{
    /// <summary>
    /// Clamped to [0, max(0, charge)], so overpayment gives 0; charge 100, payments 30 gives 70,
    /// payments 130 gives 0.
    /// </summary>
    public static decimal OpenChargeRemaining(decimal chargeAmount, decimal ownAccountPayments) =>
        Math.Clamp(
            chargeAmount - ownAccountPayments,
            0m,
            Math.Max(0m, chargeAmount));

    public const string SettledOrderPaymentRefusal =
        "Bu siparişin cari borcu müşteri sayfasındaki tahsilatla kapandı; ödeme alınmadı. " +
        "Müşteriden yeniden para almayın; gerekirse müşteri sayfasındaki hesap hareketlerine bakın.";

    /// <summary>
    /// True only when the charge reads paid yet its own account payments leave more than half a
    /// cent open.
    /// </summary>
    public static bool IsOrderSettledByCollection(decimal chargeAmount, bool chargeReadsPaid, decimal ownAccountPayments) =>
        chargeReadsPaid &&
        OpenChargeRemaining(chargeAmount, ownAccountPayments) > 0.005m;

    /// <summary>
    /// With no payment history, the full amount due counts as open, so any due above 0.005
    /// qualifies.
    /// </summary>
    public static bool IsOrderSettledByCollection(
        bool? hasOpenAccountCharge,
        bool hasLiveAccountCharge,
        bool hasOrderPaymentHistory,
        decimal amountDue)
    {
        // Nullable owns the unknown case.
        // Exact false is not accepted as equivalent to an older migrated NULL.
        return hasOpenAccountCharge == false &&
               hasLiveAccountCharge &&
               !hasOrderPaymentHistory &&
               IsOrderSettledByCollection(amountDue, true, 0m);
    }

    public static PosCustomerCollectionSettlementPlan Plan(
        decimal customerDebt,
        IReadOnlyCollection<PosCustomerAccountOpenCharge> openCharges)
    {
        ArgumentNullException.ThrowIfNull(openCharges);
        if (openCharges.Count == 0)
        {
            return PosCustomerCollectionSettlementPlan.None;
        }

        // Order charges reuse the charge id as both key and tie-break.
        var (settledOrderIds, partialOrderId, partialRemaining) = PlanCore(
            customerDebt,
            openCharges.Select(charge => (charge.ChargeId, charge.CreatedAtUtc, (long)charge.ChargeId, charge.Remaining)));

        // The key is reported only alongside a remaining amount, so a default id never reads as a
        // real partial order.
        int? partialOrderIdBoxed = partialRemaining is null ? null : partialOrderId;
        return new PosCustomerCollectionSettlementPlan(settledOrderIds.ToImmutableArray(), partialOrderIdBoxed, partialRemaining);
    }

    public static PosCustomerCollectionSettlementKeyedPlan PlanByKey(
        decimal customerDebt,
        IReadOnlyCollection<PosCustomerAccountOpenChargeByKey> openCharges)
    {
        ArgumentNullException.ThrowIfNull(openCharges);
        if (openCharges.Count == 0)
        {
            return PosCustomerCollectionSettlementKeyedPlan.None;
        }

        var (settledKeys, partialKey, partialRemaining) = PlanCore(
            customerDebt,
            openCharges.Select(charge => (charge.Key, charge.CreatedAtUtc, charge.TieBreak, charge.Remaining)));

        return new PosCustomerCollectionSettlementKeyedPlan(settledKeys.ToImmutableArray(), partialKey, partialRemaining);
    }

    /// <summary>
    /// Walks newest-first (CreatedAt desc, TieBreak desc). The remaining customer debt is
    /// attributed to the newest charges first: each charge it fully covers stays open, the
    /// charge in which the debt runs out is partially paid (its remaining becomes the leftover
    /// debt), and every older charge, as well as any charge with nothing remaining, is settled.
    /// Settled keys are returned oldest-first.
    /// </summary>
    private static (List<TKey> SettledKeys, TKey PartialKey, decimal? PartialRemaining) PlanCore<TKey>(
        decimal customerDebt,
        IEnumerable<(TKey Key, DateTime CreatedAt, long TieBreak, decimal Remaining)> openCharges)
    {
        // Ascending sort; the loop below then walks it from the end, newest first.
        var ordered = openCharges
            .OrderBy(charge => charge.CreatedAt)
            .ThenBy(charge => charge.TieBreak)
            .ToArray();
        // Negative debt covers nothing, so every charge ends up settled.
        var runningDebt = Math.Max(0m, customerDebt);
        var settled = new List<TKey>();
        // Only ever assigned on the partially paid charge, where the debt runs out.
        TKey partialKey = default!;
        decimal? partialRemaining = null;

        for (var index = ordered.Length - 1; index >= 0; index--)
        {
            var charge = ordered[index];
            // Negative remainders count as zero and are always settled.
            var amount = Math.Max(0m, charge.Remaining);
            // A charge the debt fully covers stays open and consumes that much debt. Debt 150 over
            // newest 100 then 80: first stays open, second is partial with 50.
            if (amount > 0m && runningDebt >= amount)
            {
                runningDebt -= amount;
            }
            else if (amount > 0m && runningDebt > 0m)
            {
                // Debt ends strictly inside this charge -> partially paid.
                partialKey = charge.Key;
                // The leftover debt becomes this charge's new remaining amount.
                partialRemaining = runningDebt;
                runningDebt = 0m;
            }
            else
            {
                // Reached once debt is used up or the charge has nothing remaining; all older
                // charges land here.
                settled.Add(charge.Key);
            }
        }

        // Collected newest-first; reversed so callers get oldest-first.
        settled.Reverse();
        return (settled, partialRemaining is null ? default! : partialKey, partialRemaining);
    }
}
