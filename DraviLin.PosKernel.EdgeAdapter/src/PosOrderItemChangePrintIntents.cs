/*
 * Turns accepted item quantity, note and option changes on an open order into kitchen print
 * intents. Each public Create method returns empty when the result is rejected, the resulting
 * order is missing or no lines changed. Otherwise it checks the UTC timestamp and indexes the
 * resulting order's items by stable id. It then skips lines whose item is missing, has no product
 * id or is still held. The remaining lines become anonymous row objects through KitchenLine or
 * CancelledLine. Kitchen or Cancellation serialize those rows, with the order header, into one
 * JSON payload and hand it to the intent planner under a single side-effect key.
 */
using System;
using System.Linq;
using DraviLin.PosKernel.Printing;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
namespace DraviLin.PosKernel.EdgeAdapter;
/// <summary>
/// Plans operation-bound printer jobs for in-service quantity, note and option ticket changes.
/// </summary>

public static class PosOrderItemChangePrintIntents
{
	/// <summary>
	/// Command types passed to the planner; Cancellation always uses QuantityCommandType because
	/// only quantity decreases produce cancellation rows.
	/// </summary>
	public const string QuantityCommandType = "order.item-quantity-updated";
	public const string NoteCommandType = "order.item-note-updated";
	public const string OptionsCommandType = "order.item-options-replaced";
	/// <summary>
	/// Fixed ticket titles and line texts; NoteRemovedLine replaces a blank new note, and the two
	/// option texts annotate the previous selection.
	/// </summary>
	public const string AddedTitle = "EK";
	public const string ChangedTitle = "DEĞİŞTİ";
	public const string NoteChangedTitle = "NOT DEĞİŞTİ";
	public const string CancelledTitle = "İPTAL";
	public const string NoteRemovedLine = "Not kaldırıldı";
	public const string PreviousOptionsPrefix = "Önceki: ";
	public const string NoPreviousOptions = "Önceki: seçeneksiz";

	public static ImmutableArray<PosOperationBoundPrintIntentV1> CreateForQuantity(
		string operationId,
		PosOrderItemQuantityResult result,
		DateTimeOffset createdAtUtc)
	{
		ArgumentNullException.ThrowIfNull(result);
		if (result.Disposition != PosOrderItemQuantityDisposition.Accepted ||
			result.ResultingOrder is null ||
			result.UpdatedLines.IsDefaultOrEmpty)
		{
			return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
		}

		// Checked only after the early return, so a rejected result never validates its timestamp.
		RequireUtc(createdAtUtc);
		var itemsById = ItemsById(result.ResultingOrder);
		var added = new List<object>();
		var cancelled = new List<object>();
		foreach (var line in result.UpdatedLines)
		{
			if (!itemsById.TryGetValue(line.OrderItemStableSyncId, out var item) ||
				item.ProductStableSyncId is null)
			{
				continue;
			}

			if (PosHeldLineRule.IsWaiting(item))
			{
				// Held lines are not yet in the kitchen queue.
				continue;
			}

			// A positive delta prints the increase as a kitchen row, a negative delta prints its
			// magnitude as a cancellation row, and zero prints nothing; a delta of -2 gives a
			// cancelled row with quantity 2.
			if (line.QuantityDelta > 0m)
			{
				added.Add(KitchenLine(item, line.QuantityDelta, item.Notes, OptionNames(item.SelectedOptions)));
			}
			else if (line.QuantityDelta < 0m)
			{
				cancelled.Add(CancelledLine(item, -line.QuantityDelta));
			}
		}

		// Additions go into the builder before cancellations, so a mixed change returns the
		// kitchen intents first.
		var builder = ImmutableArray.CreateBuilder<PosOperationBoundPrintIntentV1>();
		if (added.Count > 0)
		{
			builder.AddRange(Kitchen(operationId, QuantityCommandType, result.ResultingOrder, AddedTitle, added, createdAtUtc));
		}

		if (cancelled.Count > 0)
		{
			builder.AddRange(Cancellation(operationId, result.ResultingOrder, cancelled, createdAtUtc));
		}

		return builder.ToImmutable();
	}

