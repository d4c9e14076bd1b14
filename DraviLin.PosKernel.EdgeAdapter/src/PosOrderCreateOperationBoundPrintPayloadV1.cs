/*
 * Turns one accepted order-create result into JSON print payloads and then into operation-bound
 * print intents. The payload class builds a kitchen-shaped document from the result lines, with
 * notes taken from the originating body or command and matched by index, and it can drop lines
 * that the held-line rule marks as waiting. The intents class adds a kitchen intent through the
 * planner only when at least one kitchen line exists. It derives the receipt by reparsing the
 * variant that keeps held lines and adding pricing fields to each line, which relies on items
 * matching result.Lines index for index.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Derives transport-neutral receipt and kitchen payloads from exactly one accepted
/// <see cref="PosOrderCreateResult"/>.
/// </summary>
public static class PosOrderCreateOperationBoundPrintPayloadV1
{
    public static string Create(
        DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderCreateBodyV1 order,
        PosOrderCreateResult result,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Notes are gathered by position, and the private Create throws if their count differs
        // from result.Lines, so body items and result lines must be in the same order.
        return Create(order.OrderType, [.. order.Items.Select(static item => item.Notes)], result, createdAtUtc, includeHeldLines: false);
    }

    public static string Create(
        PosOrderCreateCommand command,
        PosOrderCreateResult result,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(command);
        return Create(command.OrderType, [.. command.Items.Select(static item => item.Notes)], result, createdAtUtc, includeHeldLines: false);
    }

    /// <summary>
    /// Keeps waiting lines, so the items array lines up one-to-one with result.Lines; the receipt
    /// builder depends on that alignment.
    /// </summary>
    internal static string CreateWithHeldLines(
        PosOrderCreateCommand command,
        PosOrderCreateResult result,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(command);
        return Create(command.OrderType, [.. command.Items.Select(static item => item.Notes)], result, createdAtUtc, includeHeldLines: true);
    }

    internal static string CreateWithHeldLines(
        DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderCreateBodyV1 order,
        PosOrderCreateResult result,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(order);
        return Create(order.OrderType, [.. order.Items.Select(static item => item.Notes)], result, createdAtUtc, includeHeldLines: true);
    }

    public static IReadOnlyList<string> KitchenLineIds(PosOrderCreateResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A default or empty Lines gives an empty list; otherwise each non-held line contributes
        // its stable id in "D" GUID form.
        return result.Lines.IsDefaultOrEmpty
            ? []
            : [.. Enumerable.Range(0, result.Lines.Length)
                .Where(index => !IsHeldLine(result, index))
                .Select(index => result.Lines[index].LineStableId.ToString("D"))];
    }

    public static bool HasKitchenLines(PosOrderCreateResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A default or empty Lines counts as having kitchen lines, while a non-empty array needs
        // at least one line that is not held; for example, two lines that are both waiting give
        // false.
        return result.Lines.IsDefaultOrEmpty
               || Enumerable.Range(0, result.Lines.Length).Any(index => !IsHeldLine(result, index));
    }

    private static string Create(
        string orderType,
        IReadOnlyList<string> lineNotes,
        PosOrderCreateResult result,
        DateTimeOffset createdAtUtc,
        bool includeHeldLines)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Invalid evidence throws rather than returning a result; the timestamp must be
        // non-default and at offset zero, so a value at +02:00 is refused.
        if (!result.Accepted
            || result.OrderStableId is not { } orderId
            || result.Lines.IsDefaultOrEmpty
            || result.Lines.Length != lineNotes.Count
            || createdAtUtc == default
            || createdAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("Accepted order-create print evidence is incomplete.", nameof(result));

        // ticketNumber is the first 8 hex characters of the order id in "N" form, and discount is
        // fixed at 0 here; the receipt path overwrites it.
        return JsonSerializer.Serialize(new
        {
            kind = "KITCHEN",
            copyIndex = 0,
            ticketId = orderId.ToString("D"),
            ticketNumber = orderId.ToString("N")[..8],
            orderType,
            items = Enumerable.Range(0, result.Lines.Length)
                .Select(index => (Line: result.Lines[index], Index: index))
                .Where(value => includeHeldLines || !IsHeldLine(result, value.Index))
                .Select(value => new
            {
                productName = value.Line.ProductName,
                quantity = value.Line.Quantity,
                productId = value.Line.ProductStableSyncId,
                note = lineNotes[value.Index],
                options = value.Line.SelectedOptions.Select(option => new { optionName = option.OptionName }).ToArray()
            }).ToArray(),
            totals = new { subtotal = result.TotalAmount, discount = 0m, tax = result.TaxAmount, final = result.FinalAmount },
            printedAt = createdAtUtc
        });
    }

    /// <summary>
    /// When ResultingOrder is missing, has a default Items array, or has a different item count
    /// than Lines, no line counts as held and every line goes to the kitchen.
    /// </summary>
    private static bool IsHeldLine(PosOrderCreateResult result, int index)
        => result.ResultingOrder is { Items.IsDefault: false } order
           && order.Items.Length == result.Lines.Length
           && PosHeldLineRule.IsWaiting(order.Items[index]);
}

/// <summary>
/// Builds the operation-bound kitchen and customer-receipt print intents for an accepted order-create.
/// </summary>
public static class PosOrderCreatePrintIntents
{
    /// <summary>
    /// The kitchen payload is always built, so incomplete evidence throws even when kitchen and
    /// receipt are both false; the held-line payload is built only for a receipt.
    /// </summary>
    public static System.Collections.Immutable.ImmutableArray<DraviLin.PosKernel.Printing.PosOperationBoundPrintIntentV1> Create(
        string operationId,
        DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderCreateBodyV1 order,
        PosOrderCreateResult result,
        DateTimeOffset createdAtUtc,
        bool kitchen,
        bool receipt)
        => Create(
            operationId,
            PosOrderCreateOperationBoundPrintPayloadV1.Create(order, result, createdAtUtc),
            receipt ? PosOrderCreateOperationBoundPrintPayloadV1.CreateWithHeldLines(order, result, createdAtUtc) : null,
            result,
            kitchen,
            receipt);

    public static System.Collections.Immutable.ImmutableArray<DraviLin.PosKernel.Printing.PosOperationBoundPrintIntentV1> Create(
        string operationId,
        PosOrderCreateCommand order,
        PosOrderCreateResult result,
        DateTimeOffset createdAtUtc,
        bool kitchen = true,
        bool receipt = true)
        => Create(
            operationId,
            PosOrderCreateOperationBoundPrintPayloadV1.Create(order, result, createdAtUtc),
            receipt ? PosOrderCreateOperationBoundPrintPayloadV1.CreateWithHeldLines(order, result, createdAtUtc) : null,
            result,
            kitchen,
            receipt);

    private static System.Collections.Immutable.ImmutableArray<DraviLin.PosKernel.Printing.PosOperationBoundPrintIntentV1> Create(
        string operationId,
        string kitchenPayload,
        string? receiptBasePayload,
        PosOrderCreateResult result,
        bool kitchen,
        bool receipt)
    {
        var intents = System.Collections.Immutable.ImmutableArray.CreateBuilder<DraviLin.PosKernel.Printing.PosOperationBoundPrintIntentV1>();
        // The planner receives the kernel side effects with a kitchen ticket keyed by the order id
        // in "D" form, and the kitchen payload is attached to those intents.
        if (kitchen && PosOrderCreateOperationBoundPrintPayloadV1.HasKitchenLines(result))
            intents.AddRange(DraviLin.PosKernel.Printing.PosOperationBoundPrintIntentPlannerV1.FromKernelSideEffects(operationId,
                "order.created",
                DraviLin.PosKernel.Printing.PosOperationBoundPrintIntentPlannerV1.WithKitchenTicket(result.SideEffectIntents, "kitchen.order-created", result.OrderStableId!.Value.ToString("D")),
                kitchenPayload));

        if (receipt)
        {
            // receiptBasePayload is non-null whenever receipt is true, because both public
            // overloads build it in exactly that case.
            var receiptJson = JsonNode.Parse(receiptBasePayload!)!.AsObject();
            receiptJson["kind"] = "RECEIPT";
            var items = receiptJson["items"]!.AsArray();
            // Items are addressed by result.Lines position, which holds only because the base
            // payload kept held lines.
            for (var index = 0; index < result.Lines.Length; index++)
            {
                var line = result.Lines[index];
                var item = items[index]!.AsObject();
                item["name"] = string.IsNullOrWhiteSpace(line.VariantName)
                    ? line.ProductName
                    : $"{line.ProductName} ({line.VariantName})";
                item["unitPrice"] = line.UnitPrice;
                item["total"] = line.TotalPrice;
                item["extraCharge"] = line.ExtraChargePerUnit;
                var options = item["options"]!.AsArray();
                // Options are likewise matched by position with SelectedOptions, taken from the
                // same line the payload was built from.
                for (var optionIndex = 0; optionIndex < line.SelectedOptions.Length; optionIndex++)
                    options[optionIndex]!["extraPrice"] = line.SelectedOptions[optionIndex].PriceDelta;
            }
            receiptJson["payments"] = new JsonArray();
            receiptJson["changeAmount"] = 0m;
            // Uses the resulting order's DiscountAmount when present, otherwise total minus final
            // clamped at zero: a total of 100 and a final of 90 gives 10, while a final of 105
            // gives 0.
            receiptJson["totals"]!["discount"] = result.ResultingOrder?.DiscountAmount
                ?? Math.Max(0m, result.TotalAmount - result.FinalAmount);
            intents.Add(new DraviLin.PosKernel.Printing.PosOperationBoundPrintIntentV1(
                "printer.dispatch.operation-bound-v1", operationId, "order.created", "RECEIPT", "RECEIPT",
                result.OrderStableId!.Value.ToString("D"), receiptJson.ToJsonString()));
        }

        // Kitchen intents, when present, come before the receipt intent in the returned array.
        return intents.ToImmutable();
    }
}
