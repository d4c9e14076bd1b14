using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Commands;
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

    /// <summary>
    /// Creates a takeaway order as the order creation tests do: prepared, then sent until the
    /// journal takes it in; its stable sync id.
    /// </summary>
    internal static async Task<string> CreateOrderAsync(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        OrderCreateTests.ServeOrderInputs(node, terminal);
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
        await node.HoldWriterAuthorityAsync();
        var order = OrderCreateTests.TerminalOrder.Create(node, terminal, quantity: 2m);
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
}