	public static ImmutableArray<PosOperationBoundPrintIntentV1> CreateForItemNote(
		string operationId,
		PosOrderItemNoteResult result,
		DateTimeOffset createdAtUtc)
	{
		ArgumentNullException.ThrowIfNull(result);
		if (result.Disposition != PosOrderItemNoteDisposition.Accepted ||
			result.ResultingOrder is null ||
			result.UpdatedLines.IsDefaultOrEmpty)
		{
			return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
		}

		RequireUtc(createdAtUtc);
		var itemsById = ItemsById(result.ResultingOrder);
		var notes = new List<object>();
		foreach (var line in result.UpdatedLines)
		{
			if (!itemsById.TryGetValue(line.OrderItemStableSyncId, out var item) ||
				item.ProductStableSyncId is null)
			{
				continue;
			}

			if (PosHeldLineRule.IsWaiting(item))
			{
				// Held lines are not yet in the kitchen queue.
				continue;
			}

			// Null and empty notes compare equal, but whitespace-only differs from empty, so
			// changing "" to " " prints a NoteRemovedLine row.
			if (!string.Equals(line.PreviousNotes ?? string.Empty, line.Notes ?? string.Empty, StringComparison.Ordinal))
			{
				// The row carries the item's full current quantity, not a delta.
				notes.Add(KitchenLine(
					item,
					item.Quantity,
					string.IsNullOrWhiteSpace(line.Notes) ? NoteRemovedLine : line.Notes,
					OptionNames(item.SelectedOptions)));
			}
		}

		return notes.Count == 0
			? ImmutableArray<PosOperationBoundPrintIntentV1>.Empty
			: Kitchen(operationId, NoteCommandType, result.ResultingOrder, NoteChangedTitle, notes, createdAtUtc);
	}

	public static ImmutableArray<PosOperationBoundPrintIntentV1> CreateForOptions(
		string operationId,
		PosOrderItemOptionsResult result,
		PosOpenOrderSnapshot? inputOrder,
		DateTimeOffset createdAtUtc)
	{
		ArgumentNullException.ThrowIfNull(result);
		if (result.Disposition != PosOrderItemOptionsDisposition.Accepted ||
			result.ResultingOrder is null ||
			result.ChangedLines.IsDefaultOrEmpty)
		{
			return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
		}

		RequireUtc(createdAtUtc);
		var resulting = ItemsById(result.ResultingOrder);
		// Without an input order no previous options are known, so every changed line prints with
		// no previous-options annotation.
		var previous = inputOrder is null ? null : ItemsById(inputOrder);
		var changed = new List<object>();
		foreach (var line in result.ChangedLines)
		{
			if (!resulting.TryGetValue(line.OrderItemStableSyncId, out var item) || item.ProductStableSyncId is null)
			{
				continue;
			}

			if (PosHeldLineRule.IsWaiting(item))
			{
				continue;
			}

			// Options come from the changed line, while quantity and notes come from the resulting
			// item.
			var options = OptionNames(line.SelectedOptions);
			if (previous is not null && previous.TryGetValue(line.OrderItemStableSyncId, out var before))
			{
				var previousOptions = OptionNames(before.SelectedOptions);
				// Ordinal and order-sensitive, so the same names in another order still count as a
				// change and print.
				if (previousOptions.SequenceEqual(options, StringComparer.Ordinal))
				{
					continue;
				}

				// Appends the old selection as an extra option row: previous [Large] and new
				// [Large, Extra] give Large, Extra, then PreviousOptionsPrefix plus Large; an
				// empty previous set gives NoPreviousOptions.
				options = options.Add(previousOptions.IsEmpty
					? NoPreviousOptions
					: PreviousOptionsPrefix + string.Join(", ", previousOptions));
			}

			changed.Add(KitchenLine(item, item.Quantity, item.Notes, options));
		}

		return changed.Count == 0
			? ImmutableArray<PosOperationBoundPrintIntentV1>.Empty
			: Kitchen(operationId, OptionsCommandType, result.ResultingOrder, ChangedTitle, changed, createdAtUtc);
	}

