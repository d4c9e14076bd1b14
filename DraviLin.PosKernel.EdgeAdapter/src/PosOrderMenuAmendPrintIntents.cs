/*
 * Builds the print intents for an accepted menu amend on an open order. CreateKitchen validates
 * the result and timestamp, then asks CreateCancellation for an intent covering removed lines that
 * had reached the kitchen. When lines were added, it also builds one kitchen ticket listing the
 * optional menu header and each added line. The addition intents come first in the returned array,
 * followed by the cancellation intents. KitchenLineIds returns stable ids in the same order as the
 * addition ticket's rows.
 */
using System;
using System.Linq;
using DraviLin.PosKernel.Printing;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Plans printer jobs atomically with a compensating menu amend: additions are a follow-up
/// kitchen ticket, removals are a cancellation ticket.
/// </summary>

public static class PosOrderMenuAmendPrintIntents
{
	/// <summary>
	/// Used by both the addition and the cancellation intents of an amend.
	/// </summary>
	public const string CommandType = "order.menu-amended";

	public static ImmutableArray<PosOperationBoundPrintIntentV1> CreateKitchen(
		string operationId,
		PosOrderMenuAmendResult result,
		DateTimeOffset createdAtUtc)
	{
		ArgumentNullException.ThrowIfNull(result);
		if (result.Disposition != PosOrderMenuAmendDisposition.Accepted ||
			result.ResultingOrder is null ||
			(result.AddedLines.IsDefaultOrEmpty && result.RemovedLines.IsDefaultOrEmpty))
		{
			return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
		}

		// Reached only for results that will print; default is rejected explicitly because it has
		// a zero offset.
		if (createdAtUtc == default || createdAtUtc.Offset != TimeSpan.Zero)
		{
			throw new ArgumentException("The menu change ticket needs its UTC creation time.", nameof(createdAtUtc));
		}

		// Computed before the addition check, so an amend that only removed lines still returns
		// its cancellation ticket.
		var cancellations = CreateCancellation(operationId, result, result.ResultingOrder, createdAtUtc);
		if (result.AddedLines.IsDefaultOrEmpty)
		{
			return cancellations;
		}

		// Notes are looked up from the resulting order by item id; an added line absent from it
		// gets null notes, and duplicate ids make ToDictionary throw.
		var notes = result.ResultingOrder.Items.ToDictionary(
			item => item.OrderItemStableSyncId,
			item => item.Notes,
			StringComparer.Ordinal);
		// The extra slot leaves room for the optional header row.
		var items = new List<object>(result.AddedLines.Length + 1);
		if (result.AddedHeader is { } header)
		{
			// The header row names the menu itself, with quantity 1 and no product id, and
			// precedes the added rows.
			items.Add(new
			{
				productName = header.MenuName,
				quantity = 1m,
				productSyncId = (string?)null,
				notes = (string?)null,
				options = Array.Empty<object>(),
			});
		}

		// Each added line is printed with a fixed quantity of 1 and its option names, or no
		// options when the array is default.
		items.AddRange(result.AddedLines.Select(line => (object)new
		{
			productName = line.ProductName,
			quantity = 1m,
			productSyncId = line.ProductStableSyncId,
			notes = notes.GetValueOrDefault(line.OrderItemStableSyncId),
			options = line.SelectedOptions.IsDefault
				? Array.Empty<object>()
				: line.SelectedOptions.Select(option => (object)new { name = option.OptionName }).ToArray(),
		}));

		// Unlike the item-change tickets, this payload has no title field.
		var payload = JsonSerializer.Serialize(new
		{
			printerRole = "KITCHEN",
			priority = 0,
			orderSyncId = result.ResultingOrder.OrderStableSyncId,
			orderNumber = result.ResultingOrder.OrderStableSyncId.Replace("-", string.Empty, StringComparison.Ordinal)[..8],
			orderType = result.ResultingOrder.OrderType,
			items,
			totals = new
			{
				total = result.ResultingOrder.TotalAmount,
				discount = result.ResultingOrder.DiscountAmount,
				tax = result.ResultingOrder.TaxAmount,
				final = result.ResultingOrder.FinalAmount,
			},
			createdAtUtc,
		});

		// Side effects are the result's own intents passed through WithKitchenTicket with the
		// kitchen.order-updated key and the order id.
		var addition = PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(
			operationId,
			CommandType,
			PosOperationBoundPrintIntentPlannerV1.WithKitchenTicket(
				result.SideEffectIntents,
				"kitchen.order-updated",
				result.ResultingOrder.OrderStableSyncId),
			payload);
		// Addition intents precede cancellation intents in the returned array.
		return addition.AddRange(cancellations);
	}

