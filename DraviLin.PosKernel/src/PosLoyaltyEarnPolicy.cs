/*
 * Decides whether a tender may earn loyalty points and turns an earning base into whole points,
 * with an optional per-order cap and a clamp for points kept after returns. IsEarningTender
 * rejects a tender first by its value-ledger kind, then by category, and lets vouchers through
 * only when the fiscal payment kind resolves to "meal-card". It also derives operation ids for an
 * earn and its reversal from their inputs, so the same inputs always give the same id.
 */
using System.Text;
using DraviLin.Determinism;
using DraviLin.PosKernel.Fiscal;

namespace DraviLin.PosKernel;

/// <summary>Fail-closed customer loyalty-earn policy.</summary>
public static class PosLoyaltyEarnPolicy
{
    public const string EarnTransactionType = "Earn";
    public const string EarnReversalTransactionType = "EarnReversal";

    /// <summary>
    /// A tender earns only reviewed customer spend. Known value ledgers,
    /// customer account and credit balances, and manual external records
    /// never qualify; voucher tenders earn only when they are meal cards.
    /// </summary>
    public static bool IsEarningTender(
        string tenderCategory,
        string paymentTypeCode,
        string paymentTypeName,
        bool isManualExternalRecord)
    {
        // A null category becomes empty, and trimming makes "Voucher " match, but the ordinal
        // comparison is case-sensitive, so "voucher" does not.
        var category = tenderCategory?.Trim() ?? string.Empty;
        var voucherTender = string.Equals(category, "Voucher", StringComparison.Ordinal);
        var paymentKind = PosPaymentValueLedgerPolicy.Resolve(
            paymentTypeCode, paymentTypeName, voucherTender, isManualExternalRecord);
        // Any value-ledger kind other than None disqualifies the tender.
        if (paymentKind != PosPaymentValueLedgerKind.None)
        {
            return false;
        }

        if (category is "CustomerAccount" or "Credit")
        {
            return false;
        }

        return !voucherTender ||
            PosFiscalPaymentKindsV1.Resolve(category, paymentTypeCode, paymentTypeName).Item1 == "meal-card";
    }

    public static int Points(decimal earningBase, decimal pointsPerCurrency)
    {
        // A zero or negative base or rate earns nothing rather than negative points.
        if (earningBase <= 0m || pointsPerCurrency <= 0m)
        {
            return 0;
        }

        decimal raw;
        try
        {
            // Decimal multiplication throws when the product leaves the decimal range, and the
            // result then saturates to int.MaxValue.
            raw = earningBase * pointsPerCurrency;
        }
        catch (OverflowException)
        {
            return int.MaxValue;
        }

        // Fractions are floored: a base of 10.99 at 1 point per unit gives 10.
        return raw >= int.MaxValue ? int.MaxValue : (int)decimal.Floor(raw);
    }

    public static int PointsForOrder(decimal earningBase, decimal pointsPerCurrency, int? maximumPerOrder)
    {
        var raw = Points(earningBase, pointsPerCurrency);
        // A negative cap counts as 0. For example, raw 40 with cap 25 gives 25, and with cap -5
        // gives 0.
        return maximumPerOrder is { } cap
            ? Math.Min(raw, Math.Max(0, cap))
            : raw;
    }

    public static int PointsKept(int earnedPoints, decimal remainingBase, decimal pointsPerCurrency) =>
        Math.Clamp(Points(remainingBase, pointsPerCurrency), 0, Math.Max(0, earnedPoints));

    public static Guid EarnOperationId(int businessId, Guid orderStableSyncId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(businessId);
        if (orderStableSyncId == Guid.Empty)
        {
            throw new ArgumentException("An order stable id is required.", nameof(orderStableSyncId));
        }

        // The hashed input is the business id, a newline, then the order GUID in hyphenated "D"
        // form.
        return DeterministicUuidV8.Create(
            "pos-loyalty.earn/v1",
            Encoding.UTF8.GetBytes($"{businessId}\n{orderStableSyncId:D}"));
    }

    public static Guid ReversalOperationId(int businessId, Guid orderStableSyncId, string returnsKey, int pointsKept)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(businessId);
        ArgumentNullException.ThrowIfNull(returnsKey);
        if (orderStableSyncId == Guid.Empty)
        {
            throw new ArgumentException("An order stable id is required.", nameof(orderStableSyncId));
        }

        // Including the returns key and the kept count gives each distinct reversal its own id.
        return DeterministicUuidV8.Create(
            "pos-loyalty.earn-reversal/v1",
            Encoding.UTF8.GetBytes($"{businessId}\n{orderStableSyncId:D}\n{returnsKey}\n{pointsKept}"));
    }
}
