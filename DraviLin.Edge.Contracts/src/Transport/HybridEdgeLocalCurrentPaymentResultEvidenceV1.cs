/*
 * Immutable JSON contract records for a local payment outcome, holding order totals, the resulting
 * items and an optional cash shift change, with each property bound to an explicit JSON name.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Only CashMovement has an ignore attribute, so it alone is dropped from written JSON when null;
/// the three other optional amounts also default to null but have no such attribute.
/// </summary>
public sealed record HybridEdgeLocalCurrentPaymentResultEvidenceV1(
   [property: JsonPropertyName("status")]
   string Status,
   [property: JsonPropertyName("resultingOrderVersion")]
   long ResultingOrderVersion,
   [property: JsonPropertyName("amountPaid")]
   decimal AmountPaid,
   [property: JsonPropertyName("amountDue")]
   decimal AmountDue,
   [property: JsonPropertyName("changeAmount")]
   decimal ChangeAmount,
   [property: JsonPropertyName("resultingItems")]
   ImmutableArray<HybridEdgeLocalCurrentPaymentResultingItemV1> ResultingItems,
   [property: JsonPropertyName("capturedAmount")]
   decimal? CapturedAmount = null,
   [property: JsonPropertyName("tenderedAmount")]
   decimal? TenderedAmount = null,
   [property: JsonPropertyName("finalAmount")]
   decimal? FinalAmount = null,
   [property: JsonPropertyName("cashMovement")]
   [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
   HybridEdgeLocalCurrentCashResultEvidenceV1? CashMovement = null);

/// <summary>
/// Pairs the cash shift version and expected closing amount from before the payment with the
/// expected closing amount that results from it.
/// </summary>
public sealed record HybridEdgeLocalCurrentCashResultEvidenceV1(
   [property: JsonPropertyName("previousCashShiftVersion")]
   long PreviousCashShiftVersion,
   [property: JsonPropertyName("previousExpectedClosingAmount")]
   decimal PreviousExpectedClosingAmount,
   [property: JsonPropertyName("resultingExpectedClosingAmount")]
   decimal ResultingExpectedClosingAmount);

/// <summary>
/// Describes one resulting order item by its stable sync id, along with its version, paid quantity
/// and status.
/// </summary>
public sealed record HybridEdgeLocalCurrentPaymentResultingItemV1(
   [property: JsonPropertyName("orderItemStableSyncId")]
   string OrderItemStableSyncId,
   [property: JsonPropertyName("version")]
   long Version,
   [property: JsonPropertyName("quantityPaid")]
   decimal QuantityPaid,
   [property: JsonPropertyName("status")]
   string Status);
