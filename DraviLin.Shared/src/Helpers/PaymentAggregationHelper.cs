/*
 * Turns payment rows into per-method totals: rows are grouped by order, and each order's payments
 * are walked by date and then by id. AggregateCapturedAmounts credits positive, non-reversed
 * payments only up to the order's final amount, so anything paid beyond the receipt is dropped.
 * AggregateNetPaymentActivity applies the same cap, but also turns reversed payments into balances
 * that later refunds use up first, and subtracts only the rest of each refund. Both fill one
 * case-insensitive dictionary keyed by method and use AddSemanticAmount to split amounts into
 * drawer, undrawn cash and card buckets.
 */
using DraviLin.Shared.Enums;

namespace DraviLin.Shared.Helpers;

/// <summary>Ödemeleri getirilebilir fiş toplamı kadar yöntem bazında toplayan ortak yardımcı.</summary>
public static class PaymentAggregationHelper
{
    /// <summary>
    /// Worked example: with a final amount of 100 and payments of 60 then 70, the first captures 60
    /// and leaves 40, the second captures min(70, 40) = 40, and any later payment on that order is
    /// skipped.
    /// </summary>
    public static List<PaymentMethodAggregation> AggregateCapturedAmounts(IEnumerable<PaymentAggregationRow> rows)
    {
        Dictionary<string, PaymentMethodAggregation> result = new(StringComparer.OrdinalIgnoreCase);

        foreach (var order in rows.GroupBy(r => r.OrderId))
        {
            PaymentAggregationRow first = order.First();
            // A negative final amount is clamped to zero, so such an order captures nothing.
            decimal remaining = MoneyRounding.RoundMoney(Math.Max(0m, first.FinalAmount), 2);

            // The order matters because earlier payments claim the cap first; PaymentId breaks
            // ties when dates are equal.
            foreach (var payment in order.OrderBy(r => r.PaymentDate).ThenBy(r => r.PaymentId))
            {
                // Skipped rows, including reversed and non-positive ones, do not add to
                // TransactionCount either.
                if (remaining <= 0m || payment.Amount <= 0m || payment.IsReversed) continue;

                decimal captured = MoneyRounding.RoundMoney(Math.Min(payment.Amount, remaining), 2);
                if (captured <= 0m) continue;

                // Blank type names are pooled under one bucket, and the comparer merges names that
                // differ only in case.
                string method = string.IsNullOrWhiteSpace(payment.PaymentTypeName) ? "Bilinmeyen" : payment.PaymentTypeName;
                if (!result.TryGetValue(method, out PaymentMethodAggregation? aggregation))
                {
                    aggregation = new PaymentMethodAggregation { Method = method };
                    result[method] = aggregation;
                }

                aggregation.TransactionCount++;
                aggregation.TotalAmount = MoneyRounding.RoundMoney(aggregation.TotalAmount + captured, 2);
                // When the row carries no tender semantics, only TransactionCount and TotalAmount
                // change.
                AddSemanticAmount(aggregation, TenderSemantics.Of(payment), captured);
                remaining = MoneyRounding.RoundMoney(remaining - captured, 2);
            }
        }

        // Largest totals come first, and ties are ordered by method name.
        return result.Values.OrderByDescending(a => a.TotalAmount).ThenBy(a => a.Method).ToList();
    }

