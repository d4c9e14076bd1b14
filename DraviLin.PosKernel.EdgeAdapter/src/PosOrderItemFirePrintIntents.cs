/*
 * Turns an accepted item-fire result into kitchen print intents. KitchenLines picks the fired
 * lines from the resulting order, and the result-based overload passes them with the order id and
 * type to the lower-level overload. That overload checks its input, serializes a JSON ticket and
 * hands it to the print-intent planner. Whenever no line with a positive quantity remains, it
 * returns an empty array instead.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.PosKernel.Printing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Projects the neutral kernel's official fired-line facts into a durable print
/// request. The EdgeAdapter owns only the kernel fact → frozen ticket mapping.
/// </summary>
public static class PosOrderItemFirePrintIntents
{
    public const string CommandType = "order.items-fired";
    public const string FiredTitle = "MARŞ";

    /// <summary>The kernel's official fired-line projection for the created intent.</summary>
    public static ImmutableArray<PosOpenOrderItemSnapshot> KitchenLines(
        PosOrderItemFireResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A non-accepted disposition, a missing resulting order, or a default or empty id list
        // means there is nothing fired to print.
        if (result.Disposition != PosOrderItemFireDisposition.Accepted
            || result.ResultingOrder is not { } order
            || result.FiredOrderItemStableSyncIds.IsDefaultOrEmpty)
        {
            return [];
        }
        // The lookup compares ids ordinally, and ToDictionary throws if the order holds two items
        // with the same stable id.
        var byId = order.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // The output follows the fired-id order, not the order's item order. An id missing from
        // the order throws, and lines with a quantity of zero or less are dropped.
        return result.FiredOrderItemStableSyncIds.Select(id =>
            byId.TryGetValue(id, out var line)
                ? line
                : throw new ArgumentException(
                    "A fired line is missing from the resulting order.",
                    nameof(result))).Where(item => item.Quantity > 0m).ToImmutableArray();
    }

    public static ImmutableArray<PosOperationBoundPrintIntentV1> CreateForFire(
        string operationId,
        PosOrderItemFireResult result,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(result);
        RequireUtc(createdAtUtc);
        var lines = KitchenLines(result);
        // ResultingOrder is non-null here because KitchenLines returns an empty array whenever the
        // order is missing.
        return lines.IsEmpty
            ? []
            : CreateForFire(
                operationId,
                result.ResultingOrder!.OrderStableSyncId,
                result.ResultingOrder.OrderType,
                lines,
                createdAtUtc);
    }

    public static ImmutableArray<PosOperationBoundPrintIntentV1> CreateForFire(
        string operationId,
        string orderStableSyncId,
        string orderType,
        IReadOnlyList<PosOpenOrderItemSnapshot> firedLines,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(firedLines);
        RequireUtc(createdAtUtc);
        // Only the hyphenated 36-character GUID form passes, which also guarantees that the
        // eight-character seed slice below succeeds.
        if (!Guid.TryParseExact(orderStableSyncId, "D", out _))
        {
            throw new ArgumentException(
                "The MARŞ ticket needs the order's stable id.",
                nameof(orderStableSyncId));
        }
        var lines = firedLines.Where(item => item.Quantity > 0m).ToArray();
        if (lines.Length == 0) return [];
        // orderNo is fixed at 0, and the seed is the first eight hex digits of the id with hyphens
        // removed; for example, 1b4e28ba-2fa1-11d2-883f-0016d3cca427 gives 1b4e28ba.
        var payload = JsonSerializer.Serialize(new
        {
            destination = "KITCHEN",
            title = FiredTitle,
            orderNo = 0,
            orderStableSyncId,
            orderNoSeed = orderStableSyncId.Replace("-", string.Empty, StringComparison.Ordinal)[..8],
            orderType,
            lines = lines.Select(KitchenLine).ToArray(),
            createdAtUtc
        });
        return PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(
            operationId,
            CommandType,
            [new PosSideEffectIntent("kitchen.order-updated", orderStableSyncId)],
            payload);
    }

    private static void RequireUtc(DateTimeOffset createdAtUtc)
    {
        // Rejects the default value and any non-zero offset, so a +03:00 time fails even when it
        // names the same instant.
        if (createdAtUtc == default || createdAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The MARŞ ticket needs its UTC creation time.", nameof(createdAtUtc));
        }
    }

    private static object KitchenLine(PosOpenOrderItemSnapshot item)
    {
        // Falls back from the product name to the product id, then to a fixed label.
        var productName = item.ProductName ?? item.ProductStableSyncId ?? "Menü";
        var name = string.IsNullOrWhiteSpace(item.VariantName)
            ? productName
            : $"{productName} ({item.VariantName})";
        return new
        {
            name,
            quantity = item.Quantity,
            productStableSyncId = item.ProductStableSyncId,
            orderItemStableSyncId = item.OrderItemStableSyncId,
            notes = item.Notes,
            options = (item.SelectedOptions.IsDefault ? Enumerable.Empty<string>()
                : item.SelectedOptions.Select(option => option.OptionName)).Select(optionName => new
                {
                    name = optionName
                }).ToArray()
        };
    }
}
