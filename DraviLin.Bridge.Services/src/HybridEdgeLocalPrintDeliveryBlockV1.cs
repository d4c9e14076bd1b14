/*
 * Builds the delivery block printed on package bills, meaning food-platform or delivery orders,
 * from the local order head, the board order, a row of the cached delivery list and locally
 * journalled create facts. BuildAsync reads the create facts only for package orders and turns any
 * non-cancellation failure into a bill without the block. Build joins the sources, using board and
 * delivery rows only once their version has reached the head revision, and Contact decides
 * address, notes and phone. The joined facts go to TicketDeliveryBlockV1.Build.
 */
using System.Text.Json.Nodes;
using System.Globalization;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Shared.Printing.Tickets;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>Composes the delivery block of a package bill from the local order head, read-model rows and local create facts.</summary>
internal static class HybridEdgeLocalPrintDeliveryBlockV1
{
    internal const string DeliveryListKey = "GET /api/v1/delivery";

    /// <summary>
    /// Finds the cached response whose requestKey is the delivery list, then the row in its body
    /// array whose syncId matches; a missing response, a non-array body or no match gives null.
    /// </summary>
    internal static JsonObject? DeliveryRow(JsonArray? responses, string orderSyncId)
    {
        var body = responses?.OfType<JsonObject>().FirstOrDefault(value => Text(value, "requestKey") == DeliveryListKey)?["body"] as JsonArray;
        return body?.OfType<JsonObject>().FirstOrDefault(value => Text(value, "syncId") == orderSyncId);
    }

