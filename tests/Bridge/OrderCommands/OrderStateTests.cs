/*
 * Walks one created takeaway order through its operational states to finalization, with the
 * kitchen module switched on and payment bundles served. Completion is tried first while unpaid
 * and refused; a guest count, a card payment, a status change, a kitchen step and an item status
 * then each advance the order one version. A change confirmation is refused, and finalization at
 * the same version is accepted after the item was served.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Tests.Bridge.Payments;
using static DraviLin.Tests.Bridge.OrderCommands.OrderReadAndRepairTests;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// The operational states of an order this node created and a kitchen step on its item, taken
/// into the journal, or refused by the order-state kernel's settlement rules.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OrderStateTests
{
    [Fact]
    public async Task ACreatedOrderIsCompletedOncePaid_AfterItsStatusesAndAKitchenStep()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        PaymentCloud.ServePaymentBundles(node, terminal);
        // The default bootstrap is parsed into a mutable JsonNode so that kitchenModuleEnabled can
        // be set to true before the order is created under it.
        var bootstrap = JsonNode.Parse(PosBundlePayloads.Bootstrap(terminal, stockModule: true).GetRawText())!;
        bootstrap["business"]!["kitchenModuleEnabled"] = true;
        var order = await CreateOrderAsync(node, terminal, bootstrap: JsonSerializer.SerializeToElement(bootstrap));
        ServeEmptyFloors(node, terminal);
        var item = await FirstItemAsync(node, terminal, order);
        // Order-level actions leave itemVersion null, which also sends a null item id;
        // State("SetItemStatus", 5, "Served", 2) sends the item's id, item version 2 and order
        // version 5.
        object State(string action, long version, string? target = null, long? itemVersion = null) => new
        {
            action, expectedOrderItemVersion = itemVersion, expectedOrderVersion = version,
            orderItemSyncId = itemVersion is null ? null : item, orderSyncId = order, targetStatus = target,
        };

        // Because this is refused, the order stays at version 1, which is why the guest count
        // below still expects 1.
        var unpaid = await SendUntilLeaseHeldAsync(node, terminal, "order.completed", order, State("Complete", 1));
        // After an overlay step the terminal pays at the version the read reports.
        await SendUntilLeaseHeldAsync(node, terminal, "order.guest-count-set", order, new { expectedOrderVersion = 1, guestCount = 2, orderSyncId = order });
        var read = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/orders?orderSyncId=" + order, terminal);
        // The version is taken from the read rather than fixed. The envelope and the card payment
        // both carry it, and the amount of 2 × ProductPrice covers the two portions the order was
        // created with.
        var version = read.Body.GetProperty("orders")[0].GetProperty("snapshot").GetProperty("version").GetInt64();
        var paid = await PaymentCloud.PostAsync(node, terminal, PaymentCloud.Envelope(
            node, terminal, "payment.manual-created", order, version, PaymentCloud.CardPayment(order, version, 2 * PosBundlePayloads.ProductPrice)));
        // Version 3 is the result of the guest count (1 to 2) and the payment (2 to 3).
        var processing = await SendUntilLeaseHeldAsync(node, terminal, "order.status-changed", order, State("SetStatus", 3, "Processing"));
        // The node's reads give no cloud kitchen snapshot of an order it created; the kernel checks
        // only the hash's form.
        var ready = await SendUntilLeaseHeldAsync(node, terminal, "kitchen.item-workflow", order, new
        {
            action = "MarkReady", expectedKitchenSnapshotSha256 = new string('0', 64), expectedOrderVersion = 4,
            items = new[] { new { expectedItemVersion = 1, orderItemSyncId = item } }, orderSyncId = order,
        });
        // MarkReady, accepted at order version 4, moved the order to 5 and the item from version 1
        // to 2.
        var served = await SendUntilLeaseHeldAsync(node, terminal, "order.item-status-changed", order, State("SetItemStatus", 5, "Served", 2));
        var change = await SendUntilLeaseHeldAsync(node, terminal, "payment.change-confirmed", order, State("ConfirmChange", 6));
        // The refused change confirmation left the order at 6, so finalization expects 6 as well.
        var finalized = await SendUntilLeaseHeldAsync(node, terminal, "order.operations-finalized", order, State("FinalizeOperations", 6));

        // Unpaid, the order can't be completed; paid by card, it has no change to confirm.
        Assert.Equal("edge_pos_order_state_unavailable:order-completion-invariant-invalid", unpaid.Body.GetProperty("reason").GetString());
        Assert.True(paid.Status == HttpStatusCode.Accepted, paid.Body.ToString());
        Assert.True(processing.Status == HttpStatusCode.Accepted, processing.Body.ToString());
        Assert.True(ready.Status == HttpStatusCode.Accepted, ready.Body.ToString());
        Assert.True(served.Status == HttpStatusCode.Accepted, served.Body.ToString());
        Assert.Equal("edge_pos_order_state_unavailable:order-change-unavailable", change.Body.GetProperty("reason").GetString());
        Assert.True(finalized.Status == HttpStatusCode.Accepted, finalized.Body.ToString());
        // The higher local sequence shows that finalization entered the journal after the served
        // step.
        Assert.True(finalized.Body.GetProperty("localSequence").GetInt64() > served.Body.GetProperty("localSequence").GetInt64());
    }
}