    /// <summary>
    /// TransactionCount counts every in-range row, including reversals and refunds, while
    /// TotalAmount is captured payments minus the part of refunds not covered by reversed balances.
    /// </summary>
    public static List<PaymentMethodAggregation> AggregateNetPaymentActivity(IEnumerable<PaymentAggregationRow> rows)
    {
        Dictionary<string, PaymentMethodAggregation> result = new(StringComparer.OrdinalIgnoreCase);

        foreach (var order in rows.GroupBy(row => row.OrderId))
        {
            PaymentAggregationRow first = order.First();
            decimal remainingForOrder = MoneyRounding.RoundMoney(Math.Max(0m, first.FinalAmount), 2);
            // Per order, this holds what is left of each reversed payment, keyed by payment id;
            // methodByPayment and methodBalances hold the same amounts by method.
            Dictionary<int, decimal> capturedBalances = [];
            Dictionary<int, string> methodByPayment = [];
            Dictionary<string, decimal> methodBalances = new(StringComparer.OrdinalIgnoreCase);
            // These remember the tender of positive payments, so refunds without their own
            // semantics can borrow one in RefundTender.
            Dictionary<int, (string Method, TenderSemantics Tender)> tenderByOriginalPayment = [];
            Dictionary<string, TenderSemantics> tenderByMethod = new(StringComparer.OrdinalIgnoreCase);

            foreach (PaymentAggregationRow payment in order.OrderBy(row => row.PaymentDate).ThenBy(row => row.PaymentId))
            {
                string method = NormalizeMethod(payment.PaymentTypeName);
                PaymentMethodAggregation? aggregation = null;
                // Rows outside the report range still move remainingForOrder and the balances, so
                // in-range rows are capped by what came before them.
                if (payment.IsInReportRange)
                {
                    aggregation = GetOrCreate(result, method);
                    aggregation.TransactionCount++;
                }

                if (payment.Amount > 0m)
                {
                    TenderSemantics? tender = TenderSemantics.Of(payment);
                    if (tender is { } resolved)
                    {
                        tenderByOriginalPayment[payment.PaymentId] = (method, resolved);
                        tenderByMethod[method] = resolved;
                    }

                    if (payment.IsReversed)
                    {
                        // A reversal is capped by the full final amount, not by remainingForOrder,
                        // and it neither lowers the remainder nor adds to totals; e.g. a final of
                        // 50 with an 80 reversal leaves a balance of 50.
                        decimal capturedAmount = MoneyRounding.RoundMoney(
                            Math.Min(payment.Amount, Math.Max(0m, first.FinalAmount)), 2);
                        capturedBalances[payment.PaymentId] = capturedAmount;
                        methodByPayment[payment.PaymentId] = method;
                        methodBalances[method] = MoneyRounding.RoundMoney(methodBalances.GetValueOrDefault(method) + capturedAmount, 2);
                        continue;
                    }

                    decimal captured = MoneyRounding.RoundMoney(
                        Math.Min(payment.Amount, Math.Max(0m, remainingForOrder)), 2);
                    remainingForOrder = MoneyRounding.RoundMoney(remainingForOrder - captured, 2);

                    if (aggregation is not null)
                    {
                        aggregation.TotalAmount = MoneyRounding.RoundMoney(aggregation.TotalAmount + captured, 2);
                        AddSemanticAmount(aggregation, TenderSemantics.Of(payment), captured);
                    }
                    continue;
                }

                // Zero-amount rows and refunds outside the report range stop here.
                if (payment.Amount >= 0m || aggregation is null) continue;

                decimal refund = Math.Abs(payment.Amount);
                decimal consumedByOriginal = 0m;
                string balanceMethod = method;

                // A refund that names a reversed original uses up that payment's balance, and the
                // method balance drawn from is the original's method.
                if (payment.OriginalPaymentId is int originalPaymentId
                    && capturedBalances.TryGetValue(originalPaymentId, out decimal captureBalance))
                {
                    consumedByOriginal = Math.Min(refund, captureBalance);
                    balanceMethod = methodByPayment[originalPaymentId];
                    capturedBalances[originalPaymentId] = MoneyRounding.RoundMoney(captureBalance - consumedByOriginal, 2);
                }
                else if (methodBalances.TryGetValue(method, out decimal methodBalance))
                {
                    // With no linked reversed original, the refund draws on reversed balances of
                    // its own method, walking the payments in dictionary order until the amount
                    // used is covered.
                    decimal remainingRefund = consumedByOriginal = Math.Min(refund, methodBalance);
                    foreach (int paymentId in methodByPayment
                        .Where(item => string.Equals(item.Value, method, StringComparison.OrdinalIgnoreCase))
                        .Select(item => item.Key)
                        .ToArray())
                    {
                        if (remainingRefund <= 0m) break;
                        decimal balance = capturedBalances.GetValueOrDefault(paymentId);
                        decimal consume = Math.Min(balance, remainingRefund);
                        capturedBalances[paymentId] = MoneyRounding.RoundMoney(balance - consume, 2);
                        remainingRefund = MoneyRounding.RoundMoney(remainingRefund - consume, 2);
                    }
                }

                // This keeps methodBalances equal to the sum of the per-payment balances after a
                // refund has used some of them.
                if (consumedByOriginal > 0m)
                    methodBalances[balanceMethod] = MoneyRounding.RoundMoney(methodBalances.GetValueOrDefault(balanceMethod) - consumedByOriginal, 2);

                // Example: a reversed balance of 30 with a linked refund of -50 uses 30, so only
                // 20 is subtracted from the method total and from its bucket.
                decimal supportingRefund = refund - consumedByOriginal;
                aggregation.TotalAmount = MoneyRounding.RoundMoney(aggregation.TotalAmount - supportingRefund, 2);
                AddSemanticAmount(aggregation, RefundTender(payment, method, tenderByOriginalPayment, tenderByMethod), -supportingRefund);
            }
        }

        return result.Values
            .OrderByDescending(a => a.TotalAmount)
            .ThenBy(a => a.Method)
            .ToList();
    }

