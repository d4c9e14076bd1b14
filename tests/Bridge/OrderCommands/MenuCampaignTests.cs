using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Bundles;
using static DraviLin.Tests.Bridge.OrderCommands.OrderReadAndRepairTests;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// A menu amendment and a campaign on an order this node created reach their kernels once the
/// Bridge holds their inputs and capability leases, and campaign readiness reports them held.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class MenuCampaignTests
{
    [Fact]
    public async Task AMenuAmendmentOfALineThatIsNoMenuIsRefusedByTheMenuKernel()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal);
        ServeEmptyFloors(node, terminal);
        var item = await FirstItemAsync(node, terminal, order);

        var amended = await SendUntilLeaseHeldAsync(node, terminal, "order.menu-amended", order, new
        {
            addedItems = Array.Empty<object>(), expectedOrderVersion = 1, menuInstance = 1,
            menuStableSyncId = Guid.NewGuid().ToString("D"), orderSyncId = order, removedOrderItemSyncIds = new[] { item },
        });

        // The line removed is no part of a menu instance: the menu kernel refuses with its code.
        Assert.True(amended.Status == HttpStatusCode.Conflict, amended.Body.ToString());
        Assert.Equal("edge_pos_order_menu_amend_rejected:menu-instance-missing", amended.Body.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task CampaignReadinessFetchesWhatTheCampaignCommandPins_AndACampaignReachesItsKernel()
    {
        // The ledger's own window is the signed manifest's: captured when issued, expiring when stale.
        LocalNodeTerminal? terminal = null;
        PairedLocalNode? paired = null;
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path == HybridEdgeBundleCloudFetcher.BundlePathPrefix + "pos-discount-ledger" && terminal is not null
                ? (HttpStatusCode.OK, DiscountLedger(paired!, terminal))
                : null);
        paired = node;
        terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal);
        ServeEmptyFloors(node, terminal);

        var readiness = await node.SendAsync(HttpMethod.Get, "/local-node/operations/order-campaign/readiness", terminal);
        for (var attempt = 0; attempt < 50 && readiness.Status != HttpStatusCode.OK; attempt++)
        {
            await Task.Delay(100);
            readiness = await node.SendAsync(HttpMethod.Get, "/local-node/operations/order-campaign/readiness", terminal);
        }

        var applied = await SendUntilLeaseHeldAsync(node, terminal, "order.campaign-applied", order,
            new { campaignSyncId = Guid.NewGuid().ToString("D"), expectedOrderVersion = 1, orderSyncId = order });

        Assert.True(readiness.Status == HttpStatusCode.OK, readiness.Body.ToString());
        // The campaign is none of the menu's: its kernel refuses it once its inputs are held.
        Assert.True(applied.Status == HttpStatusCode.Conflict, applied.Body.ToString());
        Assert.Equal("edge_pos_order_campaign_kernel_rejected", applied.Body.GetProperty("reason").GetString());
    }

    private static byte[] DiscountLedger(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5);
        var ledger = new PosDiscountLedgerPayloadV1(
            new PosDiscountLedgerScopeV1(PairedLocalNode.BusinessId, null, terminal.UserId.ToString("D"),
                EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion),
            Guid.NewGuid().ToString("D"), 1, issuedAt, issuedAt + CloudSigning.BundleStaleAfter, []);
        return CloudSigning.SignBundle(node.Host.TrustKey, "pos-discount-ledger-v1", PairedLocalNode.BusinessId,
            EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion, Generation("pos-discount-ledger-v1"),
            issuedAt, JsonSerializer.SerializeToUtf8Bytes(ledger, JsonSerializerOptions.Web));
    }

    private static async Task<string> FirstItemAsync(PairedLocalNode node, LocalNodeTerminal terminal, string order)
    {
        var read = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/orders?orderSyncId=" + order, terminal);
        return read.Body.GetProperty("orders")[0].GetProperty("snapshot").GetProperty("items")[0]
            .GetProperty("orderItemStableSyncId").GetString()!;
    }
}
