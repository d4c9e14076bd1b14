/*
 * Defines the outcome record of a refund decision and the one fixed transport profile that
 * describes how refund commands are typed, versioned and permitted. The profile class can only be
 * built inside itself, so the static Manual instance is the only profile this code creates, and
 * IsTrusted recognises a profile by object identity with it, not by comparing field values.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace DraviLin.PosKernel;

/// <summary>
/// ImmutableArray equality compares the underlying array reference, so two results with the same
/// items held in separate arrays are not equal under the record's generated equality.
/// </summary>
public sealed record PosOrderRefundOperationalResult(
    PosOrderRefundOperationalDisposition Disposition,
    string ReasonCode,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    decimal RefundAmount,
    decimal ResultingLedgerReturned,
    decimal ResultingAmountDue,
    decimal ResultingChangeAmount,
    decimal ResultingRefundDueAmount,
    string ResultingOrderStatus,
    bool RequiresCanonicalCloudCommit,
    ImmutableArray<PosOrderRefundOperationalItem> ItemReturns,
    ImmutableArray<PosOrderRefundOperationalTender> TenderAllocations);

/// <summary>
/// The private constructor stops outside code from making profiles, which leaves Manual as the
/// single instance.
/// </summary>
public sealed class PosOrderRefundTransportProfile
{
    public static readonly PosOrderRefundTransportProfile Manual = new(
        "order.refunded",
        1,
        "pos-order-refund-kernel-v1",
        "order-refund",
        "CanIssueRefund",
        "order-refunded-v1",
        "order-refund.dispatch",
        ImmutableCollectionsMarshal.AsImmutableArray<string>([
            "pos-bootstrap-v1",
            "pos-floor-v2",
            "pos-payment-policy-v1",
            "pos-payment-reversal-targets-v2",
            "pos-inventory-order-lifecycle-catalog-v2",
        ]),
        [
            PosPaymentTenderCategory.Card,
            PosPaymentTenderCategory.Digital,
            PosPaymentTenderCategory.BankTransfer,
            PosPaymentTenderCategory.Check,
            PosPaymentTenderCategory.Other,
            PosPaymentTenderCategory.CreditCard,
            PosPaymentTenderCategory.DebitCard,
            PosPaymentTenderCategory.DigitalWallet,
        ]);

    /// <summary>
    /// Stores each argument as given, with no validation or copying.
    /// </summary>
    private PosOrderRefundTransportProfile(
        string commandType,
        int commandContractVersion,
        string engineVersion,
        string capability,
        string requiredUserPermission,
        string scopeKey,
        string leasePermission,
        ImmutableArray<string> requiredBundleTypes,
        ImmutableArray<PosPaymentTenderCategory> allowedTenderCategories)
    {
        CommandType = commandType;
        CommandContractVersion = commandContractVersion;
        EngineVersion = engineVersion;
        Capability = capability;
        RequiredUserPermission = requiredUserPermission;
        ScopeKey = scopeKey;
        LeasePermission = leasePermission;
        RequiredBundleTypes = requiredBundleTypes;
        AllowedTenderCategories = allowedTenderCategories;
    }

    public string CommandType { get; }

    public int CommandContractVersion { get; }

    public string EngineVersion { get; }

    public string Capability { get; }

    public string RequiredUserPermission { get; }

    public string ScopeKey { get; }

    public string LeasePermission { get; }

    public ImmutableArray<string> RequiredBundleTypes { get; }

    public ImmutableArray<PosPaymentTenderCategory> AllowedTenderCategories { get; }

    /// <summary>
    /// Returns true only for the Manual object itself; null, or any other instance with identical
    /// values, gives false.
    /// </summary>
    internal static bool IsTrusted(PosOrderRefundTransportProfile? profile)
        => ReferenceEquals(profile, Manual);
}