    private static PaymentMethodAggregation GetOrCreate(IDictionary<string, PaymentMethodAggregation> result, string method)
    {
        if (!result.TryGetValue(method, out PaymentMethodAggregation? aggregation))
        {
            aggregation = new PaymentMethodAggregation { Method = method };
            result[method] = aggregation;
        }
        return aggregation;
    }

    private static string NormalizeMethod(string? paymentTypeName)
        => string.IsNullOrWhiteSpace(paymentTypeName) ? "Bilinmeyen" : paymentTypeName;

    /// <summary>
    /// The refund's own semantics win; next comes its original payment's tender, but only when that
    /// payment used the same method; last comes the tender most recently seen for the method;
    /// otherwise null.
    /// </summary>
    private static TenderSemantics? RefundTender(
        PaymentAggregationRow refund,
        string method,
        IReadOnlyDictionary<int, (string Method, TenderSemantics Tender)> tenderByPayment,
        IReadOnlyDictionary<string, TenderSemantics> tenderByMethod)
    {
        if (TenderSemantics.Of(refund) is { } own) return own;
        if (refund.OriginalPaymentId is int originalPaymentId
            && tenderByPayment.TryGetValue(originalPaymentId, out var original)
            && string.Equals(original.Method, method, StringComparison.OrdinalIgnoreCase))
            return original.Tender;
        return tenderByMethod.TryGetValue(method, out TenderSemantics fallback) ? fallback : null;
    }

    /// <summary>
    /// Each amount lands in at most one bucket: the drawer flag beats the category, and categories
    /// other than cash or card leave all buckets unchanged.
    /// </summary>
    private static void AddSemanticAmount(PaymentMethodAggregation aggregation, TenderSemantics? tender, decimal amount)
    {
        if (tender is not { } semantics) return; // Eski veri: sessizce affected ilan etmek gelir olarak okunur.

        if (semantics.AffectsCashDrawer)
            aggregation.DrawerAffectingTotal = MoneyRounding.RoundMoney(aggregation.DrawerAffectingTotal + amount, 2);
        else if (semantics.Category == PaymentTenderCategory.Cash)
            aggregation.UndrawnCashTotal = MoneyRounding.RoundMoney(aggregation.UndrawnCashTotal + amount, 2);
        else if (semantics.Category is PaymentTenderCategory.Card or PaymentTenderCategory.CreditCard or PaymentTenderCategory.DebitCard)
            aggregation.CardTotal = MoneyRounding.RoundMoney(aggregation.CardTotal + amount, 2);
    }

    private readonly record struct TenderSemantics(PaymentTenderCategory? Category, bool AffectsCashDrawer)
    {
        /// <summary>
        /// Returns null only when the row neither affects the drawer nor has a category, which
        /// AddSemanticAmount treats as "no bucket".
        /// </summary>
        internal static TenderSemantics? Of(PaymentAggregationRow row)
            => row.AffectsCashDrawer || row.PaymentTypeCategory is not null
                ? new TenderSemantics(row.PaymentTypeCategory, row.AffectsCashDrawer)
                : null;
    }
}
