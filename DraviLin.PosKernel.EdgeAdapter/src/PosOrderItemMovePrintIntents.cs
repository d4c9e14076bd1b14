/*
 * Builds the kitchen ticket for an accepted move of order items from one table's order to
 * another's. KitchenLines picks which lines of the resulting target order get printed.
 * CreateForMove checks the timestamp and uses Title and KitchenLine to serialize a KITCHEN
 * payload. It then passes that JSON, with a single "kitchen.order-updated" side effect, to the
 * print-intent planner. Results that are not accepted, or that leave nothing to print, produce an
 * empty array instead of a ticket.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.PosKernel.Printing;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Produces the kitchen ticket that belongs to an accepted item move.
/// Source lines are never included.
/// A target-side reference is included only when the target now prepares it.
/// </summary>
public static class PosOrderItemMovePrintIntents
{
    public const string CommandType = "order.items-moved";
    public const string MovedTitle = "TAŞINDI";

    /// <summary>
    /// If either table name is blank, only the bare title is used; otherwise both names are
    /// trimmed, so ("Masa 1 ", "Masa 4") gives "TAŞINDI: Masa 1 → Masa 4".
    /// </summary>
    public static string Title(string sourceTableName, string targetTableName) =>
        string.IsNullOrWhiteSpace(sourceTableName) || string.IsNullOrWhiteSpace(targetTableName)
            ? MovedTitle
            : $"{MovedTitle}: {sourceTableName.Trim()} → {targetTableName.Trim()}";

    public static ImmutableArray<PosOpenOrderItemSnapshot> KitchenLines(PosOrderItemMoveResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A rejected result, a missing target order or no moved lines all mean there is nothing to
        // print, so the result is empty rather than an error.
        if (result.Disposition != PosOrderItemMoveDisposition.Accepted ||
            result.ResultingTargetOrder is null ||
            result.MovedLines.IsDefaultOrEmpty)
            return ImmutableArray<PosOpenOrderItemSnapshot>.Empty;
        // Lines are taken from the resulting target order and matched by ordinal id against the
        // moved lines. Target lines that were not moved are dropped, and so are lines with no
        // product, a quantity of zero or less, or that PosHeldLineRule does not report as fired.
        var moved = result.MovedLines
            .Select(line => line.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        return result.ResultingTargetOrder.Items
            .Where(item => moved.Contains(item.OrderItemStableSyncId)
                && item.ProductStableSyncId is not null
                && item.Quantity > 0m
                && PosHeldLineRule.IsFired(item))
            .ToImmutableArray();
    }

    public static ImmutableArray<PosOperationBoundPrintIntentV1> CreateForMove(
        string operationId,
        PosOrderItemMoveResult result,
        string sourceTableName,
        string targetTableName,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The time must be set and have a zero offset, so a value at +03:00 throws even if it
        // names the same instant.
        if (createdAtUtc == default || createdAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("The moved-items ticket needs its UTC creation time.", nameof(createdAtUtc));
        ImmutableArray<PosOpenOrderItemSnapshot> items = KitchenLines(result);
        if (items.IsEmpty) return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
        PosOpenOrderSnapshot order = result.ResultingTargetOrder!;

        var payload = new
        {
            Target = "KITCHEN",
            Title = Title(sourceTableName, targetTableName),
            Copies = 0,
            OrderStableSyncId = order.OrderStableSyncId,
            OrderNumber = order.OrderStableSyncId.Replace("-", string.Empty, StringComparison.Ordinal)[..8],
            order.OrderType,
            TableName = targetTableName,
            Items = items.Select(KitchenLine).ToArray(),
            CreatedAt = createdAtUtc,
        };
        string contentJson = JsonSerializer.Serialize(payload);
        // The side effect is keyed by the target order id; the planner's result is returned
        // unchanged.
        return PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(
            operationId,
            CommandType,
            [new PosSideEffectIntent("kitchen.order-updated", order.OrderStableSyncId)],
            contentJson);
    }

    /// <summary>
    /// Exact printer-placeholder mapping.
    /// </summary>
    public static object KitchenLine(PosOpenOrderItemSnapshot item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Falls back to the product id when there is no name; the null-forgiving operators rely on
        // KitchenLines having excluded lines without a product id.
        var product = item.ProductName ?? item.ProductStableSyncId!;
        // A variant is appended in parentheses, so "Çay" with variant "Büyük" prints as "Çay
        // (Büyük)".
        var display = string.IsNullOrWhiteSpace(item.VariantName)
            ? product
            : $"{product} ({item.VariantName})";
        return new
        {
            Name = display,
            Qty = item.Quantity,
            ProductId = item.ProductStableSyncId!,
            LineId = item.OrderItemStableSyncId,
            Note = item.Notes,
            SelectedOptions = (item.SelectedOptions.IsDefault
                    ? (IEnumerable<string>)Array.Empty<string>()
                    : item.SelectedOptions.Select(option => option.OptionName))
                .Select(optionName => new { Name = optionName })
                .ToArray(),
        };
    }
}
