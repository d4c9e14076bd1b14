/*
 * Holds the result of reading a POS cash context: a found context with a fixed reason, or a
 * rejection with a kind, a reason and an optional warmup intent.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosPaymentCashContextReadResultV2(
    HybridEdgePosPaymentCashContextReadKindV2 Kind,
    string Reason,
    HybridEdgePosPaymentCashContextV2? Context,
    HybridEdgePosPaymentCashContextWarmupIntentV2? WarmupIntent = null)
{
    /// <summary>
    /// Only this factory sets Context; WarmupIntent keeps its null default.
    /// </summary>
    internal static HybridEdgePosPaymentCashContextReadResultV2 Available(HybridEdgePosPaymentCashContextV2 context) => new(
        Kind: HybridEdgePosPaymentCashContextReadKindV2.Available,
        Reason: "edge_pos_cash_context_available",
        Context: context);

    /// <summary>
    /// Kind and reason come from the caller, and Context is always null.
    /// </summary>
    internal static HybridEdgePosPaymentCashContextReadResultV2 Rejected(
        HybridEdgePosPaymentCashContextReadKindV2 kind,
        string reason,
        HybridEdgePosPaymentCashContextWarmupIntentV2? warmupIntent = null) => new(
            Kind: kind,
            Reason: reason,
            Context: null,
            WarmupIntent: warmupIntent);
}
