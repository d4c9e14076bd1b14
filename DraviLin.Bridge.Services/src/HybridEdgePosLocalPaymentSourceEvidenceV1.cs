/*
 * Holds evidence about one locally captured POS payment and either turns it into a reversal target
 * with ledger evidence or rejects it. CreateReversalTarget first checks the revision range, the
 * cash-shift binding, the amounts and the order status. It then merges exclusion reasons and
 * ledger flags, preferring values from a verified signed source target when one is present and
 * falling back to local fields otherwise. A separate check matches a customer credit that restores
 * a return against the payment's original customer debit. Amounts are rounded to two decimals,
 * with midpoints rounded away from zero.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosLocalPaymentSourceEvidenceV1(
    string OrderStableSyncId,
    long OrderVersion,
    string OrderStatus,
    decimal OrderFinalAmount,
    decimal OrderAmountPaid,
    decimal OrderAmountDue,
    long SourceOrderVersion,
    string SourceOrderStatus,
    decimal SourceOrderFinalAmount,
    decimal SourceOrderPaidAmount,
    decimal SourceOrderDueAmount,
    decimal OrderLedgerCaptured,
    decimal OrderLedgerReturned,
    string SourcePaymentOperationId,
    string PaymentTypeStableSyncId,
    string TenderCategory,
    string CollectionMode,
    bool AffectsCashDrawer,
    string? CashShiftStableSyncId,
    bool HasExactCashShiftBinding,
    bool OrderRequiresCashLedger,
    decimal PaymentAmount,
    decimal CapturedAmount,
    decimal ReturnedAmount,
    long PaymentRevision,
    string OriginalPaymentReceiptId,
    string OriginalPaymentResultSha256,
    DateTimeOffset CapturedAtUtc,
    ImmutableArray<string> RefundOperationIds,
    ImmutableArray<string> ReversalOperationIds,
    bool IsReversed,
    HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation,
    PosPaymentReversalTargetV2? VerifiedSignedSourceTarget,
    string? RetainedLocalOriginalPaymentReceiptId,
    string? RetainedLocalOriginalPaymentResultSha256,
    bool HasExactGiftCardDebit = false,
    bool OrderRequiresGiftCardLedger = false)
{
    /// <summary>
    /// Captured minus returned, rounded: captured 100.00 and returned 40.00 gives 60.00; zero or
    /// less makes CreateReversalTarget reject the evidence.
    /// </summary>
    internal decimal RemainingReturnCapacity => Money(CapturedAmount - ReturnedAmount);
    /// <summary>
    /// Tender above the captured amount, treated as change: paid 120.00 against captured 100.00
    /// yields 20.00.
    /// </summary>
    internal decimal ChangeAmount => Money(PaymentAmount - CapturedAmount);

    internal PosPaymentReversalTargetV2 CreateReversalTarget()
    {
        var hasVerifiedAuthority = VerifiedSignedSourceTarget is not null;
        // Rejects a revision outside 1..uint.MaxValue. Without an exact shift binding, a verified
        // signed target is required and no shift id may be set. With a binding, drawer payments
        // need a canonical non-empty GUID shift id and other payments must carry none. Drawer
        // payments also need an order cash ledger. A payment below the captured amount, no
        // remaining return capacity or an unsupported order status also fail.
        if (PaymentRevision is <= 0 or > uint.MaxValue ||
            (!HasExactCashShiftBinding && (!hasVerifiedAuthority || CashShiftStableSyncId is not null)) ||
            (HasExactCashShiftBinding && (AffectsCashDrawer
                ? !CanonicalGuid(CashShiftStableSyncId)
                : CashShiftStableSyncId is not null)) ||
            (AffectsCashDrawer && !OrderRequiresCashLedger) ||
            PaymentAmount < CapturedAmount ||
            ChangeAmount < 0m ||
            RemainingReturnCapacity <= 0m ||
            !PosPaymentReversalOrderStatusesV1.IsSupported(OrderStatus))
        {
            throw InvalidEvidence();
        }

        var signed = VerifiedSignedSourceTarget;
        var signedLedger = signed?.LedgerEvidence;
        // Starts from the signed target's exclusion reasons, so its list is kept and local reasons
        // are appended; with no signed target, the cash and gift-card reasons come only from local
        // flags.
        var reasons = signed is not null
            ? signed.ExclusionReasonCodes.ToBuilder()
            : ImmutableArray.CreateBuilder<string>();
        if (signed is null)
        {
            AddIf(reasons, AffectsCashDrawer, "cash");
            AddIf(reasons, HasExactGiftCardDebit, "gift-card");
        }
        // AddIfMissing keeps a reason the signed list already carries from appearing twice, so
        // "refund-history" is added once even when a return of 0.50 is also recorded locally.
        AddIfMissing(reasons, ReturnedAmount > 0m, "refund-history");
        AddIfMissing(reasons, IsReversed, "reversal-history");
        var tenderStatus = signed?.TenderStatus ?? "Completed";
        // Without a signed target the tender counts as "Completed"; any other status, or a
        // reversed payment, makes it non-collecting.
        var isCollecting = string.Equals(tenderStatus, "Completed", StringComparison.Ordinal) && !IsReversed;
        AddIfMissing(reasons, !isCollecting, "non-collecting-tender");
        var requiresGiftCardLedger = signed?.RequiresGiftCardLedger ?? HasExactGiftCardDebit;
        var requiresCashLedger = signed?.RequiresCashLedger ?? AffectsCashDrawer;
        var hasCampaignDiscount = signed?.HasCampaignDiscount ?? false;

        // Currency is fixed to "TRY". The last argument is true only for manual external-record
        // collection with a collecting tender, no exclusion reasons, no reversal and nothing
        // returned.
        var targetBundle = new PosPaymentReversalTargetV1(
            OrderStableSyncId, OrderVersion, OrderStatus, OrderFinalAmount,
            OrderAmountPaid, OrderAmountDue, SourcePaymentOperationId, PaymentAmount,
            "TRY", PaymentTypeStableSyncId, TenderCategory, CollectionMode,
            tenderStatus, isCollecting, requiresGiftCardLedger, requiresCashLedger,
            hasCampaignDiscount, reasons.ToImmutable(), IsReversed,
            ReversalOperationIds, ReturnedAmount, RefundOperationIds,
            string.Equals(CollectionMode, "manual-external-record", StringComparison.Ordinal) &&
            isCollecting && reasons.Count == 0 && !IsReversed && ReturnedAmount == 0m);
        // Flags come from the signed ledger evidence when present. The local fallbacks assume
        // verified ledger truth and take ledger requirements from the order-level fields. Each
        // history flag is set if either side reports that history, and the net amount is ledger
        // captured minus returned, rounded.
        var ledger = PosPaymentReversalLedgerEvidenceV2.Create(
            CapturedAtUtc, OrderStableSyncId, SourcePaymentOperationId,
            signedLedger?.IsLedgerTruthVerified ?? true, tenderStatus,
            isCollecting, signedLedger?.RequiresGiftCardLedger ?? OrderRequiresGiftCardLedger,
            signedLedger?.RequiresCashLedger ?? OrderRequiresCashLedger,
            signedLedger?.HasCampaignDiscount ?? false,
            signedLedger?.HasCustomerAccountLedger ?? false,
            signedLedger?.HasProviderLedger ?? false,
            signedLedger?.HasReversalHistory == true || IsReversed,
            signedLedger?.HasRefundHistory == true || OrderLedgerReturned > 0m,
            OrderLedgerCaptured, OrderLedgerReturned, Money(OrderLedgerCaptured - OrderLedgerReturned));
        // The refund allocation ordinal defaults to 1 when there is no signed target.
        return new PosPaymentReversalTargetV2(
            targetBundle, ledger, PaymentRevision, CapturedAmount,
            AffectsCashDrawer, VerifiedSignedSourceTarget?.RefundAllocationOrdinal ?? 1,
            OriginalPaymentReceiptId, OriginalPaymentResultSha256,
            VerifiedSignedSourceTarget?.OriginalCustomerFinancialMutation);
    }

    internal void RequireExactCustomerRestoreMutation(
        HybridEdgeCustomerFinancialMutationV1? mutation,
        string returnOperationId,
        decimal returnAmount)
    {
        // Checks against this payment's recorded customer mutation, source operation and captured
        // amount.
        RequireExactCustomerRestoreMutation(
            CustomerFinancialMutation,
            SourcePaymentOperationId,
            CapturedAmount,
            mutation,
            returnOperationId,
            returnAmount);
    }

    internal static void RequireExactCustomerRestoreMutation(
        HybridEdgeCustomerFinancialMutationV1? originalCustomerDebit,
        string sourcePaymentOperationId,
        decimal capturedAmount,
        HybridEdgeCustomerFinancialMutationV1? mutation,
        string returnOperationId,
        decimal returnAmount)
    {
        // A null mutation means there is no customer restore to check, so it passes.
        if (mutation is null)
        {
            return;
        }

        mutation.Validate();
        // The original must be a "Payment" debit for this source operation equal to the captured
        // amount. The mutation must be a "PaymentReversal" credit for the return operation, for
        // the same customer, equal to the return amount and not above the capture. For example,
        // captured 50.00 with a 20.00 return needs exactly a 20.00 credit.
        if (originalCustomerDebit is null ||
            originalCustomerDebit.TransactionType != "Payment" ||
            originalCustomerDebit.AdjustmentKind != "debit" ||
            !string.Equals(originalCustomerDebit.SourceOperationId, sourcePaymentOperationId, StringComparison.Ordinal) ||
            originalCustomerDebit.Amount != capturedAmount ||
            mutation.TransactionType != "PaymentReversal" ||
            mutation.AdjustmentKind != "credit" ||
            !string.Equals(mutation.SourceOperationId, returnOperationId, StringComparison.Ordinal) ||
            !string.Equals(
                mutation.CustomerStableSyncId,
                originalCustomerDebit.CustomerStableSyncId,
                StringComparison.Ordinal) ||
            mutation.Amount != returnAmount ||
            mutation.Amount > capturedAmount)
        {
            throw InvalidEvidence();
        }
    }

    private static void AddIf(
        ImmutableArray<string>.Builder builder,
        bool condition,
        string value)
    {
        if (condition)
        {
            builder.Add(value);
        }
    }

    private static void AddIfMissing(
        ImmutableArray<string>.Builder builder,
        bool condition,
        string value)
    {
        // An ordinal comparison keeps each reason code unique in the builder.
        if (condition && !builder.Contains(value, StringComparer.Ordinal))
        {
            builder.Add(value);
        }
    }

    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Accepts only the hyphenated "D" form that round-trips exactly through Guid formatting, so
    /// uppercase or braced input fails, and rejects Guid.Empty.
    /// </summary>
    private static bool CanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && value == guid.ToString("D");

    /// <summary>
    /// The same exception is raised by both the reversal-target checks and the customer-restore
    /// checks.
    /// </summary>
    private static InvalidDataException InvalidEvidence() =>
        new("The local payment source evidence cannot form a reversal target.");
}