	private static ImmutableArray<PosOperationBoundPrintIntentV1> Kitchen(
		string operationId,
		string commandType,
		PosOpenOrderSnapshot order,
		string title,
		IReadOnlyList<object> items,
		DateTimeOffset createdAtUtc)
	{
		// Anonymous property names become the JSON keys as written, and rows typed as object are
		// serialized by their runtime anonymous types.
		var payload = JsonSerializer.Serialize(new
		{
			printerRole = "KITCHEN",
			title,
			priority = 0,
			orderSyncId = order.OrderStableSyncId,
			orderNumber = DisplayNumber(order),
			orderType = order.OrderType,
			items,
			totals = new
			{
				total = order.TotalAmount,
				discount = order.DiscountAmount,
				tax = order.TaxAmount,
				final = order.FinalAmount,
			},
			createdAtUtc,
		});

		// The planner receives one kitchen.order-updated side effect keyed by the order id, and
		// its returned intents are the result.
		return PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(
			operationId,
			commandType,
			[new PosSideEffectIntent("kitchen.order-updated", order.OrderStableSyncId)],
			payload);
	}

	private static ImmutableArray<PosOperationBoundPrintIntentV1> Cancellation(
		string operationId,
		PosOpenOrderSnapshot order,
		IReadOnlyList<object> items,
		DateTimeOffset createdAtUtc)
	{
		// Unlike the Kitchen payload, this one carries a cancellation flag and no totals.
		var payload = JsonSerializer.Serialize(new
		{
			printerRole = "KITCHEN_CANCELLATION",
			cancellation = true,
			title = CancelledTitle,
			priority = 0,
			orderSyncId = order.OrderStableSyncId,
			orderNumber = DisplayNumber(order),
			orderType = order.OrderType,
			items,
			createdAtUtc,
		});

		return PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(
			operationId,
			QuantityCommandType,
			[new PosSideEffectIntent("kitchen.order-item-cancelled", order.OrderStableSyncId)],
			payload);
	}

	/// <summary>
	/// Builds one kitchen row; productName falls back to the product id when the name is null, and
	/// callers have already skipped items without a product id.
	/// </summary>
	private static object KitchenLine(
		PosOpenOrderItemSnapshot item,
		decimal quantity,
		string? notes,
		ImmutableArray<string> options) =>
		new
		{
			productName = item.ProductName ?? item.ProductStableSyncId,
			quantity,
			productSyncId = item.ProductStableSyncId,
			orderItemSyncId = item.OrderItemStableSyncId,
			notes,
			options = options.Select(name => new { name }).ToArray(),
		};

	/// <summary>
	/// Like KitchenLine but flagged as a cancellation, without notes, and listing the item's
	/// current options.
	/// </summary>
	private static object CancelledLine(PosOpenOrderItemSnapshot item, decimal quantity) =>
		new
		{
			productName = item.ProductName ?? item.ProductStableSyncId,
			quantity,
			cancellation = true,
			orderItemSyncId = item.OrderItemStableSyncId,
			productSyncId = item.ProductStableSyncId,
			options = OptionNames(item.SelectedOptions).Select(name => new { name }).ToArray(),
		};

	/// <summary>
	/// Enumerating a default ImmutableArray throws, so a default array maps to empty, which lets
	/// callers compare and count options safely.
	/// </summary>
	private static ImmutableArray<string> OptionNames(ImmutableArray<PosOrderCreateSelectedOptionResult> options) =>
		options.IsDefault ? [] : options.Select(option => option.OptionName).ToImmutableArray();

	/// <summary>
	/// ToDictionary throws if two items share a stable id; lookups are ordinal.
	/// </summary>
	private static Dictionary<string, PosOpenOrderItemSnapshot> ItemsById(PosOpenOrderSnapshot order) =>
		order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);

	/// <summary>
	/// Strips hyphens and keeps the first eight characters, so an id starting 1a2b3c4d-5e6f yields
	/// 1a2b3c4d; fewer than eight remaining characters make the range throw.
	/// </summary>
	private static string DisplayNumber(PosOpenOrderSnapshot order) =>
		order.OrderStableSyncId.Replace("-", string.Empty, StringComparison.Ordinal)[..8];

	private static void RequireUtc(DateTimeOffset createdAtUtc)
	{
		// The default value has a zero offset, so it is rejected explicitly; any non-zero offset
		// is rejected even when it names a valid instant.
		if (createdAtUtc == default || createdAtUtc.Offset != TimeSpan.Zero)
		{
			throw new ArgumentException("The item change ticket needs its UTC creation time.", nameof(createdAtUtc));
		}
	}
}