    internal static async Task<JsonObject?> BuildAsync(
        int businessId, string nodeId, string orderSyncId,
        LocalCurrentOrderReadResult current, JsonObject? boardOrder, JsonObject? deliveryRow,
        IHybridEdgeOperationalReadOverlayReader? reader, decimal? amountDue, decimal? amountPaid,
        ILogger? logger, CancellationToken cancellationToken)
    {
        try
        {
            var head = current.Current;
            if (head is null) return null;
            HybridEdgeLocalOrderCreateFactsV1? local = null;
            if (reader is not null && IsPackage(current, boardOrder))
            {
                // A failed read other than cancellation is recorded as unreadable facts, so
                // Contact reports the address as unknown instead of the whole block failing.
                try { local = await reader.ReadLocalOrderCreateFactsAsync(businessId, nodeId, orderSyncId, head.Revision, cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    local = new HybridEdgeLocalOrderCreateFactsV1(null, null) { Unreadable = true };
                    logger?.LogWarning("A package bill's local delivery facts could not be read. FailureType={FailureType}", exception.GetType().Name);
                }
            }
            return Build(current, boardOrder, deliveryRow, local, amountDue, amountPaid);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger?.LogWarning("A package bill's delivery block was not added; the bill prints without it. FailureType={FailureType}", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Platform identity and the head take precedence over the board order's orderSource and
    /// orderType fields.
    /// </summary>
    private static bool IsPackage(LocalCurrentOrderReadResult current, JsonObject? boardOrder)
        => TicketTextV1.IsFoodPlatform(current.DisplayIdentity?.Platform?.OrderSource ?? Text(boardOrder, "orderSource"))
            || string.Equals(current.Current?.OrderType ?? Text(boardOrder, "orderType"), "Delivery", StringComparison.OrdinalIgnoreCase);

    /// <summary>Pure contact/platform join, every row version-fenced.</summary>
    internal static JsonObject? Build(
        LocalCurrentOrderReadResult current, JsonObject? boardOrder, JsonObject? deliveryRow,
        HybridEdgeLocalOrderCreateFactsV1? local, decimal? amountDue, decimal? amountPaid)
    {
        var head = current.Current;
        if (head is null) return null;
        var platform = current.DisplayIdentity?.Platform;
        var source = platform?.OrderSource ?? Text(boardOrder, "orderSource");
        var food = TicketTextV1.IsFoodPlatform(source);
        var type = head.OrderType ?? Text(boardOrder, "orderType");
        // Build repeats the package test so it also returns null for ordinary orders when called
        // directly.
        if (!food && !string.Equals(type, "Delivery", StringComparison.OrdinalIgnoreCase)) return null;
        // Version fence: a row is used only if its numeric version is at least the head revision;
        // with head revision 5, a row at version 4 is treated as stale and ignored.
        var boardCurrent = boardOrder is not null && Version(boardOrder) is { } boardVersion && boardVersion >= head.Revision ? boardOrder : null;
        var deliveryCurrent = deliveryRow is not null && Version(deliveryRow) is { } deliveryVersion && deliveryVersion >= head.Revision ? deliveryRow : null;
        var body = deliveryCurrent?["deliveryDetails"] as JsonObject;
        // Contact gets the unfenced delivery row, because a stale row still serves as the base
        // that local facts can bring up to the head.
        var contact = Contact(head.Revision, deliveryRow, local);
        var localDelivery = local?.Delivery;
        var channel = platform?.PlatformOrderChannel ?? DraviLin.Shared.Constants.PlatformChannels.Normalize(source);
        return TicketDeliveryBlockV1.Build(new TicketDeliveryFactsV1
        {
            OrderType = type, FoodPlatform = food,
            ChannelName = food && channel is not null ? DraviLin.Shared.Constants.PlatformChannels.DisplayName(channel) : null,
            DisplayCode = platform?.PlatformDisplayCode,
            AcceptedAtUtc = food ? current.DisplayIdentity?.CreatedAtUtc : null,
            Fulfilment = platform?.PlatformFulfilment, Collection = platform?.PlatformCollection,
            PlatformPaymentKnown = false, CollectAmountUncertain = food ? false : null,
            OwnPaymentMethod = Text(body, "paymentMethod") ?? Text(boardCurrent?["deliveryDetails"] as JsonObject, "paymentMethod") ?? Text(boardCurrent, "deliveryPaymentMethod") ?? localDelivery?.PaymentMethod,
            IsPrePaid = head.IsPrePaid, AmountDue = amountDue ?? head.AmountDue, AmountPaid = amountPaid ?? head.AmountPaid,
            CustomerName = contact.NameFromBinding ? local?.BoundCustomerName : (Text(boardCurrent, "customerName") ?? Text(deliveryCurrent, "customerName")),
            CustomerPhone = contact.Phone,
            Address = contact.Address, AddressUnknown = contact.AddressUnknown, DeliveryNote = contact.Notes,
            OrderNote = Text(boardCurrent, "notes") ?? local?.Notes,
        });
    }

    /// <summary>Contact resolution: the current delivery row; else local facts covering the versions after the row or after creation; else the bound contact. Never invents empty text.</summary>
    internal static (string? Address, string? Notes, string? Phone, bool AddressUnknown, bool NameFromBinding) Contact(long head, JsonObject? deliveryRow, HybridEdgeLocalOrderCreateFactsV1? local)
    {
        var deliveryBody = deliveryRow?["deliveryDetails"] as JsonObject;
        var rowLine1 = Text(deliveryBody, "addressLine1");
        var rowAddress = Join(rowLine1, Text(deliveryBody, "addressLine2"), Text(deliveryBody, "district"), Text(deliveryBody, "city"));
        var rowNotes = Text(deliveryBody, "deliveryNotes");
        var rowPhone = Text(deliveryRow, "customerPhone");
        // A row at or past the head is taken as it stands, even where its fields are empty, and
        // the address is not flagged unknown.
        if (AtLeast(deliveryRow, head))
            return (rowAddress, rowNotes, rowPhone, false, false);
        // Without readable local facts a stale row cannot be brought forward, so everything is
        // null and the address is flagged unknown.
        if (local is null || local.Unreadable) return (null, null, null, true, false);
        // Facts covering the row's version up to the head let the row be the base, and the binding
        // applies only if it came after that version: with the row at 3 and the head at 5, a
        // binding at 4 applies, while a binding at 2 is already reflected in the row.
        if (Version(deliveryRow) is { } beforeHead && local.Covers(beforeHead, head))
            return ChainContact(local.BoundContact is not null && local.BoundAtVersion > beforeHead, rowLine1, rowAddress, rowNotes, rowPhone, local);
        // Otherwise the create command's delivery details are the base, provided the facts cover
        // every version from 1 to the head; no phone is passed from this base.
        if (local.CreateFound && local.Covers(1, head))
        {
            var delivery = local.Delivery;
            return ChainContact(local.BoundContact is not null, delivery?.AddressLine1, delivery is null ? null : Join(delivery.AddressLine1, delivery.AddressLine2, delivery.District, delivery.City), delivery?.DeliveryNotes, null, local);
        }
        // As a last resort, a binding whose facts cover its own version up to the head supplies
        // the contact on its own.
        return local.BoundContact is not null && local.Covers(local.BoundAtVersion, head)
            ? ChainContact(true, null, null, null, null, local) : (null, null, null, true, false);
    }

    /// <summary>
    /// Only JSON numbers whose text parses as an integer count, so 3.0 or the string "3" give null;
    /// AtLeast applies the same test and then compares.
    /// </summary>
    private static long? Version(JsonObject? row) => row?["version"] is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.Number && long.TryParse(value.ToJsonString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) ? version : null;
    private static bool AtLeast(JsonObject? row, long revision) => row?["version"] is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.Number && long.TryParse(value.ToJsonString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) && version >= revision;
    /// <summary>
    /// Blank parts are dropped and the rest trimmed and joined with ", ", so an all-blank input
    /// gives null rather than empty text.
    /// </summary>
    private static string? Join(params string?[] parts) { var value = string.Join(", ", parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!.Trim())); return value.Length == 0 ? null : value; }
    /// <summary>
    /// Only non-blank string values count, returned trimmed; numbers and other kinds give null.
    /// </summary>
    private static string? Text(JsonObject? value, string name) => value?[name] is JsonValue text && text.TryGetValue<string>(out var result) && !string.IsNullOrWhiteSpace(result) ? result.Trim() : null;

    private static (string? Address, string? Notes, string? Phone, bool AddressUnknown, bool NameFromBinding) ChainContact(
        bool applies, string? line1, string? address, string? notes, string? phone, HybridEdgeLocalOrderCreateFactsV1 local)
    {
        // When the binding does not apply, the base values pass through and the address is not
        // flagged unknown.
        if (!applies) return (address, notes, phone, false, false);
        var binding = local.BoundContact!;
        // A bound address equal to either the bare line 1 or the composed address maps to the composed address.
        var resolved = binding.DeliveryAddress is not null && (binding.DeliveryAddress == line1 || binding.DeliveryAddress == address)
            ? address : binding.DeliveryAddress;
        return (resolved, binding.DeliveryNotes, binding.Phone, resolved is null, true);
    }
}
