using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// A terminal's order commands through POST /local-node/operations: each reaches its own intake,
/// and a command that finds its inputs missing has the Bridge fetch the ones it reads.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OrderCommandTests
{
    private const string OperationsPath = "/local-node/operations";
    /// <summary>
    /// Fresh for each test instance and never created on the node, so every command here targets an
    /// order the node does not hold.
    /// </summary>
    private readonly string _order = Guid.NewGuid().ToString("D");
    private readonly string _item = Guid.NewGuid().ToString("D");

    [Fact]
    public async Task EachOrderCommandIsAnsweredByItsOwnIntake()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var items = new[] { new { optionStableSyncIds = Array.Empty<string>(), orderItemSyncId = _item } };
        // Shared by the completed command and the unleased send below, so those two differ only in
        // whether a terminal lease goes with the request.
        var lifecycle = new
        {
            action = "Complete", expectedOrderItemVersion = (long?)null, expectedOrderVersion = 1,
            orderItemSyncId = (string?)null, orderSyncId = _order, targetStatus = (string?)null,
        };

        var quantity = await SendAsync(node, terminal, "order.item-quantity-updated",
            new { expectedOrderVersion = 1, items = new[] { new { orderItemSyncId = _item, quantity = 2m } }, orderSyncId = _order });
        var options = await SendAsync(node, terminal, "order.item-options-replaced",
            new { expectedOrderVersion = 1, items, orderSyncId = _order });
        var completed = await SendAsync(node, terminal, "order.completed", lifecycle);
        // The menu and campaign payloads carry only orderSyncId, so these intakes refuse them as
        // malformed bodies.
        var amended = await SendAsync(node, terminal, "order.menu-amended", new { orderSyncId = _order });
        var campaign = await SendAsync(node, terminal, "order.campaign-applied", new { orderSyncId = _order });
        // An empty payload at schema 2 with entity type order-item-inventory, so the operation's
        // entityId is the item rather than the order.
        var stock = await SendAsync(node, terminal, "inventory.order-stock-lifecycle", new { }, "order-item-inventory", 2);
        // Sent with no terminal, so no lease goes with the request; the node answers 401.
        var unleased = await node.SendAsync(HttpMethod.Post, OperationsPath, null,
            Operation(terminal, "order.completed", 1, lifecycle));

        // The item's order inputs are not held yet: the quantity change waits for them.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, quantity.Status);
        // Quantity waits on its runtime and answers 503, while the options and state commands
        // answer 422 and ask to go online. Each reason carries its own intake's prefix.
        Assert.Equal("edge_pos_order_item_quantity_runtime_unavailable", quantity.Body.GetProperty("reason").GetString());
        // Without their signed bundles held, well-formed commands are sent on online.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, options.Status);
        Assert.Equal("edge_pos_order_item_options_requires_online", options.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.UnprocessableEntity, completed.Status);
        Assert.Equal("edge_pos_order_state_requires_online", completed.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, amended.Status);
        Assert.Equal("edge_pos_order_menu_amend_body_invalid", amended.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, campaign.Status);
        Assert.Equal("edge_pos_order_campaign_body_invalid", campaign.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, stock.Status);
        Assert.Equal("edge_pos_inventory_order_lifecycle_body_invalid", stock.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, unleased.Status);
    }

    [Fact]
    public async Task CommandsThatFindTheirInputsMissingHaveTheBridgeFetchTheBundlesTheyRead()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();

        var note = await SendAsync(node, terminal, "order.item-note-updated",
            new { expectedOrderVersion = 1, items = new[] { new { notes = "acılı", orderItemSyncId = _item } }, orderSyncId = _order });
        var cancel = await SendAsync(node, terminal, "order.item-cancelled", new
        {
            expectedOrderVersion = 1,
            items = new[] { new { cancelledQuantity = 1m, notes = (string?)null, orderItemSyncId = _item, reason = "Müşteri" } },
            orderSyncId = _order,
        });
        var campaigns = await node.SendAsync(HttpMethod.Get, "/local-node/operations/order-campaign/readiness", terminal);

        // Only the note's reason is checked here, not its status.
        Assert.Equal("edge_pos_order_item_note_runtime_unavailable", note.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, cancel.Status);
        Assert.Equal("edge_pos_order_item_cancel_runtime_unavailable", cancel.Body.GetProperty("reason").GetString());
        // Readiness reports the campaign bundles as unavailable before they are fetched.
        Assert.Equal("order_campaign_bundles_unavailable", campaigns.Body.GetProperty("reason").GetString());
        // The item note and cancel read the order workflow floor (v2), table moves the table floor
        // (v3); campaign readiness fetches what the campaign command pins: the item floor (v1) and
        // the discount ledger.
        string[] floors =
        [
            "/api/bridge/hybrid-edge/bundles/pos-order-workflow-floor", "/api/bridge/hybrid-edge/bundles/pos-floor",
            "/api/bridge/hybrid-edge/bundles/pos-order-item-floor", "/api/bridge/hybrid-edge/bundles/pos-discount-ledger",
        ];
        for (var attempt = 0; attempt < 50 && !floors.All(path => node.Cloud.To(path).Length > 0); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.All(floors, path => Assert.NotEmpty(node.Cloud.To(path)));
    }

    /// <summary>
    /// Posts the envelope built by Operation. Entity type is order by default, and entityId is this
    /// test's order, or the item for any other entity type. baseVersion is always "1", and
    /// createdAtUtc is truncated to whole milliseconds.
    /// </summary>
    private Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(
        PairedLocalNode node, LocalNodeTerminal terminal, string type, object payload, string entityType = "order", int schema = 1)
        => node.SendAsync(HttpMethod.Post, OperationsPath, terminal, Operation(terminal, type, schema, payload, entityType));

    /// <summary>An operation as a terminal sends it, on this test's order at version 1.</summary>
    private object Operation(LocalNodeTerminal terminal, string type, int schema, object payload, string entityType = "order") => new
    {
        operationId = Guid.NewGuid().ToString("D"),
        deviceId = terminal.DeviceId,
        userId = terminal.UserId.ToString("D"),
        entityType,
        entityId = entityType == "order" ? _order : _item,
        operationType = type,
        baseVersion = "1",
        payload,
        idempotencyKey = Guid.NewGuid().ToString("D"),
        schemaVersion = schema,
        createdAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
    };
}
