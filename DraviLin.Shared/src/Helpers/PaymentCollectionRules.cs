/*
 * Classifies payment rows as collecting tenders, open-order refunds, reversed tenders, campaign
 * discounts or general payment activity, and uses those classes to compute rounded order totals
 * and check whether an order's payments were returned. The in-memory predicates have IQueryable
 * counterparts that repeat the same rules with upper-cased string comparisons, so the filters can
 * be translated to SQL. GetOperationalCollectedTotal depends on GetCapturedAmounts to cap each
 * tender, and the two order checks combine several predicates with the order's Refunds list. Every
 * member is static and keeps no state between calls.
 */
using System.Linq.Expressions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.Models;

namespace DraviLin.Shared.Helpers;

/// <summary>
/// Canonical payment classification used by sales, reporting, refunds, and the
/// cash drawer snapshot.This type must not perform I/O or depend on UI state.
/// </summary>
public static class PaymentCollectionRules
{
    /// <summary>
    /// IsOpenOrderPaymentRefund requires the transaction id to start with this prefix, the original
    /// payment id and a dash; for original id 42 that is "REFUND-OPEN-42-".
    /// </summary>
    public const string OpenOrderRefundTransactionPrefix = "REFUND-OPEN-";
    /// <summary>
    /// Matched ignoring case in memory; the query filters upper-case the column and compare it with
    /// this constant, which only works because the constant is already uppercase.
    /// </summary>
    public const string CampaignDiscountTransactionPrefix = "CAMP-";
    /// <summary>
    /// The mixed-case forms fill NonCollectingStatuses, and the upper-case forms are compared
    /// against Status.ToUpper() in the query filters.
    /// </summary>
    public const string FailedStatus = "Failed";
    public const string FailedStatusUpper = "FAILED";
    public const string PendingStatus = "Pending";
    public const string PendingStatusUpper = "PENDING";
    public const string CancelledStatus = "Cancelled";
    public const string CancelledStatusUpper = "CANCELLED";

