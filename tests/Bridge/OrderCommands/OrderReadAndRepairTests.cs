using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Tests.Bridge.Orders;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// The kitchen staff's read of the orders on their screen, and a supervisor's redispatch of a
/// command parked by a technical conflict.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OrderReadAndRepairTests
{
    private const string KitchenStaffPath = "/local-node/hybrid-edge/operational-read/orders/kitchen-staff";

    [Fact]
    public async Task KitchenStaffReadTheOrdersOnTheirScreenThatThisNodeHolds()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var cashier = await node.LeaseAsync();
        var orderId = await CreateOrderAsync(node, cashier);
        var cook = await node.LeaseAsync("pos-kitchen-1", null, "CanViewKitchen");
        var courier = await node.LeaseAsync("pos-courier-1", null, "CanViewDelivery");
        var unknown = Guid.NewGuid().ToString("D");

        var read = await node.SendAsync(HttpMethod.Get, KitchenStaffPath + "?orderSyncIds=" + orderId + "," + unknown, cook);
        var forbidden = await node.SendAsync(HttpMethod.Get, KitchenStaffPath + "?orderSyncIds=" + orderId, courier);
        var malformed = await node.SendAsync(HttpMethod.Get, KitchenStaffPath + "?orderSyncIds=12", cook);

        Assert.True(read.Status == HttpStatusCode.OK, read.Body.ToString());
        // The order the node holds is read; the one it does not hold is left out.
        Assert.Contains(orderId, read.Body.ToString());
        Assert.DoesNotContain(unknown, read.Body.ToString());
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.Status);
        Assert.Equal(HttpStatusCode.BadRequest, malformed.Status);
    }

    [Fact]
    public async Task RedispatchOfAParkedCommandNeedsASupervisorTheConflictItSawAndAParkedCommand()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var supervisor = await node.LeaseAsync();
        var waiter = await node.LeaseAsync("pos-terminal-2", null, "CanCreateNewOrder");
        var path = "/local-node/hybrid-edge/conflict-repairs/" + Guid.NewGuid().ToString("D") + "/redispatch";
        var body = new { contractVersion = 1, conflictResponseSha256 = new string('c', 64), reasonCode = "technical_contract_remediated" };

        var unknownReceipt = await node.SendAsync(HttpMethod.Post, path, supervisor, body);
        var notSupervisor = await node.SendAsync(HttpMethod.Post, path, waiter, body);
        var otherReason = await node.SendAsync(HttpMethod.Post, path, supervisor, body with { reasonCode = "because" });
        var unleased = await node.SendAsync(HttpMethod.Post, path, null, body);

        Assert.Equal(HttpStatusCode.NotFound, unknownReceipt.Status);
        Assert.Equal("conflict_repair_not_found", unknownReceipt.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, notSupervisor.Status);
        Assert.Equal("conflict_repair_permission_denied", notSupervisor.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, otherReason.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, unleased.Status);
    }

    [Fact]
    public async Task CommandsOnAnOrderAreTakenIntoTheJournalOnceTheirLeaseIsHeld_OrRefusedByTheKernelsRules()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal);
        ServeEmptyFloors(node, terminal);
        var item = await FirstItemAsync(node, terminal, order);

        // The first sends find the floor or the capability lease not yet held and have the Bridge
        // fetch them; the terminal sends again until the command is answered (bounded).
        var guests = await SendUntilLeaseHeldAsync(node, terminal, "order.guest-count-set", order,
            new { expectedOrderVersion = 1, guestCount = 2, orderSyncId = order });
        var fired = await SendUntilLeaseHeldAsync(node, terminal, "order.items-fired", order,
            new { expectedOrderVersion = 2, lines = new[] { new { orderItemSyncId = item } }, orderSyncId = order });
        var staleFire = await SendUntilLeaseHeldAsync(node, terminal, "order.items-fired", order,
            new { expectedOrderVersion = 1, lines = new[] { new { orderItemSyncId = item } }, orderSyncId = order });
        var stale = await SendUntilLeaseHeldAsync(node, terminal, "order.status-changed", order, new
        {
            action = "SetStatus", expectedOrderItemVersion = (long?)null, expectedOrderVersion = 1,
            orderItemSyncId = (string?)null, orderSyncId = order, targetStatus = "Preparing",
        });
        object Cancel(decimal quantity) => new
        {
            expectedOrderVersion = 2,
            items = new[] { new { cancelledQuantity = quantity, notes = (string?)null, orderItemSyncId = item, reason = "Müşteri" } },
            orderSyncId = order,
        };
        var tooMany = await SendUntilLeaseHeldAsync(node, terminal, "order.item-cancelled", order, Cancel(3m));
        var cancelled = await SendUntilLeaseHeldAsync(node, terminal, "order.item-cancelled", order, Cancel(1m));
        var added = await SendUntilLeaseHeldAsync(node, terminal, "order.item-added", order, new
        {
            expectedOrderVersion = 3,
            items = new[]
            {
                new
                {
                    notes = (string?)null, optionStableSyncIds = Array.Empty<string>(), orderItemSyncId = Guid.NewGuid().ToString("D"),
                    productStableSyncId = PosBundlePayloads.ProductId, quantity = 1m, variantStableSyncId = (string?)null,
                },
            },
            orderSyncId = order,
        });

        Assert.True(guests.Status == HttpStatusCode.Accepted, guests.Body.ToString());
        Assert.True(guests.Body.GetProperty("localSequence").GetInt64() > 0);
        // A takeaway order's items go to the kitchen at once: none waits to be fired.
        Assert.Equal(HttpStatusCode.Conflict, fired.Status);
        Assert.Equal("edge_pos_order_item_fire_rejected:item-fire-nothing-waiting", fired.Body.GetProperty("reason").GetString());
        // A fire on version 1 is refused: the order has moved on since the terminal read it.
        Assert.Equal("edge_pos_order_item_fire_rejected:item-fire-order-changed", staleFire.Body.GetProperty("reason").GetString());
        // The guest count moved the order (and its local copy) to version 2: a command on version 1
        // finds no order at its version, as after any other step.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, stale.Status);
        Assert.Equal("edge_pos_order_state_unavailable", stale.Body.GetProperty("reason").GetString());
        // Three portions of a line of two cannot be cancelled; one of the two can.
        Assert.Equal(HttpStatusCode.Conflict, tooMany.Status);
        Assert.Equal("edge_pos_order_item_cancel_kernel_rejected", tooMany.Body.GetProperty("reason").GetString());
        Assert.True(cancelled.Status == HttpStatusCode.Accepted, cancelled.Body.ToString());
        Assert.True(added.Status == HttpStatusCode.Accepted, added.Body.ToString());
    }

    /// <summary>
    /// A snapshot version in the cloud's form: the bundle type and the first 32 hex of the
    /// payload's canonical SHA-256.
    /// </summary>
    internal static string Generation(string bundleType, ReadOnlySpan<byte> payloadJson) =>
        bundleType + "-" + CanonicalJsonV1.ComputeSha256Hex(CanonicalJsonV1.CanonicalizeToUtf8(payloadJson))[..32];

    /// <summary>Serves the three floor copies, with no table or open order of the cloud's.</summary>
    internal static void ServeEmptyFloors(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        var scope = new PosFloorScopeV1(PairedLocalNode.BusinessId, null, EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion);
        var board = PosBundleSectionV1<PosFloorBoardV1>.Available(new PosFloorBoardV1([], [], []));
        var contacts = PosBundleSectionV1<PosFloorCustomerContactsV1>.Available(new PosFloorCustomerContactsV1([]));
        var couriers = PosBundleSectionV1<PosFloorCourierRosterV1>.Available(new PosFloorCourierRosterV1([]));
        var details = PosBundleSectionV1<PosFloorOrderDetailsV2>.Available(new PosFloorOrderDetailsV2([]));
        node.Serve("pos-floor-v1", JsonSerializer.SerializeToElement(new PosFloorPayloadV1(scope, board,
            PosBundleSectionV1<PosFloorOrderDetailsV1>.Available(new PosFloorOrderDetailsV1([])), contacts), JsonSerializerOptions.Web), terminal, null);
        node.Serve("pos-floor-v2", JsonSerializer.SerializeToElement(
            new PosFloorPayloadV2(scope, board, details, contacts, couriers), JsonSerializerOptions.Web), terminal,
            null);
        node.Serve("pos-floor-v3", JsonSerializer.SerializeToElement(new PosFloorPayloadV3(scope,
            PosBundleSectionV1<PosFloorBoardV3>.Available(new PosFloorBoardV3([], [], [])), details, contacts, couriers),
            JsonSerializerOptions.Web), terminal, null);
    }

    /// <summary>
    /// Sends an order command as a terminal does, through <see cref="TerminalCommands.SendUntilAnsweredAsync"/>,
    /// at the version its payload expects.
    /// </summary>
    internal static Task<(HttpStatusCode Status, JsonElement Body)> SendUntilLeaseHeldAsync(
        PairedLocalNode node, LocalNodeTerminal terminal, string type, string order, object payload) =>
        TerminalCommands.SendUntilAnsweredAsync(node, terminal, type, "order", order,
            JsonSerializer.SerializeToElement(payload).GetProperty("expectedOrderVersion").GetInt64(), payload);

    /// <summary>
    /// Creates a takeaway order as the order creation tests do: prepared, then sent until the
    /// journal takes it in, with the signed catalog given (the test menu by default); its stable sync id.
    /// </summary>
    internal static async Task<string> CreateOrderAsync(
        PairedLocalNode node, LocalNodeTerminal terminal, JsonElement? catalog = null, JsonElement? bootstrap = null, bool delivery = false)
    {
        OrderCreateTests.ServeOrderInputs(node, terminal);
        if (catalog is { } served)
        {
            node.Serve("pos-catalog-v1", served, terminal);
        }

        node.Serve("pos-bootstrap-v1", bootstrap ?? PosBundlePayloads.Bootstrap(terminal, stockModule: true), terminal, null);
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
        await node.HoldWriterAuthorityAsync();
        var order = OrderCreateTests.TerminalOrder.Create(node, terminal, quantity: 2m, delivery: delivery);
        var prefetch = await node.SendAsync(HttpMethod.Post, "/local-node/operations/order-created/prefetch", terminal,
            new { operation = order.Operation });
        var generation = prefetch.Body.GetProperty("preparedGenerationContextId").GetString()!;
        var accepted = default((HttpStatusCode Status, JsonElement Body));
        for (var attempt = 0; attempt < 50 && accepted.Status != HttpStatusCode.Accepted; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(100);
            }

            accepted = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, order.Envelope,
                ("X-Hybrid-Edge-Order-Prepared-Generation", generation));
        }

        Assert.True(accepted.Status == HttpStatusCode.Accepted, accepted.Body.ToString());
        return HybridEdgePosOrderCreateOperationIdentityV1.Derive(PairedLocalNode.BusinessId, order.IdempotencyKey).ToString("D");
    }

    /// <summary>The stable sync id of the first item of an order, as a terminal reads it.</summary>
    internal static async Task<string> FirstItemAsync(PairedLocalNode node, LocalNodeTerminal terminal, string order)
    {
        var read = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/orders?orderSyncId=" + order, terminal);
        return read.Body.GetProperty("orders")[0].GetProperty("snapshot").GetProperty("items")[0]
            .GetProperty("orderItemStableSyncId").GetString()!;
    }
}
