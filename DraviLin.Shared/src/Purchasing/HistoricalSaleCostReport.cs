/*
 * Defines the rows and wrapper of a historical sale cost report, and reads an order item's
 * inventory lifecycle ledger history to add up the FIFO consumption cost stored as JSON on its
 * components. It also decides whether that cost is complete. Read first checks the latest ledger
 * entry for quantity still reserved. It then checks every consuming component's cost record and
 * adds its known cost.
 */
using System.Text.Json;
using DraviLin.Shared.Models;

namespace DraviLin.Shared.Purchasing;

public sealed record HistoricalSaleCostRow(
    int OrderId,
    string OrderNumber,
    DateTimeOffset SoldAt,
    string Currency,
    decimal GrossSalesAfterRefunds,
    decimal? NetSales,
    decimal? Cost,
    decimal? GrossProfit,
    decimal? MarginPercent,
    decimal KnownCost,
    string Issue);

public sealed record HistoricalSaleCostReport(
    DateTimeOffset AsOf,
    bool Truncated,
    IReadOnlyList<HistoricalSaleCostRow> Rows);

public static class SaleConsumptionCostEvidence
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static (bool Complete, decimal KnownCost) Read(
        IEnumerable<InventoryOrderItemLifecycleLedger> itemHistory)
    {
        // The history is copied to an array once because it is enumerated twice, by MaxBy and by
        // SelectMany.
        var history = itemHistory.ToArray();
        if (history.Length == 0)
        {
            return (false, 0m);
        }

        var latest = history.MaxBy(l => l.ResultingLifecycleVersion)!;
        // Only the latest entry decides whether reservations are fully settled, and a latest entry
        // with no components counts as incomplete.
        var complete = latest.Components.Count > 0 &&
            latest.Components.All(c => c.ReservedBaseQuantity == 0m);
        var knownCost = 0m;
        // Components from every entry are checked, not just the latest, so consumptions and their
        // reversals all add to the known cost.
        foreach (var component in history.SelectMany(l => l.Components)
                     .Where(c => c.ConsumedDelta != 0m))
        {
            SaleConsumptionCost? cost;
            try
            {
                cost = component.ConsumptionCostJson is null
                    ? null
                    : JsonSerializer.Deserialize<SaleConsumptionCost>(component.ConsumptionCostJson, Json);
            }
            catch (JsonException)
            {
                // Unreadable JSON makes the result incomplete, but the loop continues so the other
                // components still add their cost.
                complete = false;
                continue;
            }
            // The sign lets one set of checks cover reversals: for a ConsumedDelta of -3, every
            // allocation and the uncosted quantity must be zero or negative.
            var sign = Math.Sign(component.ConsumedDelta);
            // Example that passes: Quantity 5 equals ConsumedDelta 5, and allocations of 3 and 1
            // plus uncosted 1 sum back to 5.
            if (cost is null || cost.Version != 1 || cost.Method != "FIFO" ||
                cost.Quantity != component.ConsumedDelta ||
                cost.UncostedQuantity * sign < 0m ||
                cost.Allocations is null ||
                cost.Allocations.Any(a => a.Quantity * sign <= 0m || a.UnitCost < 0m) ||
                cost.Allocations.Sum(a => a.Quantity) + cost.UncostedQuantity
                != cost.Quantity)
            {
                complete = false;
                continue;
            }

            knownCost += cost.KnownCost;
            complete &= cost.IsComplete;
        }
        return (complete, knownCost);
    }
}
