/*
 * Declares the order and tender status strings accepted by the payment reversal contract, each
 * with a membership check.
 */
using System.Collections.Immutable;

namespace DraviLin.Edge.Contracts.Bundles;

public static class PosPaymentReversalOrderStatusesV1
{
    public const string Paid = "Paid";
    public const string Completed = "Completed";
    public const string PartiallyPaid = "PartiallyPaid";
    public const string PartiallyRefunded = "PartiallyRefunded";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Five order statuses have named constants, and the remaining eight are accepted only as
    /// literals.
    /// </summary>
    public static readonly ImmutableArray<string> Supported =
    [
        Paid,
        Completed,
        PartiallyPaid,
        PartiallyRefunded,
        Cancelled,
        "Pending",
        "New",
        "Processing",
        "InProgress",
        "Preparing",
        "Ready",
        "HandedOver",
        "Delivered"
    ];

    /// <summary>
    /// A null value returns false. Matching is exact and case-sensitive, so "paid" fails.
    /// </summary>
    public static bool IsSupported(string? value)
        => value != null && Supported.Contains(value);
}

public static class PosPaymentReversalTenderStatusesV1
{
    public const string Completed = "Completed";
    public const string Pending = "Pending";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";
    public const string Refunded = "Refunded";

    /// <summary>
    /// Exactly five values pass. String == is ordinal and case-sensitive, and null matches none of
    /// them.
    /// </summary>
    public static bool IsSupported(string? value) =>
        value == Completed || value == Pending || value == Failed || value == Cancelled ||
        value == Refunded;
}