    /// <summary>
    /// The ignore-case comparer makes "failed", "Failed" and "FAILED" all non-collecting.
    /// </summary>
    private static readonly HashSet<string> NonCollectingStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        FailedStatus,
        PendingStatus,
        CancelledStatus,
    };

    /// <summary>
    /// Recognizes the explicit refund created from the open order payment panel.
    /// Refund status/activity is a projection and must not be the sole authority.
    /// </summary>
    public static bool IsOpenOrderPaymentRefund(DraviLin.Shared.Models.Payment payment)
    {
        // The trailing dash stops id 4 from matching "REFUND-OPEN-42-…", because id 4 needs the
        // prefix "REFUND-OPEN-4-". A null TransactionId, a missing original id, or neither
        // RefundId nor Refund set all yield false.
        return payment.Amount < 0m
            && IsExternalPaymentActivity(payment)
            && payment.OriginalPaymentId is > 0
            && (payment.RefundId is > 0 || payment.Refund is not null)
            && (payment.TransactionId?.StartsWith(
                OpenOrderRefundTransactionPrefix + payment.OriginalPaymentId + "-",
                StringComparison.Ordinal)
                ?? false);
    }

    /// <summary>
    /// Operational tender preserves the legacy/open-order return contract:
    /// tender subtotal plus linked open-order refunds, floored at zero.
    /// </summary>
    public static decimal GetOperationalTenderTotal(IEnumerable<DraviLin.Shared.Models.Payment> payments)
    {
        // Materialized once because the payments are filtered twice below.
        DraviLin.Shared.Models.Payment[] values = payments.ToArray();
        decimal tenderSubtotal = values
            .Where(IsCollectingTenderPayment)
            .Sum(static payment => payment.Amount);
        // Refund amounts are negative, so adding them subtracts. For example, tenders 50 and 20
        // with a -20 refund give 50.
        decimal openOrderRefundSubtotal = values
            .Where(IsOpenOrderPaymentRefund)
            .Sum(static payment => payment.Amount);
        // If refunds exceed tenders the result is clamped to 0 rather than going negative.
        return decimal.Round(
            Math.Max(0m, tenderSubtotal + openOrderRefundSubtotal),
            2,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Tender collected up to the current collectible amount and never below zero.
    /// </summary>
    public static decimal GetOperationalCollectedTotal(
        IEnumerable<DraviLin.Shared.Models.Payment> payments,
        decimal collectibleAmount)
    {
        DraviLin.Shared.Models.Payment[] values = payments.ToArray();
        // Every collecting tender also passes the positive-payment filter in GetCapturedAmounts,
        // so the indexer below always finds a key. The same array instances are passed because
        // that dictionary compares by reference.
        IReadOnlyDictionary<DraviLin.Shared.Models.Payment, decimal> captured = GetCapturedAmounts(values, collectibleAmount);
        decimal tenderSubtotal = values
            .Where(IsCollectingTenderPayment)
            .Sum(payment => captured[payment]);
        decimal openOrderRefundSubtotal = values
            .Where(IsOpenOrderPaymentRefund)
            .Sum(static payment => payment.Amount);
        return decimal.Round(
            Math.Max(0m, tenderSubtotal + openOrderRefundSubtotal),
            2,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Chronologically nets refunds before removing the earlier source capture.
    /// Reopening remains possible only while this calculation reaches zero.
    /// </summary>
    public static IReadOnlyDictionary<DraviLin.Shared.Models.Payment, decimal> GetCapturedAmounts(
        IReadOnlyCollection<DraviLin.Shared.Models.Payment> payments,
        decimal collectibleAmount)
    {
        // A negative collectible amount is treated as zero.
        decimal collectible = Math.Max(0m, collectibleAmount);
        // Reference equality keeps two distinct payment objects as separate entries even if they
        // compare equal by value.
        var captured = new Dictionary<DraviLin.Shared.Models.Payment, decimal>(ReferenceEqualityComparer.Instance);
        // This includes every effective negative row, not only open-order refunds, and stores each
        // refund as a positive amount with its timestamp.
        var refunds = payments
            .Where(payment => payment.Amount < 0m
                && !payment.IsReversed
                && !IsNonCollectingStatus(payment.Status)
                && !IsCampaignDiscountPayment(payment))
            .Select(payment => (At: PaymentTimestamp(payment), Amount: -payment.Amount))
            .ToArray();
        // Reversed positives are kept here so later captures can see what they held before their
        // reversal. Ordering by Id after timestamp makes ties deterministic.
        IOrderedEnumerable<DraviLin.Shared.Models.Payment> positives = payments
            .Where(payment => payment.Amount > 0m
                && !IsNonCollectingStatus(payment.Status)
                && !IsCampaignDiscountPayment(payment))
            .OrderBy(PaymentTimestamp)
            .ThenBy(static payment => payment.Id);
        foreach (DraviLin.Shared.Models.Payment positive in positives)
        {
            decimal gross;
            // With no allocation list, the full amount counts as captured.
            if (positive.PaymentItems is null)
            {
                gross = positive.Amount;
            }
            else if (positive.PaymentItems is { Count: > 0 } allocations)
            {
                // If any allocation is zero or negative, the items are ignored and the full amount
                // is used. Otherwise the capture is the smaller of the amount and the item sum.
                gross = allocations.All(static item => item.TotalAmount > 0m)
                    ? Math.Min(positive.Amount, allocations.Sum(static item => item.TotalAmount))
                    : positive.Amount;
            }
            else
            {
                // With an empty allocation list, the payment only fills what remains of the
                // collectible amount after earlier captures net of refunds.
                DateTime at = PaymentTimestamp(positive);
                // Earlier captures count unless they were reversed before this payment. A reversed
                // row with no ReversedAt still counts.
                decimal available = captured
                    .Where(entry => !entry.Key.IsReversed
                        || (entry.Key.ReversedAt ?? DateTime.MaxValue) > at)
                    .Sum(static entry => entry.Value);
                decimal appliedRefunds = refunds.Where(refund => refund.At <= at).Sum(static refund => refund.Amount);
                // Example: collectible 100, an earlier capture of 80 and a refund of 30 before
                // this 60 payment leave 100 - (80 - 30) = 50, so 50 is captured. A first payment
                // of this kind gets min(amount, collectible).
                gross = Math.Min(positive.Amount, Math.Max(0m, collectible - Math.Max(0m, available - appliedRefunds)));
            }
            captured[positive] = decimal.Round(gross, 2, MidpointRounding.AwayFromZero);
        }
        return captured;
    }

    /// <summary>
    /// An unset PaymentDate (default DateTime) falls back to CreatedAt.
    /// </summary>
    private static DateTime PaymentTimestamp(DraviLin.Shared.Models.Payment payment)
        => payment.PaymentDate == default ? payment.CreatedAt : payment.PaymentDate;

    public static bool HasFullyReturnedOpenOrderPayments(DraviLin.Shared.Models.Order order)
    {
        // The order must be open, not prepaid, show nothing paid, still owe its full final amount,
        // have no change, and have at least one payment.
        if (!PaymentRefundOpenOrderTransitionV1.IsOpenStatus(order.Status)
            || order.IsPrePaid
            || (order.AmountPaid != 0m)
            || order.AmountDue != order.FinalAmount
            || (order.ChangeAmount ?? 0m) != 0m
            || order.Payments.Count == 0)
        {
            return false;
        }
        DraviLin.Shared.Models.Payment[] captures = order.Payments.Where(IsCollectingTenderPayment).ToArray();
        DraviLin.Shared.Models.Payment[] returns = order.Payments.Where(IsOpenOrderPaymentRefund).ToArray();
        // Every payment must belong to this business and order and be a live capture, an
        // open-order return or a reversed capture. Each return must point to a live capture in the
        // order.
        return order.Payments.All(payment => payment.BusinessId == order.BusinessId
                && payment.OrderId == order.Id
                && (IsCollectingTenderPayment(payment)
                    || IsOpenOrderPaymentRefund(payment)
                    || IsReversedTenderPayment(payment)))
            && returns.All(payment => captures.Any(source => source.Id == payment.OriginalPaymentId))
            && captures.All(source => source.Amount == -returns
                .Where(payment => payment.OriginalPaymentId == source.Id)
                .Sum(payment => payment.Amount))
            && order.Refunds.Count == returns.Length
            && order.Refunds.All(refund => refund.BusinessId == order.BusinessId
                && refund.OrderId == order.Id
                && refund.Status == "Completed"
                && string.IsNullOrWhiteSpace(refund.RefundedItemIds)
                && returns.Count(payment => payment.RefundId == refund.Id
                    && payment.OriginalPaymentId == refund.PaymentId
                    && payment.Amount == -refund.RefundAmount) == 1);
    }

    /// <summary>
    /// Uses the same pairing rules as HasFullyReturnedOpenOrderPayments but skips the order status
    /// and amount checks and does not require captures to be fully returned. At least one return
    /// must exist.
    /// </summary>
    public static bool HasOnlyOpenOrderPaymentRefunds(DraviLin.Shared.Models.Order order)
    {
        DraviLin.Shared.Models.Payment[] returns = order.Payments.Where(IsOpenOrderPaymentRefund).ToArray();
        DraviLin.Shared.Models.Payment[] captures = order.Payments.Where(IsCollectingTenderPayment).ToArray();
        return returns.Length > 0
            && order.Refunds.Count == returns.Length
            && order.Payments.All(payment => payment.BusinessId == order.BusinessId
                && payment.OrderId == order.Id
                && (IsCollectingTenderPayment(payment)
                    || IsOpenOrderPaymentRefund(payment)
                    || IsReversedTenderPayment(payment)))
            && returns.All(payment => payment.BusinessId == order.BusinessId
                && payment.OrderId == order.Id
                && captures.Any(source => source.Id == payment.OriginalPaymentId))
            && order.Refunds.All(refund => refund.BusinessId == order.BusinessId
                && refund.OrderId == order.Id
                && refund.Status == "Completed"
                && string.IsNullOrWhiteSpace(refund.RefundedItemIds)
                && returns.Count(payment => payment.RefundId == refund.Id
                    && payment.OriginalPaymentId == refund.PaymentId
                    && payment.Amount == -refund.RefundAmount) == 1);
    }

    /// <summary>
    /// Lets an order check accept a positive capture that was later reversed, provided a positive
    /// ReversalId is recorded.
    /// </summary>
    private static bool IsReversedTenderPayment(DraviLin.Shared.Models.Payment payment)
        => payment.IsReversed
            && payment.ReversalId > 0
            && payment.Amount > 0m
            && !IsNonCollectingStatus(payment.Status)
            && !IsCampaignDiscountPayment(payment);

    /// <summary>
    /// Campaign discounts are internal loyalty rows, not customer tenders.
    /// They must never become a cash-drawer refund or ordinary cancellation.
    /// </summary>
    public static bool IsCampaignDiscountPayment(DraviLin.Shared.Models.Payment payment)
        => payment.TransactionId?.StartsWith(
            CampaignDiscountTransactionPrefix,
            StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// A null status is treated as collecting, matching the Status == null branch of the query
    /// filters.
    /// </summary>
    public static bool IsNonCollectingStatus(string? status)
        => status != null && NonCollectingStatuses.Contains(status);

    /// <summary>
    /// True for a positive customer tender that remains effective and is not one
    /// of the known non-collecting statuses.
    /// </summary>
    public static bool IsCollectingTenderPayment(DraviLin.Shared.Models.Payment payment)
        => !payment.IsReversed
            && payment.Amount > 0m
            && !IsNonCollectingStatus(payment.Status)
            && !IsCampaignDiscountPayment(payment);

    /// <summary>
    /// Cash-drawer snapshot predicate. The immutable snapshot intentionally
    /// takes precedence over the current tender adapter classification.
    /// </summary>
    public static bool IsDrawerAffectingTenderPayment(DraviLin.Shared.Models.Payment payment)
    {
        // The payment must be a collecting tender and its stored AffectsCashDrawerSnapshot must be
        // exactly true; any other value excludes it.
        ArgumentNullException.ThrowIfNull(payment);
        return IsCollectingTenderPayment(payment)
            && payment.AffectsCashDrawerSnapshot == true;
    }

    /// <summary>
    /// SQL/LINQ cash-drawer predicate. Legacy rows without an immutable
    /// snapshot fail closed rather than reconstructing a current adapter
    /// projection.
    /// </summary>
    public static IQueryable<DraviLin.Shared.Models.Payment> DrawerAffectingTenderPayments(
        IQueryable<DraviLin.Shared.Models.Payment> payments)
    {
        ArgumentNullException.ThrowIfNull(payments);
        // Composes the query-side tender filter with the same snapshot test, so a query provider
        // can translate the whole chain.
        return CollectingTenderPayments(payments)
            .Where(payment => payment.AffectsCashDrawerSnapshot == true);
    }

    /// <summary>
    /// True for effective, nonzero transaction-log activity. Unlike
    /// <see cref="IsCollectingTenderPayment"/>, this intentionally includes
    /// card refunds, explicit open-order returns, adjustments, and reversals.
    /// </summary>
    public static bool IsExternalPaymentActivity(DraviLin.Shared.Models.Payment payment)
        => !payment.IsReversed
            && payment.Amount != 0m
            && !IsNonCollectingStatus(payment.Status)
            && !IsCampaignDiscountPayment(payment);

    /// <summary>
    /// Query-side mirror of <see cref="IsCollectingTenderPayment"/>. It mirrors
    /// <see cref="CampaignDiscountTransactionPrefix"/>'s uppercase stored form
    /// because SQLite/SQL Server LIKE is commonly case-insensitive.
    /// </summary>
    public static IQueryable<DraviLin.Shared.Models.Payment> CollectingTenderPayments(
        IQueryable<DraviLin.Shared.Models.Payment> payments)
        => payments.Where(payment => !payment.IsReversed
            && payment.Amount > 0m
            && (payment.Status == null
                || (payment.Status.ToUpper() != FailedStatusUpper
                    && payment.Status.ToUpper() != PendingStatusUpper
                    && payment.Status.ToUpper() != CancelledStatusUpper))
            && (payment.TransactionId == null
                || !payment.TransactionId.ToUpper().StartsWith(CampaignDiscountTransactionPrefix)));

    /// <summary>
    /// Mirrors IsExternalPaymentActivity: campaign rows are removed first, then reversed,
    /// zero-amount and non-collecting rows. A null status is kept.
    /// </summary>
    public static IQueryable<DraviLin.Shared.Models.Payment> ExternalPaymentActivity(
        IQueryable<DraviLin.Shared.Models.Payment> payments)
        => ExcludeInternalCampaignPayments(payments)
            .Where(payment => !payment.IsReversed
                && payment.Amount != 0m
                && (payment.Status == null
                    || (payment.Status.ToUpper() != FailedStatusUpper
                        && payment.Status.ToUpper() != PendingStatusUpper
                        && payment.Status.ToUpper() != CancelledStatusUpper)));

    /// <summary>
    /// Rows with a null TransactionId are kept. Upper-casing the column before StartsWith makes the
    /// prefix match independent of database collation, like the in-memory ignore-case check.
    /// </summary>
    public static IQueryable<DraviLin.Shared.Models.Payment> ExcludeInternalCampaignPayments(
        IQueryable<DraviLin.Shared.Models.Payment> payments)
        => payments.Where(payment => payment.TransactionId == null
            || !payment.TransactionId.ToUpper().StartsWith(CampaignDiscountTransactionPrefix));
}
