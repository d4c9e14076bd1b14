/*
 * Defines the data carried into and out of a local payment-reversal evaluation, the fixed
 * transport profiles that describe how such a reversal is dispatched, and a classifier that maps a
 * payment type to a stored-value ledger kind. The input record gathers the command, order
 * snapshot, payment-type policy, actor, revision numbers, item, payment and refund facts, and
 * optional cash-register data. The result record pairs the kernel outcome with the resulting
 * order, item facts and an optional cash movement. Profiles exist only as two static instances and
 * are recognised by reference identity. Ledger classification normalizes the code and name, then
 * checks store credit, loyalty and gift card in that order.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace DraviLin.PosKernel;

/// <summary>
/// Immutable bundle of everything a reversal evaluation is given. Properties are init-only, so
/// callers can derive a changed copy with a with-expression instead of mutating shared input.
/// </summary>
public sealed record PosPaymentReversalLocalCurrentInput
{
    public PosPaymentReversalLocalCurrentInput(
        PosKernelExecutionContext Context,
        PosPaymentReversalCommand Command,
        PosOpenOrderSnapshot Order,
        PosPaymentTypePolicySnapshot PaymentType,
        PosPaymentReversalLocalCurrentActor Actor,
        long ExpectedCurrentRevision,
        long CurrentRevision,
        ImmutableArray<PosPaymentLocalCurrentItemFact> ItemFacts,
        ImmutableArray<PosPaymentLocalCurrentPaymentFact> PaymentFacts,
        ImmutableArray<PosPaymentLocalCurrentRefundFact> RefundFacts,
        PosPaymentReversalLocalCurrentSourceEvidence Source,
        bool HasCustomerOrOpenAccountLedgerHistory,
        bool IsCourierCollection,
        bool HasUnsupportedPaymentHistory,
        PosCashRegisterClaim? CashClaim = null,
        PosPaymentLocalCurrentCashState? CashState = null)
    {
        this.Context = Context;
        this.Command = Command;
        this.Order = Order;
        this.PaymentType = PaymentType;
        this.Actor = Actor;
        this.ExpectedCurrentRevision = ExpectedCurrentRevision;
        this.CurrentRevision = CurrentRevision;
        this.ItemFacts = ItemFacts;
        this.PaymentFacts = PaymentFacts;
        this.RefundFacts = RefundFacts;
        this.Source = Source;
        this.HasCustomerOrOpenAccountLedgerHistory = HasCustomerOrOpenAccountLedgerHistory;
        this.IsCourierCollection = IsCourierCollection;
        this.HasUnsupportedPaymentHistory = HasUnsupportedPaymentHistory;
        this.CashClaim = CashClaim;
        this.CashState = CashState;
    }

    public PosKernelExecutionContext Context { get; init; }

    public PosPaymentReversalCommand Command { get; init; }

    public PosOpenOrderSnapshot Order { get; init; }

    public PosPaymentTypePolicySnapshot PaymentType { get; init; }

    public PosPaymentReversalLocalCurrentActor Actor { get; init; }

    public long ExpectedCurrentRevision { get; init; }

    public long CurrentRevision { get; init; }

    public ImmutableArray<PosPaymentLocalCurrentItemFact> ItemFacts { get; init; }

    public ImmutableArray<PosPaymentLocalCurrentPaymentFact> PaymentFacts { get; init; }

    public ImmutableArray<PosPaymentLocalCurrentRefundFact> RefundFacts { get; init; }

    public PosPaymentReversalLocalCurrentSourceEvidence Source { get; init; }

    public bool HasCustomerOrOpenAccountLedgerHistory { get; init; }

    public bool IsCourierCollection { get; init; }

    public bool HasUnsupportedPaymentHistory { get; init; }

    public PosCashRegisterClaim? CashClaim { get; init; }

    public PosPaymentLocalCurrentCashState? CashState { get; init; }
}

/// <summary>
/// Outcome of a local reversal: the kernel's result plus the state it produced. ResultingOrder and
/// CashMovementIntent may be null.
/// </summary>
public sealed record PosPaymentReversalLocalCurrentResult
{
    public PosPaymentReversalLocalCurrentResult(
        PosPaymentReversalResult KernelResult,
        PosOpenOrderSnapshot? ResultingOrder,
        ImmutableArray<PosPaymentLocalCurrentItemFact> ResultingItemFacts,
        PosCashMovementIntent? CashMovementIntent)
    {
        this.KernelResult = KernelResult;
        this.ResultingOrder = ResultingOrder;
        this.ResultingItemFacts = ResultingItemFacts;
        this.CashMovementIntent = CashMovementIntent;
    }

    public PosPaymentReversalResult KernelResult { get; init; }

    public PosOpenOrderSnapshot? ResultingOrder { get; init; }

    public ImmutableArray<PosPaymentLocalCurrentItemFact> ResultingItemFacts { get; init; }

    public PosCashMovementIntent? CashMovementIntent { get; init; }

    /// <summary>
    /// Both conditions must hold: an Accepted disposition with a null ResultingOrder still reports
    /// false, so callers can rely on a non-null order whenever this is true.
    /// </summary>
    public bool IsAccepted => KernelResult.Disposition == PosPaymentReversalDisposition.Accepted && ResultingOrder is not null;
}

/// <summary>
/// The private constructor keeps other code from creating profiles, so EdgeCurrent and CloudCurrent
/// are the only instances and can be compared by reference.
/// </summary>
public sealed class PosPaymentReversalTransportProfile
{
    /// <summary>
    /// Arguments follow the constructor's parameter order. The edge profile lists five required
    /// bundle types and sets every requirement flag except RequiresOfflineSafeLedger.
    /// </summary>
    internal static readonly PosPaymentReversalTransportProfile EdgeCurrent = new(
        "payment.reversed",
        1,
        "pos-payment-reversal-kernel-v2",
        "payment-reversal",
        "CanIssueRefund",
        "payment-reversed-v1",
        "payment-reversal.dispatch",
        ImmutableCollectionsMarshal.AsImmutableArray([
            "pos-bootstrap-v1",
            "pos-payment-policy-v1",
            "pos-payment-reversal-targets-v2",
            "pos-cash-shift-lifecycle-snapshot-v1",
            "pos-cash-register-fence-v2"
        ]),
        true,
        true,
        false,
        true);

    /// <summary>
    /// The cloud profile shares the command type, contract version, engine version and permission
    /// with the edge profile. It differs in capability, scope and lease names, requires no bundle
    /// types, and sets all four requirement flags to false.
    /// </summary>
    internal static readonly PosPaymentReversalTransportProfile CloudCurrent = new(
        "payment.reversed",
        1,
        "pos-payment-reversal-kernel-v2",
        "payment-reversal-cloud",
        "CanIssueRefund",
        "payment-reversed-cloud",
        "payment-reversal-cloud.dispatch",
        ImmutableArray<string>.Empty,
        false,
        false,
        false,
        false);

    private PosPaymentReversalTransportProfile(
        string commandType,
        int commandContractVersion,
        string engineVersion,
        string capability,
        string requiredUserPermission,
        string scopeKey,
        string leasePermission,
        ImmutableArray<string> requiredBundleTypes,
        bool requiresActivePaymentType,
        bool requiresManualExternalCollection,
        bool requiresOfflineSafeLedger,
        bool restrictsOrderStatus)
    {
        CommandType = commandType;
        CommandContractVersion = commandContractVersion;
        EngineVersion = engineVersion;
        Capability = capability;
        RequiredUserPermission = requiredUserPermission;
        ScopeKey = scopeKey;
        LeasePermission = leasePermission;
        RequiredBundleTypes = requiredBundleTypes;
        RequiresActivePaymentType = requiresActivePaymentType;
        RequiresManualExternalCollection = requiresManualExternalCollection;
        RequiresOfflineSafeLedger = requiresOfflineSafeLedger;
        RestrictsOrderStatus = restrictsOrderStatus;
    }

    public string CommandType { get; }

    public int CommandContractVersion { get; }

    public string EngineVersion { get; }

    public string Capability { get; }

    public string RequiredUserPermission { get; }

    public string ScopeKey { get; }

    public string LeasePermission { get; }

    public ImmutableArray<string> RequiredBundleTypes { get; }

    internal bool RequiresActivePaymentType { get; }

    internal bool RequiresManualExternalCollection { get; }

    internal bool RequiresOfflineSafeLedger { get; }

    internal bool RestrictsOrderStatus { get; }

    /// <summary>
    /// Uses reference equality, so only the static CloudCurrent instance matches; null returns
    /// false.
    /// </summary>
    internal static bool IsCloudCurrent(PosPaymentReversalTransportProfile? profile)
    {
        return ReferenceEquals(profile, CloudCurrent);
    }

    /// <summary>
    /// True only for the two static profiles; any other reference, including null, is rejected.
    /// </summary>
    internal static bool IsTrusted(PosPaymentReversalTransportProfile? profile)
    {
        return ReferenceEquals(profile, EdgeCurrent) || IsCloudCurrent(profile);
    }
}

/// <summary>
/// Classifies a payment type into a value-ledger kind from its code, its name and two flags.
/// </summary>
public static class PosPaymentValueLedgerPolicy
{
    public const string GiftCardPaymentTypeCode = "GIFTCARD";

    /// <summary>
    /// Precedence matters: a type whose normalized code or name matches both a store-credit and a
    /// loyalty identity resolves to StoreCredit, and neither ledger check looks at the voucher
    /// flags. Example: code "CASH", name "Loyalty Points" gives Loyalty even when isVoucher is
    /// false.
    /// </summary>
    public static PosPaymentValueLedgerKind Resolve(
        string? paymentTypeCode,
        string? paymentTypeName,
        bool isVoucher,
        bool isManualExternalRecord)
    {
        if (IsStoreCreditLedger(paymentTypeCode, paymentTypeName))
        {
            return PosPaymentValueLedgerKind.StoreCredit;
        }

        if (IsLoyaltyLedger(paymentTypeCode, paymentTypeName))
        {
            return PosPaymentValueLedgerKind.Loyalty;
        }

        // Reached only when neither text check matched, so gift card is the fallback before None.
        if (!IsGiftCardLedger(paymentTypeCode, isVoucher, isManualExternalRecord))
        {
            return PosPaymentValueLedgerKind.None;
        }

        return PosPaymentValueLedgerKind.GiftCard;
    }

    public static bool IsStoreCreditLedger(string? paymentTypeCode, string? paymentTypeName)
    {
        return HasLedgerIdentity(
            paymentTypeCode,
            paymentTypeName,
            "storecredit",
            "magazakredi",
            "customercredit",
            "musterikredi");
    }

    public static bool IsLoyaltyLedger(string? paymentTypeCode, string? paymentTypeName)
    {
        return HasLedgerIdentity(
            paymentTypeCode,
            paymentTypeName,
            "loyalty",
            "sadakat",
            "loyaltypoint",
            "sadakatpuan");
    }

    public static bool IsGiftCardLedger(
        string? paymentTypeCode,
        bool isVoucher,
        bool isManualExternalRecord)
    {
        // Requires isVoucher. A voucher that is not a manual external record always qualifies. A
        // manual external voucher qualifies only when its raw code equals GIFTCARD ignoring case.
        // The code is not trimmed here, so " GIFTCARD" with a leading space does not match.
        return isVoucher
            && (!isManualExternalRecord
                || string.Equals(paymentTypeCode, GiftCardPaymentTypeCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns false for any numeric value cast to the enum that is not one of these four named
    /// members.
    /// </summary>
    public static bool IsDefined(PosPaymentValueLedgerKind value)
    {
        return value is PosPaymentValueLedgerKind.None
            or PosPaymentValueLedgerKind.StoreCredit
            or PosPaymentValueLedgerKind.Loyalty
            or PosPaymentValueLedgerKind.GiftCard;
    }

    /// <summary>
    /// Matches by substring, not equality, on the normalized text, so a name like "Store Credit
    /// Card" contains "storecredit". A null or blank input normalizes to the empty string and can
    /// never contain a non-empty identity.
    /// </summary>
    private static bool HasLedgerIdentity(
        string? paymentTypeCode,
        string? paymentTypeName,
        params string[] identities)
    {
        var normalizedCode = Normalize(paymentTypeCode);
        var normalizedName = Normalize(paymentTypeName);
        return identities.Any(identity =>
            normalizedCode.Contains(identity, StringComparison.Ordinal)
            || normalizedName.Contains(identity, StringComparison.Ordinal));
    }

    /// <summary>
    /// Reduces text to lowercase letters and digits without diacritics. Example: "  Müşteri Kredi "
    /// is trimmed and lowercased, and FormD splits ü and ş into a base letter plus a combining
    /// mark. The marks are skipped and the space is dropped, giving "musterikredi".
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Lowercasing happens before decomposition, so the combining marks produced by FormD are
        // the ones removed in the loop below.
        var normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Dotless i does not decompose under FormD, so it is mapped explicitly. Example:
            // "Sadakat Puanı" normalizes to "sadakatpuani", which contains "sadakat".
            if (ch == '\u0131')
            {
                builder.Append('i');
            }
            else if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }
}
