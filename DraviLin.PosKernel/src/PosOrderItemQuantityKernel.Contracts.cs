/*
 * Declares immutable records for the outcome of an order item quantity change: per-line before and
 * after quantity and price, campaign repricing against the prior ledger, stock movement intents
 * and audit intents.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed record PosOrderItemQuantityLineResult(
	string OrderItemStableSyncId,
	decimal PreviousQuantity,
	decimal Quantity,
	decimal QuantityDelta,
	decimal PreviousTotalPrice,
	decimal TotalPrice,
	string Status);

public sealed record PosOrderItemQuantityCampaignRepricingResult(
	PosOrderCampaignLedgerSnapshot PreviousLedger,
	ImmutableArray<PosOrderItemQuantityCampaignRepricingEntry> Entries)
{
	/// <summary>
	/// System.Text.Json omits this property from serialized output while it is null, so results
	/// without a manual discount carry no such field.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public decimal? ManualDiscountAmount { get; init; }
}

public sealed record PosOrderItemQuantityStockIntent(
	string TargetKind,
	string TargetStableSyncId,
	string StockUnitStableSyncId,
	decimal QuantityDelta,
	string SourceOrderItemStableSyncId);

public sealed record PosOrderItemQuantityAuditIntent(
	string OrderStableSyncId,
	string OrderItemStableSyncId,
	decimal PreviousQuantity,
	decimal Quantity,
	string UserId,
	DateTimeOffset OccurredAtUtc);
