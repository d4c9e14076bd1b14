/*
 * Carries the outcome of an order item quantity command: its disposition, optional rejection
 * details, SHA-256 fields for the command, prior state and result, the order versions before and
 * after, recomputed amounts, and stock, audit and side-effect intents alongside the resulting
 * order snapshot.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares the ImmutableArray members by their underlying array reference, so two
/// results with equal contents but separately built arrays are unequal.
/// </summary>
public sealed record PosOrderItemQuantityResult(
    PosOrderItemQuantityDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    decimal TotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal AmountPaid,
    decimal AmountDue,
    decimal ChangeAmount,
    string Status,
    ImmutableArray<PosOrderItemQuantityLineResult> UpdatedLines,
    ImmutableArray<PosOrderItemQuantityStockIntent> StockIntents,
    ImmutableArray<PosOrderItemQuantityAuditIntent> AuditIntents,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents,
    PosOpenOrderSnapshot ResultingOrder)
{
    /// <summary>
    /// Set only through an initializer, so it is left out of the constructor and Deconstruct, and
    /// it is dropped from serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PosOrderItemQuantityCampaignRepricingResult? CampaignRepricing { get; init; }
}
