using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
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
    public async Task ACreatedOrderIsPreparedReadiedInTheKitchenAndServed_ButNotCompletedUnpaid()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var bootstrap = JsonNode.Parse(PosBundlePayloads.Bootstrap(terminal, stockModule: true).GetRawText())!;
        bootstrap["business"]!["kitchenModuleEnabled"] = true;
        var order = await CreateOrderAsync(node, terminal, bootstrap: JsonSerializer.SerializeToElement(bootstrap));
        ServeEmptyFloors(node, terminal);
        var read = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/orders?orderSyncId=" + order, terminal);
        var item = read.Body.GetProperty("orders")[0].GetProperty("snapshot").GetProperty("items")[0]
            .GetProperty("orderItemStableSyncId").GetString();
        object State(string action, long version, string? target = null, long? itemVersion = null) => new
        {
            action, expectedOrderItemVersion = itemVersion, expectedOrderVersion = version,
            orderItemSyncId = itemVersion is null ? null : item, orderSyncId = order, targetStatus = target,
        };

        var preparing = await SendUntilLeaseHeldAsync(node, terminal, "order.status-changed", order, State("SetStatus", 1, "Preparing"));
        // The node's reads give no cloud kitchen snapshot of an order it created; the kernel checks
        // only the hash's form.
        var ready = await SendUntilLeaseHeldAsync(node, terminal, "kitchen.item-workflow", order, new
        {
            action = "MarkReady", expectedKitchenSnapshotSha256 = new string('0', 64), expectedOrderVersion = 2,
            items = new[] { new { expectedItemVersion = 1, orderItemSyncId = item } }, orderSyncId = order,
        });
        var served = await SendUntilLeaseHeldAsync(node, terminal, "order.item-status-changed", order, State("SetItemStatus", 3, "Served", 2));
        var completed = await SendUntilLeaseHeldAsync(node, terminal, "order.completed", order, State("Complete", 4));
        var change = await SendUntilLeaseHeldAsync(node, terminal, "payment.change-confirmed", order, State("ConfirmChange", 4));

        Assert.True(preparing.Status == HttpStatusCode.Accepted, preparing.Body.ToString());
        Assert.True(ready.Status == HttpStatusCode.Accepted, ready.Body.ToString());
        Assert.True(served.Status == HttpStatusCode.Accepted, served.Body.ToString());
        Assert.True(served.Body.GetProperty("localSequence").GetInt64() > ready.Body.GetProperty("localSequence").GetInt64());
        // Unpaid, the order can't be completed, and it has no change to confirm.
        Assert.Equal("edge_pos_order_state_unavailable:order-completion-invariant-invalid", completed.Body.GetProperty("reason").GetString());
        Assert.Equal("edge_pos_order_state_unavailable:order-change-unavailable", change.Body.GetProperty("reason").GetString());
    }
}