	/// <summary>
	/// Stable ids of the lines a menu amend appends to the order (the header first, then the
	/// added lines), or empty when the amend added nothing.
	/// </summary>
	public static IReadOnlyList<string> KitchenLineIds(PosOrderMenuAmendResult result)
	{
		ArgumentNullException.ThrowIfNull(result);
		// Unlike CreateKitchen, this does not check the resulting order, and an amend with only
		// removals returns empty.
		if (result.Disposition != PosOrderMenuAmendDisposition.Accepted ||
			result.AddedLines.IsDefaultOrEmpty)
		{
			return [];
		}

		var ids = new List<string>(result.AddedLines.Length + 1);
		if (result.AddedHeader is { } header)
		{
			ids.Add(header.OrderItemStableSyncId);
		}

		ids.AddRange(result.AddedLines.Select(line => line.OrderItemStableSyncId));
		return ids;
	}

	private static ImmutableArray<PosOperationBoundPrintIntentV1> CreateCancellation(
		string operationId,
		PosOrderMenuAmendResult result,
		PosOpenOrderSnapshot order,
		DateTimeOffset createdAtUtc)
	{
		if (result.RemovedLines.IsDefaultOrEmpty)
		{
			return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
		}

		// Lookups use the resulting order, so each removed line is expected to still appear there
		// with its details.
		var items = order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
		// A held line never reached the kitchen queue, so its now-removed copy is
		// omitted from the cancellation ticket — it would cancel a preparation that never existed.
		var cancelledLines = result.RemovedLines
			.Where(removed => !items.TryGetValue(removed.OrderItemStableSyncId, out var removedItem)
				|| !PosHeldLineRule.IsWaiting(removedItem))
			.ToArray();
		// When every removed line was held, no cancellation ticket is printed.
		if (cancelledLines.Length == 0)
		{
			return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
		}

		var lines = cancelledLines.Select(removed =>
		{
			// A removed line missing from the resulting order passes the filter above and fails
			// here, so ToArray surfaces it as an ArgumentException.
			if (!items.TryGetValue(removed.OrderItemStableSyncId, out var line))
			{
				throw new ArgumentException(
					"A removed menu line is missing from the resulting order.",
					nameof(result));
			}

			return (object)new
			{
				// The name falls back to the product id, then to a fixed label; the quantity is
				// the removed line's cancelled quantity, not the item's quantity.
				productName = line.ProductName ?? line.ProductStableSyncId ?? "Menü",
				quantity = removed.CancelledQuantity,
				cancellation = true,
				orderItemSyncId = line.OrderItemStableSyncId,
				productSyncId = line.ProductStableSyncId,
				options = line.SelectedOptions.IsDefault
					? Array.Empty<object>()
					: line.SelectedOptions.Select(option => (object)new { name = option.OptionName }).ToArray(),
			};
		}).ToArray();

		var payload = JsonSerializer.Serialize(new
		{
			printerRole = "KITCHEN_CANCELLATION",
			cancellation = true,
			title = "İPTAL",
			priority = 0,
			orderSyncId = order.OrderStableSyncId,
			orderNumber = order.OrderStableSyncId.Replace("-", string.Empty, StringComparison.Ordinal)[..8],
			orderType = order.OrderType,
			items = lines,
			createdAtUtc,
		});

		return PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(
			operationId,
			CommandType,
			[new PosSideEffectIntent("kitchen.order-item-cancelled", order.OrderStableSyncId)],
			payload);
	}
}
