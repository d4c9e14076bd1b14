/*
 * Validates point-of-sale order discount data and recomputes order money. HasValidContext and
 * HasValidSnapshot check an execution context and a stored order snapshot field by field, and the
 * snapshot check ends by recomputing the totals with the same arithmetic as CalculateFinancial.
 * TryNormalizeApply turns an apply command into a rounded amount, an optional percent and a
 * reason. CalculateFinancial derives discount, tax, final amount, amount due and change. Every
 * money value goes through RoundMoney (two places, banker's rounding), so stored and recomputed
 * figures can be compared for exact equality.
 */
using System.Collections.Immutable;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

internal static class PosOrderDiscountRules
{
    /// <summary>
    /// Caps each ledger array's length in a snapshot, and is also reused as the length limit for
    /// NodeId, idempotency keys and ledger operation ids.
    /// </summary>
    internal const int MaximumLedgerEntries = 128;
    /// <summary>
    /// Upper bound for any value accepted by IsMoney.
    /// </summary>
    internal static readonly decimal MaximumMoney = 9_999_999.99m;
    internal static readonly decimal PaidFloorTolerance = 0.009m;
    private const string OverrideReversalIdentityDomain =
        "renbevex-pos-order-discount-override-reversal-v1";
    /// <summary>
    /// All three status sets compare case-insensitively. "Completed" is in ApplyTerminalStatuses
    /// but not in ImmutableTerminalStatuses, and "PartiallyRefunded" is only in the immutable set.
    /// </summary>
    internal static readonly HashSet<string> KnownOperationalStatuses =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "New", "Pending", "Processing", "InProgress", "Parked", "Verified",
            "Preparing", "Ready", "Delivered", "PartiallyPaid", "Paid", "Completed"
        };
    internal static readonly HashSet<string> ApplyTerminalStatuses =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Completed", "Cancelled", "Refunded", "Merged"
        };
    internal static readonly HashSet<string> ImmutableTerminalStatuses =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Cancelled", "Refunded", "PartiallyRefunded", "Merged"
        };

    /// <summary>
    /// Returns false on the first unmet rule. BranchId may be null or 1–256 characters, and
    /// CreatedAtUtc must be set with a zero offset. The policy must exist and carry an uppercase
    /// three-letter currency and a default tax percentage from 0 to 100.
    /// </summary>
    internal static bool HasValidContext(PosKernelExecutionContext value)
    {
        return value.BusinessId > 0
            && (value.BranchId is null || value.BranchId.Length is > 0 and <= 256)
            && value.NodeId is { Length: > 0 and <= MaximumLedgerEntries }
            && PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(value.DeviceId)
            && IsCanonicalGuid(value.UserId)
            && IsCanonicalGuid(value.OperationId)
            && IsSafeText(value.IdempotencyKey, MaximumLedgerEntries)
            && IsSafeText(value.SnapshotVersion, 256)
            && IsSha(value.UserScopeSha256)
            && value.RoleVersion > 0
            && value.CreatedAtUtc != default
            && value.CreatedAtUtc.Offset == TimeSpan.Zero
            && value.Policy is not null
            && IsCurrency(value.Policy.CurrencyCode)
            && value.Policy.DefaultTaxPercentage is >= 0 and <= 100;
    }

    /// <summary>
    /// Checks run in stages: field shapes and ledger entries, then ledger sums against the stored
    /// amounts, then tax lines, then full financial consistency. Money is compared after rounding,
    /// so an entry of 1.005 fails IsMoney rather than being rounded away.
    /// </summary>
    internal static bool HasValidSnapshot(
        PosKernelExecutionContext context,
        PosOrderDiscountSnapshot value)
    {
        // Null operation ids are ignored by the duplicate checks, so several entries without ids
        // are allowed. Campaign ids must be unique even among reversed campaigns.
        if (!IsSha(value.TrustedArtifactSha256)
            || value.BusinessId <= 0
            || value.BranchId is not null && !IsSafeText(value.BranchId, 256)
            || !IsCanonicalGuid(value.UserId)
            || !IsSha(value.UserScopeSha256)
            || value.RoleVersion <= 0
            || !IsCanonicalGuid(value.OrderStableSyncId)
            || value.Version <= 0
            || !IsSafeText(value.Status, 64)
            || !IsCurrency(value.CurrencyCode)
            || !string.Equals(
                value.CurrencyCode,
                context.Policy.CurrencyCode,
                StringComparison.Ordinal)
            || !IsMoney(value.TotalAmount, allowZero: false)
            || !IsMoney(value.ManualDiscountAmount)
            || !IsMoney(value.CampaignDiscountAmount)
            || !IsMoney(value.TaxAmount)
            || !IsMoney(value.FinalAmount)
            || !IsMoney(value.TenderPaidTotal)
            || !IsMoney(value.AmountDue)
            || !IsMoney(value.ChangeAmount)
            || value.ManualDiscounts.IsDefault
            || value.CampaignDiscounts.IsDefault
            || value.ManualDiscounts.Length > MaximumLedgerEntries
            || value.CampaignDiscounts.Length > MaximumLedgerEntries
            || value.ManualDiscounts.Any(item => !HasValidManualDiscount(item))
            || value.CampaignDiscounts.Any(item => !HasValidCampaign(item))
            || HasDuplicateNonNull(value.ManualDiscounts.Select(
                item => item.SourceOperationId))
            || HasDuplicateNonNull(value.ManualDiscounts.Select(
                item => item.ReversalSourceOperationId))
            || value.CampaignDiscounts
                .Select(item => item.CampaignStableSyncId)
                .Distinct(StringComparer.Ordinal).Count()
                != value.CampaignDiscounts.Length)
            return false;
        // At most one unreversed manual discount may exist, and its amount must equal
        // ManualDiscountAmount; with none active, the stored amount must be 0.
        var activeManual = value.ManualDiscounts.Where(item => !item.IsReversed).ToArray();
        if (activeManual.Length > 1 || RoundMoney(activeManual
                .Sum(item => item.Amount)) != value.ManualDiscountAmount)
            return false;
        // Only unreversed campaigns count toward CampaignDiscountAmount, and both discount kinds
        // together may not exceed TotalAmount.
        if (RoundMoney(value.CampaignDiscounts
            .Where(item => !item.IsReversed)
            .Sum(item => item.Amount)) != value.CampaignDiscountAmount
            || value.ManualDiscountAmount + value.CampaignDiscountAmount
                > value.TotalAmount)
            return false;
        // Tax lines are optional; when present they must be initialized, each line valid, and
        // their totals must add up to the pre-discount TotalAmount.
        if (value.TaxLines is { } taxLines && (taxLines.IsDefault
            || taxLines.Any(line => line is null
                || !IsMoney(line.TotalAmount)
                || !PosOrderTaxCalculator.IsValidRate(line.TaxPercentage))
            || RoundMoney(taxLines.Sum(line => line.TotalAmount))
                != value.TotalAmount))
            return false;
        return HasConsistentStoredFinancials(value);
    }

    /// <summary>
    /// Recomputes the derived figures from the stored inputs. FinalAmount may equal either the
    /// discounted total (tax included in prices) or discounted total plus tax. For example, total
    /// 100, discount 10 and tax 16.20 allow a final of 90.00 or 106.20; with 110.00 paid against
    /// 106.20, due must be 0 and change 3.80.
    /// </summary>
    private static bool HasConsistentStoredFinancials(
        PosOrderDiscountSnapshot value)
    {
        var totalDiscount = Math.Min(
            value.TotalAmount,
            RoundMoney(value.ManualDiscountAmount + value.CampaignDiscountAmount));
        var discountedTotal = RoundMoney(
            Math.Max(0m, value.TotalAmount - totalDiscount));
        var amountDue = RoundMoney(
            Math.Max(0m, value.FinalAmount - value.TenderPaidTotal));
        var change = value.TenderPaidTotal > value.FinalAmount
            ? RoundMoney(value.TenderPaidTotal - value.FinalAmount)
            : 0m;
        return value.TaxAmount >= 0m
            && value.TaxAmount <= value.FinalAmount
            && (value.FinalAmount == discountedTotal
                || value.FinalAmount == RoundMoney(discountedTotal + value.TaxAmount))
            && value.AmountDue == amountDue
            && value.ChangeAmount == change;
    }

    /// <summary>
    /// Requires the snapshot to belong to exactly the caller's business, branch, user, scope hash
    /// and role version. Ordinal string equality treats two null BranchIds as a match.
    /// </summary>
    internal static bool HasExactAuthorityBinding(
        PosKernelExecutionContext context,
        PosOrderDiscountSnapshot snapshot) =>
        snapshot.BusinessId == context.BusinessId
        && string.Equals(snapshot.BranchId, context.BranchId, StringComparison.Ordinal)
        && string.Equals(snapshot.UserId, context.UserId, StringComparison.Ordinal)
        && string.Equals(snapshot.UserScopeSha256, context.UserScopeSha256, StringComparison.Ordinal)
        && snapshot.RoleVersion == context.RoleVersion;

    /// <summary>
    /// Flags any manual entry whose non-null source or reversal operation id is not a canonical
    /// lowercase GUID.
    /// </summary>
    internal static bool HasNonCanonicalLedgerOperationIdentity(
        PosOrderDiscountSnapshot snapshot) =>
        snapshot.ManualDiscounts.Any(item =>
            item.SourceOperationId is not null && !IsCanonicalGuid(item.SourceOperationId)
            || item.ReversalSourceOperationId is not null
                && !IsCanonicalGuid(item.ReversalSourceOperationId));

    /// <summary>
    /// A reversed entry counts as proven only when its source id, reversal source id and reversal
    /// command hash are all present.
    /// </summary>
    internal static bool HasUnprovenReversedLedgerEntry(
        PosOrderDiscountSnapshot snapshot) =>
        snapshot.ManualDiscounts.Any(item => item.IsReversed
            && (item.SourceOperationId is null || item.ReversalSourceOperationId is null
                || item.ReversalCommandSha256 is null));

    /// <summary>
    /// Ambiguous means an id used as one entry's reversal source also appears as some entry's
    /// source id, so the two roles collide.
    /// </summary>
    internal static bool HasAmbiguousLedgerOperationIdentity(
        PosOrderDiscountSnapshot snapshot)
    {
        var sourceOperationIds = snapshot.ManualDiscounts
            .Select(item => item.SourceOperationId)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        return snapshot.ManualDiscounts.Any(item =>
            item.ReversalSourceOperationId is not null
            && sourceOperationIds.Contains(item.ReversalSourceOperationId));
    }

    /// <summary>
    /// Builds the id from the domain constant and the UTF-8 text
    /// "operationId|discountSourceOperationId", then formats it in "D" form. The same pair of
    /// inputs is passed in the same way every time.
    /// </summary>
    internal static string CreateOverrideReversalOperationId(
        string operationId,
        string discountSourceOperationId)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            $"{operationId}|{discountSourceOperationId}");
        return DeterministicUuidV8
            .Create(OverrideReversalIdentityDomain, bytes)
            .ToString("D");
    }

    /// <summary>
    /// Every out value is assigned before any check, so callers see defaults on failure. The reason
    /// is checked before the discount type, so a bad reason reports "invalid-reason" even when the
    /// discount is also bad.
    /// </summary>
    internal static bool TryNormalizeApply(
        PosOrderDiscountApplyCommand command,
        decimal totalAmount,
        out string discountType,
        out decimal amount,
        out decimal? percentValue,
        out string reason,
        out string errorCode)
    {
        discountType = command.DiscountType;
        amount = 0m;
        percentValue = null;
        reason = null!;
        errorCode = null!;
        // A blank or null reason is replaced by the fixed fallback text; otherwise the trimmed
        // text must be 1–500 characters without control characters.
        if (!TryNormalizeReason(command.Reason, "Manuel indirim", out reason))
        {
            errorCode = "invalid-reason";
            return false;
        }
        // An amount discount must carry no percent and must lie in (0, 9,999,999.99].
        if (string.Equals(command.DiscountType, "Amount", StringComparison.Ordinal))
        {
            if (command.PercentValue is not null || command.Amount <= 0m
                || command.Amount > 9_999_999.99m)
            {
                errorCode = "invalid-discount";
                return false;
            }
            amount = RoundMoney(command.Amount);
            // Catches positive inputs that round to zero, e.g. 0.004 becomes 0.00 and is rejected.
            if (amount <= 0m)
            {
                errorCode = "invalid-discount";
                return false;
            }
            return true;
        }
        // Any type other than "Amount" or "Percent" ends here; a percent discount needs a percent
        // in (0, 100] and an amount of exactly 0.
        if (!string.Equals(command.DiscountType, "Percent", StringComparison.Ordinal)
            || command.PercentValue is not > 0m
            || command.PercentValue > 100m
            || command.Amount != 0m)
        {
            errorCode = "invalid-discount";
            return false;
        }
        // The percent is kept to four places and the amount is taken from the caller's total, e.g.
        // 12.5% of 45.50 is 5.6875, which rounds to 5.69.
        percentValue = RoundPercent(command.PercentValue.Value);
        amount = RoundMoney(totalAmount * (percentValue.Value / 100m));
        if (amount <= 0m)
        {
            errorCode = "invalid-discount";
            return false;
        }
        return true;
    }

    internal static bool TryNormalizeReverseReason(string value, out string normalized) =>
        TryNormalizeReason(value, "Kullanici talebi", out normalized);

    /// <summary>
    /// The combined discount is capped at the order total, so the discounted total never goes
    /// negative. With a single tax rate, the tax is either extracted from the price or added on
    /// top. Otherwise PosOrderTaxCalculator computes a per-line breakdown.
    /// </summary>
    internal static PosOrderDiscountFinancialState CalculateFinancial(
        PosKernelExecutionContext context,
        decimal totalAmount,
        decimal manualDiscountAmount,
        decimal campaignDiscountAmount,
        decimal tenderPaidTotal,
        ImmutableArray<PosOrderTaxLine>? taxLines = null)
    {
        var totalDiscountAmount = Math.Min(
            totalAmount,
            RoundMoney(manualDiscountAmount + campaignDiscountAmount));
        var discountedTotal = RoundMoney(Math.Max(0m, totalAmount - totalDiscountAmount));
        // A null rate sends the calculation into the breakdown branch, which dereferences
        // taxLines, so that branch relies on a null coming only from SingleRate with lines
        // present.
        decimal? taxPercentage = taxLines is { } lines
            ? PosOrderTaxCalculator.SingleRate(lines, context.Policy.DefaultTaxPercentage)
            : context.Policy.DefaultTaxPercentage;
        decimal taxAmount, finalAmount;
        if (taxPercentage is null)
        {
            var breakdown = PosOrderTaxCalculator.CalculateBreakdown(
                discountedTotal, taxLines!.Value,
                context.Policy.DefaultTaxPercentage,
                context.Policy.TaxIncludedInPrices);
            taxAmount = breakdown.TaxAmount;
            finalAmount = breakdown.FinalAmount;
        }
        else if (taxPercentage <= 0m)
        {
            taxAmount = 0m;
            finalAmount = discountedTotal;
        }
        else if (context.Policy.TaxIncludedInPrices)
        {
            // Tax-included: 118.00 at 18% gives 118 × 18/118 = 18.00 tax, and the final amount
            // stays 118.00.
            taxAmount = RoundMoney(discountedTotal
                * (taxPercentage.Value / (100m + taxPercentage.Value)));
            finalAmount = discountedTotal;
        }
        else
        {
            // Tax-added: 100.00 at 18% gives 18.00 tax and a final amount of 118.00.
            taxAmount = RoundMoney(discountedTotal * (taxPercentage.Value / 100m));
            finalAmount = RoundMoney(discountedTotal + taxAmount);
        }
        // Due and change never go negative and are never both non-zero: paying 120.00 on 118.00
        // gives due 0 and change 2.00.
        var amountDue = RoundMoney(Math.Max(0m, finalAmount - tenderPaidTotal));
        var change = tenderPaidTotal > finalAmount
            ? RoundMoney(tenderPaidTotal - finalAmount) : 0m;
        return new(totalDiscountAmount, taxAmount, finalAmount, amountDue, change);
    }

    /// <summary>
    /// Only the lowercase hyphenated form is accepted, because the input must equal its own "D"
    /// round trip; braces, uppercase and the all-zero GUID fail.
    /// </summary>
    internal static bool IsCanonicalGuid(string value) =>
        value is not null && Guid.TryParseExact(value, "D", out var parsed)
        && parsed != Guid.Empty && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 lowercase hexadecimal characters; uppercase digests are rejected.
    /// </summary>
    internal static bool IsSha(string value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Banker's rounding to cents: 2.345 becomes 2.34 and 2.355 becomes 2.36.
    /// </summary>
    internal static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.ToEven);

    /// <summary>
    /// An apply hash requires a source operation id, and an unreversed entry may carry no reversal
    /// data. The type must be "Amount" with no percent, or "Percent" with a value in (0, 100]
    /// already at four decimals.
    /// </summary>
    private static bool HasValidManualDiscount(PosOrderManualDiscountSnapshot value) =>
        IsMoney(value.Amount, allowZero: false)
        && IsSafeOptionalText(value.SourceOperationId, MaximumLedgerEntries)
        && IsSafeOptionalText(value.ReversalSourceOperationId, MaximumLedgerEntries)
        && IsOptionalSha(value.ApplyCommandSha256)
        && IsOptionalSha(value.ReversalCommandSha256)
        && IsCanonicalGuid(value.AppliedByUserId)
        && value.AppliedAtUtc != default
        && value.AppliedAtUtc.Offset == TimeSpan.Zero
        && IsSafeOptionalText(value.Reason, 500)
        && !(value.ApplyCommandSha256 is not null && value.SourceOperationId is null)
        && (value.IsReversed
            || value.ReversalSourceOperationId is null
            && value.ReversalCommandSha256 is null)
        && (string.Equals(value.DiscountType, "Amount", StringComparison.Ordinal)
            && value.PercentValue is null
            || string.Equals(value.DiscountType, "Percent", StringComparison.Ordinal)
            && value.PercentValue is > 0m and <= 100m
            && value.PercentValue.Value == RoundPercent(value.PercentValue.Value));

    private static bool HasValidCampaign(PosOrderCampaignDiscountSnapshot value) =>
        IsCanonicalGuid(value.CampaignStableSyncId)
        && IsMoney(value.Amount, allowZero: false);

    private static bool TryNormalizeReason(
        string? value,
        string fallback,
        out string normalized)
    {
        normalized = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return IsSafeText(normalized, 500);
    }

    /// <summary>
    /// Zero is allowed unless allowZero is false, in which case the minimum is 0.01; at most two
    /// decimal places.
    /// </summary>
    private static bool IsMoney(
        decimal value,
        bool allowZero = true) =>
        value >= (allowZero ? 0m : 0.01m) && value <= MaximumMoney
        && value == RoundMoney(value);

    private static bool IsCurrency(string value) =>
        value is { Length: 3 } && value.All(character => character is >= 'A' and <= 'Z');

    private static bool IsOptionalSha(string value) => value is null || IsSha(value);
    private static bool IsSafeOptionalText(string value, int maximum) =>
        value is null || IsSafeText(value, maximum);

    /// <summary>
    /// Null, empty, over-long or control-character text all fail.
    /// </summary>
    private static bool IsSafeText(string value, int maximum) =>
        value is { Length: > 0 } && value.Length <= maximum
        && !value.Any(char.IsControl);

    private static bool HasDuplicateNonNull(IEnumerable<string?> values)
    {
        var nonNull = values.Where(value => value is not null).ToArray();
        return nonNull.Distinct(StringComparer.Ordinal).Count() != nonNull.Length;
    }

    /// <summary>
    /// Four-place banker's rounding, e.g. 12.34565 becomes 12.3456.
    /// </summary>
    private static decimal RoundPercent(decimal value) =>
        Math.Round(value, 4, MidpointRounding.ToEven);
}

/// <summary>
/// Carries CalculateFinancial's results in the order they are computed there.
/// </summary>
internal sealed record PosOrderDiscountFinancialState(
    decimal TotalDiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal AmountDue,
    decimal ChangeAmount);
