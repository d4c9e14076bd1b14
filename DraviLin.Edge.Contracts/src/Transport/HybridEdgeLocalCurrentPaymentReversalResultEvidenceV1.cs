using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Final-read payment reversal evidence.
/// </summary>
public sealed record HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("resultingOrderVersion")] long ResultingOrderVersion,
    [property: JsonPropertyName("amountPaid")] decimal AmountPaid,
    [property: JsonPropertyName("amountDue")] decimal AmountDue,
    [property: JsonPropertyName("finalAmount")] decimal FinalAmount,
    [property: JsonPropertyName("reversedAmount")] decimal ReversedAmount,
    [property: JsonPropertyName("paymentSourceOperationId")] string PaymentSourceOperationId,
    [property: JsonPropertyName("resultingItems")] ImmutableArray<HybridEdgeLocalCurrentPaymentResultingItemV1> ResultingItems,
    [property: JsonPropertyName("cashMovement"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    HybridEdgeLocalCurrentCashResultEvidenceV1? CashMovement = null);
