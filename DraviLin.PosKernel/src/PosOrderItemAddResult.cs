/*
 * Immutable result of adding items to an open order, carrying a disposition with rejection code
 * and message, previous and resulting order versions, money totals, added lines, stock and
 * side-effect intents, and the resulting order snapshot.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public sealed record PosOrderItemAddResult(PosOrderItemAddDisposition Disposition,string RejectionCode,string RejectionMessage,string KernelInputSha256,string KernelResultSha256,string OrderStableSyncId,long PreviousOrderVersion,long ResultingOrderVersion,decimal TotalAmount,decimal DiscountAmount,decimal TaxAmount,decimal FinalAmount,decimal AmountPaid,decimal AmountDue,decimal ChangeAmount,string Status,ImmutableArray<PosOrderItemAddLineResult> AddedLines,ImmutableArray<PosStockMovementIntent> StockIntents,ImmutableArray<PosSideEffectIntent> SideEffectIntents,PosOpenOrderSnapshot ResultingOrder)
{
    /// <summary>
    /// Omitted from JSON output when null; as an init property outside the positional parameters,
    /// it is set through an object initializer or a with expression.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public PosOrderItemQuantityCampaignRepricingResult? CampaignRepricing{get;init;}
}
