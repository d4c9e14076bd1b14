/*
 * A courier-payment summary checks at construction that its totals agree with its payment rows and
 * that its optional date range is ordered. A small helper class adds its own checks before
 * delegating to PosBundleContractGuardV1: text must already be trimmed, and a timestamp must not
 * be the default value. The summary depends on that helper for its dates.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorScreenCourierPaymentSummaryV1
{
    [JsonConstructor]
    public PosFloorScreenCourierPaymentSummaryV1(
        ImmutableArray<PosFloorScreenCourierPaymentV1> payments,
        decimal totalAmount,
        int totalDeliveries,
        DateTimeOffset? startDate,
        DateTimeOffset? endDate)
    {
        // Payments are wrapped in the history type first, and both the consistency check and the
        // stored Payments use the history's array rather than the raw argument.
        var history = new PosFloorScreenCourierPaymentHistoryV1(payments);
        // The aggregate counts each bounded payment row once.
        if (totalAmount < 0m || totalDeliveries != history.Payments.Length
            || decimal.Round(totalAmount, 2) != decimal.Round(history.Payments.Sum(
                static payment => payment.Amount), 2))
        {
            // This is reached on a negative total, a delivery count that differs from the row
            // count, or sums that differ after rounding to two places. decimal.Round rounds half
            // to even, so rows of 10.005 and 5 sum to 15.005, which rounds to 15.00; a total of
            // 15.00 passes and 15.01 fails.
            throw new ArgumentException(
                "Courier-payment summary totals are inconsistent.");
        }

        TotalAmount = totalAmount;
        TotalDeliveries = totalDeliveries;
        StartDate = PosFloorScreenDeliveryReadContractV1.OptionalUtc(
            startDate, nameof(startDate));
        EndDate = PosFloorScreenDeliveryReadContractV1.OptionalUtc(
            endDate, nameof(endDate));
        // The order check runs on the values returned by OptionalUtc. Equal start and end dates
        // are allowed, and a missing date on either side skips the check.
        if (StartDate is { } start && EndDate is { } end && start > end)
        {
            throw new ArgumentException(
                "Courier-payment summary date range is invalid.",
                nameof(endDate));
        }

        // Payments is assigned only after every check has passed.
        Payments = history.Payments;
    }

    [JsonInclude]
    public ImmutableArray<PosFloorScreenCourierPaymentV1> Payments { get; }

    public decimal TotalAmount { get; }
    public int TotalDeliveries { get; }

    /// <summary>
    /// A null date is left out of the written JSON instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? StartDate { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? EndDate { get; }
}

internal static class PosFloorScreenDeliveryReadContractV1
{
    internal static string RequiredText(
        string? value, int maximumUtf8Bytes, string parameterName)
    {
        var trimmed = value?.Trim();
        // A null value gives a null trimmed value and the two compare equal, so null is not
        // rejected here and reaches ValidateRequiredText. A value such as " a" fails this check
        // instead of being trimmed.
        if (!string.Equals(value, trimmed, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Operational text must be trimmed.", parameterName);
        }

        return PosBundleContractGuardV1.ValidateRequiredText(
            trimmed, maximumUtf8Bytes, parameterName);
    }

    internal static string? OptionalText(
        string? value, int maximumUtf8Bytes, string parameterName)
    {
        if (value is null)
        {
            return null;
        }

        if (!string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Operational text must be trimmed.", parameterName);
        }

        return PosBundleContractGuardV1.ValidateOptionalText(
            value, maximumUtf8Bytes, parameterName);
    }

    internal static DateTimeOffset RequiredUtc(
        DateTimeOffset value, string parameterName)
    {
        // default(DateTimeOffset) is DateTimeOffset.MinValue with a zero offset, and it is treated
        // as a missing timestamp.
        if (value == default)
        {
            throw new ArgumentException(
                "Operational timestamp is required.", parameterName);
        }

        return PosBundleContractGuardV1.ValidateUtc(value, parameterName);
    }

    /// <summary>
    /// Null passes through unchanged. A present value gets the same checks as a required timestamp.
    /// </summary>
    internal static DateTimeOffset? OptionalUtc(
        DateTimeOffset? value, string parameterName) =>
        value is { } present ? RequiredUtc(present, parameterName) : null;
}
