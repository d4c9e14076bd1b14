/*
 * Carries the outcome of a discount operation on an order as one immutable record: disposition and
 * rejection details, three SHA-256 values, order versions, decimal amounts, and immutable arrays
 * of intents.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares each ImmutableArray member by its underlying array reference, so two
/// results built with separate but identical arrays are not equal.
/// </summary>
public sealed record PosOrderDiscountResult(
    PosOrderDiscountDisposition Disposition,
    string RejectionCode,
    string RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    bool IsIdempotentReplay,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    decimal ManualDiscountAmount,
    decimal CampaignDiscountAmount,
    decimal TotalDiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal TenderPaidTotal,
    decimal AmountDue,
    decimal ChangeAmount,
    string Status,
    PosOrderDiscountIdempotencyIntent IdempotencyIntent,
    ImmutableArray<PosOrderDiscountLedgerIntent> LedgerIntents,
    ImmutableArray<PosOrderDiscountAuditIntent> AuditIntents,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents);
