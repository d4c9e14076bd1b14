/*
 * Plans printer intents for a payment. The payload first gains per-line tax rates, and then the
 * kernel side effects are planned. A standalone receipt intent keyed by the payment id is added
 * only when the side effects produce nothing.
 */
using System;
using System.Linq;
using DraviLin.PosKernel.Printing;
using System.Text.Json.Nodes;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosPaymentReceiptPrintIntents
{
	public static System.Collections.Immutable.ImmutableArray<PosOperationBoundPrintIntentV1> Create(
		string operationId,
		string commandType,
		PosPaymentCreateResult result,
		string payload,
		bool autoPrintReceipts)
	{
		ArgumentNullException.ThrowIfNull(result);
		payload = WithLineTaxRates(payload, result.ResultingOrder);
		var side = PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(
			operationId,
			commandType,
			result.SideEffectIntents,
			payload);
		// Repeat payments can reuse side-effect idempotency; receipt completion never does.
		if (!side.IsDefaultOrEmpty ||
			!autoPrintReceipts ||
			result.Disposition != PosPaymentCreateDisposition.Accepted ||
			result.ResultingOrder is null ||
			string.IsNullOrWhiteSpace(result.PaymentStableSyncId))
		{
			return side;
		}

		// Reached only when auto-print is on, the payment was accepted, an order is present and
		// the payment id is not blank.
		return [new PosOperationBoundPrintIntentV1(
			"printer.dispatch.operation-bound-v1",
			operationId,
			commandType,
			"RECEIPT",
			"RECEIPT",
			result.PaymentStableSyncId,
			payload)];
	}

	public static string WithLineTaxRates(string payload, PosOpenOrderSnapshot? order)
	{
		// Rows are matched to order items by position, so nothing changes unless the payload's
		// items array has exactly as many rows; with three items and only the second taxed, only
		// row 1 gains taxPercentage.
		if (order is null || order.Items.IsDefault || !order.Items.Any(item => item.TaxPercentage.HasValue))
			return payload;
		if (JsonNode.Parse(payload) is not JsonObject root ||
			root["items"] is not JsonArray rows ||
			rows.Count != order.Items.Length)
			return payload;
		for (var index = 0; index < rows.Count; index++)
		{
			if (order.Items[index].TaxPercentage is { } percentage &&
				rows[index] is JsonObject row)
				row["taxPercentage"] = percentage;
		}
		return root.ToJsonString();
	}
}
