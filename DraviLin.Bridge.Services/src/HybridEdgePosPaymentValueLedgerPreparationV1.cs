/*
 * Models the outcome of preparing a payment's value-ledger step. A ready outcome carries a claim
 * and a transactional side effect, while a denied outcome carries a reason and may carry customer
 * or gift-card warm-up intents. A companion exception keeps its reason string.
 */
using System;
using System.Runtime.CompilerServices;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosPaymentValueLedgerException : Exception
{
    public HybridEdgePosPaymentValueLedgerException(string reason, Exception? innerException = null)
        : base(reason, innerException)
    {
        // Reason holds the same text passed to the base message, so callers can read it without
        // going through Message.
        Reason = reason;
    }

    internal string Reason { get; }
}

internal sealed record HybridEdgePosPaymentGiftCardWarmupIntentV1(
    int BusinessId,
    string CardCode);

/// <summary>
/// Built through Ready, IsReady is true with Claim and SideEffect set. Built through Denied,
/// IsReady is false and both are null.
/// </summary>
internal sealed record HybridEdgePosPaymentValueLedgerPreparationV1(
    bool IsReady,
    string Reason,
    DraviLin.Edge.Contracts.Transport.HybridEdgePosPaymentValueLedgerClaimV1? Claim,
    IHybridEdgeCommandJournalV2TransactionalSideEffect? SideEffect,
    HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1? CustomerWarmupIntent = null,
    HybridEdgePosPaymentGiftCardWarmupIntentV1? GiftCardWarmupIntent = null)
{
    internal const string EvidenceUnavailableReason =
        "edge_pos_payment_value_ledger_evidence_unavailable";
    internal const string InsufficientBalanceReason =
        "edge_pos_payment_value_ledger_insufficient_balance";

    internal static HybridEdgePosPaymentValueLedgerPreparationV1 Ready(
        DraviLin.Edge.Contracts.Transport.HybridEdgePosPaymentValueLedgerClaimV1 claim,
        IHybridEdgeCommandJournalV2TransactionalSideEffect sideEffect)
    {
        return new HybridEdgePosPaymentValueLedgerPreparationV1(
            true,
            "edge_pos_payment_value_ledger_ready",
            claim,
            sideEffect);
    }

    /// <summary>
    /// Only a denial can carry warm-up intents. Ready leaves both intents at their null defaults.
    /// </summary>
    internal static HybridEdgePosPaymentValueLedgerPreparationV1 Denied(
        string reason,
        HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1? customerWarmupIntent = null,
        HybridEdgePosPaymentGiftCardWarmupIntentV1? giftCardWarmupIntent = null)
    {
        return new HybridEdgePosPaymentValueLedgerPreparationV1(
            false,
            reason,
            null,
            null,
            customerWarmupIntent,
            giftCardWarmupIntent);
    }
}
