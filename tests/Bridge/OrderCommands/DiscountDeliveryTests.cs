using System.Net;
using DraviLin.Bridge.Services;
using static DraviLin.Tests.Bridge.OrderCommands.OrderReadAndRepairTests;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// A discount on an order this node created, taken into the journal once the Bridge holds the
/// signed bundles it pins (each in the cloud's snapshot version form) and its capability lease.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class DiscountDeliveryTests
{
    [Fact]
    public async Task ADiscountOnACreatedOrderIsAccepted()
    {
        LocalNodeTerminal? terminal = null;
        PairedLocalNode? paired = null;
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path == HybridEdgeBundleCloudFetcher.BundlePathPrefix + "pos-discount-ledger" && terminal is not null
                ? (HttpStatusCode.OK, MenuCampaignTests.DiscountLedger(paired!, terminal))
                : null);
        paired = node;
        terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal);
        ServeEmptyFloors(node, terminal);

        var discount = await SendUntilLeaseHeldAsync(node, terminal, "order.discount-applied", order, new
        {
            amount = 10m, discountType = "Amount", expectedOrderVersion = 1, orderSyncId = order,
            percentValue = (decimal?)null, reason = "Sadakat",
        });

        Assert.True(discount.Status == HttpStatusCode.Accepted, discount.Body.ToString());
    }
}
