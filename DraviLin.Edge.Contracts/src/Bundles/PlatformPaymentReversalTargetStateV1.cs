using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Classifies retained tender strings before any reversal workflow fills UI labels or ledger orchestration.</summary>
public static class PosPaymentReversalTenderCategoriesV1
{
    public const string Cash = "Cash";
    public const string Card = "Card";
    public const string CreditCard = "CreditCard";
    public const string DebitCard = "DebitCard";
    public const string GiftCard = "GiftCard";
    public const string Provider = "Provider";
    public const string DigitalWallet = "DigitalWallet";
    public const string Voucher = "Voucher";
    public const string CustomerAccount = "CustomerAccount";
    public const string CustomerCredit = "CustomerCredit";
    public const string Credit = "Credit";
    public const string Digital = "Digital";
    public const string BankTransfer = "BankTransfer";
    public const string Check = "Check";
    public const string Other = "Other";

    /// <summary>
    /// The "is" pattern with constant strings is an exact, case-sensitive match. Null and
    /// differently cased values are unsupported.
    /// </summary>
    public static bool IsSupported(string? value) => value is
        Cash or Card or CreditCard or DebitCard or GiftCard or Provider or DigitalWallet or Voucher or
        Digital or CustomerAccount or CustomerCredit or Credit or BankTransfer or Check or Other;
}

/// <summary>Names the structural constraints that can exclude a tender before direct or provider refund filling.</summary>
public static class PosPaymentReversalExclusionReasonCodesV1
{
    public const string Cash = "cash";
    public const string CampaignDiscount = "campaign-discount";
    public const string CustomerAccount = "customer-account";
    public const string GiftCard = "gift-card";
    public const string NonCollectingTender = "non-collecting-tender";
    public const string OnlineOnly = "online-only";
    public const string ProviderIntegrated = "provider-integrated";
    public const string RefundHistory = "refund-history";
    public const string ReversalHistory = "reversal-history";

    /// <summary>Determines whether the code is a known exclusion reason.</summary>
    public static bool IsSupported(string? value) => value is
        Cash or CampaignDiscount or CustomerAccount or ReversalHistory or GiftCard or
        NonCollectingTender or OnlineOnly or ProviderIntegrated or RefundHistory;
}

/// <summary>
/// Carries one signed payment fact from POS-A sale admission to POS-B reversal evaluation.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentReversalTargetV1
{
    /// <summary>Bounds the target payment evidence and linked operation identities alike.</summary>
    public const int MaximumEvidenceOperationCount = 1_024;

    /// <summary>Bounds every monetary value and total the POS-B verifier later reconciles.</summary>
    private static readonly decimal MaximumMoney = new(1_215_752_191, 23, 0, false, 2);

    /// <param name="orderStableSyncId">Canonical stable identity of the target order.</param>
    /// <param name="orderVersion">Positive signed version of the target order.</param>
    /// <param name="orderStatus">Workflow-owned order status from the signed target document.</param>
    /// <param name="orderFinalAmount">Signed final payable order amount.</param>
    /// <param name="orderAmountPaid">Signed collected amount accepted by POS-B.</param>
    /// <param name="orderAmountDue">Signed remaining amount accepted by POS-B.</param>
    /// <param name="sourcePaymentOperationId">Canonical operation identity that inserted the signed payment row.</param>
    /// <param name="amount">Strictly positive signed payment amount.</param>
    /// <param name="currency">Accepted sale currency signed on the payment.</param>
    /// <param name="paymentTypeStableSyncId">Canonical stable identity of the tender.</param>
    /// <param name="tenderCategory">Workflow-owned tender category used only for exact exclusions.</param>
    /// <param name="collectionMode">Workflow-owned mode that does not claim a provider-side reversal.</param>
    /// <param name="tenderStatus">Durable domain status of the signed tender.</param>
    /// <param name="isCollectingTender">Indicates whether the tender remains finance-collecting after admission.</param>
    /// <param name="requiresGiftCardLedger">Indicates durable gift-card balance-ledger linkage.</param>
    /// <param name="requiresCashLedger">Indicates durable collected-cash ledger linkage.</param>
    /// <param name="hasCampaignDiscount">Indicates active or inactive durable campaign-discount amount.</param>
    /// <param name="exclusionReasonCodes">Canonical sorted active exclusion reason codes.</param>
    /// <param name="isReversed">Indicates that the signed payment already has a reversal record.</param>
    /// <param name="reversalOperationIds">Canonical record operation identities sorted by ordinal comparison.</param>
    /// <param name="refundedAmount">Accumulated refund amount, or zero when none exists.</param>
    /// <param name="refundOperationIds">Canonical refund operation identities sorted by ordinal comparison.</param>
    /// <param name="isReversalEligible">The exact POS-B derived eligibility conclusion.</param>
    public PosPaymentReversalTargetV1(string orderStableSyncId, long orderVersion, string orderStatus,
        decimal orderFinalAmount, decimal orderAmountPaid, decimal orderAmountDue, string sourcePaymentOperationId,
        decimal amount, string currency, string paymentTypeStableSyncId, string tenderCategory,
        string collectionMode, string tenderStatus, bool isCollectingTender, bool requiresGiftCardLedger,
        bool requiresCashLedger, bool hasCampaignDiscount, ImmutableArray<string> exclusionReasonCodes,
        bool isReversed, ImmutableArray<string> reversalOperationIds, decimal refundedAmount,
        ImmutableArray<string> refundOperationIds, bool isReversalEligible)
    {
        OrderStableSyncId =
            PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(orderStableSyncId, nameof(orderStableSyncId));
        OrderVersion = PosSignedPaymentContractGuardV1.ValidatePositive(orderVersion, nameof(orderVersion));
        if (!PosPaymentReversalOrderStatusesV1.IsSupported(orderStatus))
            throw new ArgumentException("The payment reversal order status is unsupported.", nameof(orderStatus));
        // A cancelled order must carry a zero final amount. Line 105 lets zero pass only in that
        // case, so every other status needs a strictly positive final amount.
        if (orderStatus == "Cancelled" && orderFinalAmount != decimal.Zero)
            throw new ArgumentException("A cancelled payment target is limited to a zero payable balance.",
                nameof(orderFinalAmount));
        OrderStatus = orderStatus;
        // Zero is allowed here only for a cancelled order.
        OrderFinalAmount = ValidateMoney(orderFinalAmount, orderStatus == "Cancelled", nameof(orderFinalAmount));
        OrderAmountPaid = ValidateMoney(orderAmountPaid, true, nameof(orderAmountPaid));
        OrderAmountDue = ValidateMoney(orderAmountDue, true, nameof(orderAmountDue));
        SourcePaymentOperationId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(sourcePaymentOperationId,
            nameof(sourcePaymentOperationId));
        // The payment itself must be strictly positive. Zero is never a valid amount.
        Amount = ValidateMoney(amount, false, nameof(amount));
        // Compared after all three amounts are range-checked. For example, 100.00 final must equal
        // 60.00 paid plus 40.00 due. Decimal equality ignores trailing zeros, so 100.0 and 100.00
        // match.
        if (OrderFinalAmount != OrderAmountPaid + OrderAmountDue)
            throw new ArgumentException("The payment reversal order financial state is inconsistent.");
        Currency = PosBundleContractGuardV1.ValidateCurrency(currency, nameof(currency));
        PaymentTypeStableSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(paymentTypeStableSyncId,
            nameof(paymentTypeStableSyncId));
        if (!PosPaymentReversalTenderCategoriesV1.IsSupported(tenderCategory))
            throw new ArgumentException("The payment tender category is unsupported.", nameof(tenderCategory));
        if (!PosPaymentCollectionModesV1.IsSupported(collectionMode))
            throw new ArgumentException("The payment collection mode is unsupported.", nameof(collectionMode));
        if (!PosPaymentReversalTenderStatusesV1.IsSupported(tenderStatus))
            throw new ArgumentException("The payment tender status is unsupported.", nameof(tenderStatus));
        TenderCategory = tenderCategory;
        CollectionMode = collectionMode;
        TenderStatus = tenderStatus;
        // Codes are validated and sorted before the evidence check, so its ordinal Contains
        // lookups see the final list.
        ExclusionReasonCodes = NormalizeEvidence(exclusionReasonCodes,
            PosPaymentReversalExclusionReasonCodesV1.IsSupported, nameof(exclusionReasonCodes));
        ReversalOperationIds = NormalizeOperationIds(reversalOperationIds, nameof(reversalOperationIds));
        // Zero means no refund. Line 209 then requires the refund id list to be empty.
        RefundedAmount = ValidateMoney(refundedAmount, true, nameof(refundedAmount));
        RefundOperationIds = NormalizeOperationIds(refundOperationIds, nameof(refundOperationIds));
        IsCollectingTender = isCollectingTender;
        RequiresGiftCardLedger = requiresGiftCardLedger;
        RequiresCashLedger = requiresCashLedger;
        HasCampaignDiscount = hasCampaignDiscount;
        IsReversed = isReversed;
        IsReversalEligible = isReversalEligible;
        // Runs last because it reads every assigned property, including the sorted code and id
        // lists.
        ValidateEvidence();
    }

    public string OrderStableSyncId { get; }

    public long OrderVersion { get; }

    public string OrderStatus { get; }

    public decimal OrderFinalAmount { get; }

    public decimal OrderAmountPaid { get; }

    public decimal OrderAmountDue { get; }

    public string SourcePaymentOperationId { get; }

    public decimal Amount { get; }

    public string Currency { get; }

    public string PaymentTypeStableSyncId { get; }

    public string TenderCategory { get; }

    public string CollectionMode { get; }

    public string TenderStatus { get; }

    /// <summary>
    /// JsonRequired makes deserialization fail when the property is absent, instead of silently
    /// defaulting to false.
    /// </summary>
    [JsonInclude]
    [JsonRequired]
    public bool IsCollectingTender { get; private init; }

    [JsonInclude]
    [JsonRequired]
    public bool RequiresGiftCardLedger { get; private init; }

    [JsonInclude]
    [JsonRequired]
    public bool RequiresCashLedger { get; private init; }

    [JsonInclude]
    [JsonRequired]
    public bool HasCampaignDiscount { get; private init; }

    [JsonInclude]
    public ImmutableArray<string> ExclusionReasonCodes { get; }

    [JsonInclude]
    [JsonRequired]
    public bool IsReversed { get; private init; }

    [JsonInclude]
    public ImmutableArray<string> ReversalOperationIds { get; }

    /// <summary>
    /// Required for the same reason: a missing refund amount must not read as zero and hide refund
    /// history.
    /// </summary>
    [JsonInclude]
    [JsonRequired]
    public decimal RefundedAmount { get; private init; }

    [JsonInclude]
    public ImmutableArray<string> RefundOperationIds { get; }

    /// <summary>
    /// The serialized conclusion is checked against the derived one at construction, so an altered
    /// value fails to load.
    /// </summary>
    [JsonInclude]
    [JsonRequired]
    public bool IsReversalEligible { get; private init; }

    /// <summary>Rejects evidence that competes with the verifier's exact eligibility conclusion.</summary>
    private void ValidateEvidence()
    {
        var expectedCampaignExclusion = ExclusionReasonCodes.Contains(
            PosPaymentReversalExclusionReasonCodesV1.CampaignDiscount, StringComparer.Ordinal);
        // True only for a Completed tender with no reversal record. Line 209 requires the
        // collecting flag to equal it.
        var hasNoReversalHistory = string.Equals(TenderStatus, "Completed",
            StringComparison.Ordinal) && !IsReversed;
        // A collecting tender must be exactly a Completed, unreversed one. Reversal state must
        // match whether any reversal operation ids exist, and a positive refund must match whether
        // any refund operation ids exist. Because ">" binds tighter than "!=", the refund clause
        // compares two booleans: a refund of 5.00 with no refund ids is rejected, and so is 0 with
        // one id. A refund may reach but never exceed the payment amount.
        if (IsCollectingTender != hasNoReversalHistory || IsReversed != ReversalOperationIds.Length > 0 ||
            RefundedAmount > decimal.Zero != RefundOperationIds.Length > 0 || RefundedAmount > Amount)
            throw new ArgumentException("The payment reversal history evidence is inconsistent.");

        // Each reason code is tied to one derived condition, so the code list carries no
        // information beyond the flags, category and mode. It also never contains a reason those
        // inputs do not imply.
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.Cash, RequiresCashLedger);
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.CampaignDiscount, HasCampaignDiscount);
        // Customer account, customer credit and plain credit categories all map to the one
        // customer-account reason.
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.CustomerAccount,
            TenderCategory is PosPaymentReversalTenderCategoriesV1.CustomerAccount
                or PosPaymentReversalTenderCategoriesV1.CustomerCredit or PosPaymentReversalTenderCategoriesV1.Credit);
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.GiftCard, RequiresGiftCardLedger);
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.NonCollectingTender,
            !IsCollectingTender);
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.OnlineOnly,
            string.Equals(CollectionMode, "online-only", StringComparison.Ordinal));
        // Either the provider-integrated mode or the Provider category requires this reason.
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.ProviderIntegrated,
            string.Equals(CollectionMode, "provider-integrated", StringComparison.Ordinal) ||
                TenderCategory is PosPaymentReversalTenderCategoriesV1.Provider);
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.ReversalHistory, IsReversed);
        RequireExactDerivedExclusion(PosPaymentReversalExclusionReasonCodesV1.RefundHistory,
            RefundedAmount > decimal.Zero);

        // Eligibility is fully derived, never trusted from the caller. It holds only for a
        // manual-external-record collection on an order with a positive final amount, with a
        // collecting tender, no exclusion codes at all, no reversal and no refund. For example, a
        // cash-ledger payment always carries "cash" and so is never eligible.
        var expectedEligibility = string.Equals(CollectionMode,
            "manual-external-record", StringComparison.Ordinal) &&
            OrderFinalAmount > decimal.Zero && IsCollectingTender && ExclusionReasonCodes.IsEmpty && !IsReversed &&
            RefundedAmount == decimal.Zero;
        // The campaign code must also match the campaign flag here, and the supplied eligibility
        // must equal the derived value exactly.
        if (expectedCampaignExclusion != HasCampaignDiscount || IsReversalEligible != expectedEligibility)
            throw new ArgumentException("The signed payment reversal eligibility is inconsistent.");
    }

    /// <summary>Requires each derived exclusion bit to match the complete signed evidence.</summary>
    private void RequireExactDerivedExclusion(string reasonCode, bool expected)
    {
        // The check runs in both directions: a code present without its condition is rejected just
        // like a condition whose code is missing.
        if (ExclusionReasonCodes.Contains(reasonCode, StringComparer.Ordinal) != expected)
            throw new ArgumentException("The payment reversal exclusion evidence is inconsistent.");
    }

    /// <summary>Materializes immutable reason evidence once in canonical ordinal order and rejects unsupported or duplicate codes.</summary>
    private static ImmutableArray<string> NormalizeEvidence(ImmutableArray<string> values,
        Func<string, bool> isSupported, string parameterName)
    {
        // A default ImmutableArray throws when enumerated, so it is rejected up front with a named
        // parameter.
        if (values.IsDefault)
            throw new ArgumentException("The signed evidence collection is required.", parameterName);
        var snapshot = PosBundleContractGuardV1.MaterializeBounded(values, MaximumEvidenceOperationCount, parameterName);
        // Duplicates are rejected rather than collapsed, so a repeated code cannot hide inside a
        // valid-looking set.
        if (snapshot.Any(value => !isSupported(value)) || snapshot.Distinct(StringComparer.Ordinal).Count() != snapshot.Length)
            throw new ArgumentException("The signed evidence collection is invalid.", parameterName);
        // Ordinal sorting gives equal code sets one canonical order regardless of the order the
        // caller supplied.
        return snapshot.OrderBy(value => value, StringComparer.Ordinal).ToImmutableArray();
    }

    /// <summary>Normalizes operation evidence without altering its exact cardinality.</summary>
    private static ImmutableArray<string> NormalizeOperationIds(ImmutableArray<string> values, string parameterName)
    {
        if (values.IsDefault)
            throw new ArgumentException("The operation evidence collection is required.", parameterName);
        // Each id is validated before sorting. Uniqueness is checked afterwards on the full list,
        // so the count is never reduced.
        var normalized = PosBundleContractGuardV1.MaterializeBounded(values, MaximumEvidenceOperationCount, parameterName).
            Select(value => PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(value, parameterName)).
            OrderBy(value => value, StringComparer.Ordinal).ToImmutableArray();
        if (normalized.Distinct(StringComparer.Ordinal).Count() != normalized.Length)
            throw new ArgumentException("Operation evidence identities must be unique.", parameterName);
        return normalized;
    }

    /// <summary>Rejects amounts the ledger could not represent or the verifier could misread.</summary>
    private static decimal ValidateMoney(decimal value, bool allowZero, string parameterName)
    {
        // Rejects negatives, zero unless allowed, values above the bound, and any third decimal
        // place. Rounding 12.345 toward zero gives 12.34, which differs, so it is rejected, while
        // 12.50 and 12.500 pass.
        if (value < decimal.Zero || !allowZero && value == decimal.Zero ||
            value > MaximumMoney || decimal.Round(value, 2, MidpointRounding.ToZero) != value)
            throw new ArgumentOutOfRangeException(parameterName, "Money must be bounded and have scale at most two.");
        return value;
    }
}
