using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Bundles;
using static DraviLin.Tests.Bridge.OrderCommands.OrderReadAndRepairTests;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// A menu amendment and a campaign on an order this node created are taken into the journal, or
/// refused by their kernels, once the Bridge holds their inputs and capability leases, and campaign
/// readiness reports them held.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class MenuCampaignTests
{
    /// <summary>
    /// Fixed ids shared by MenuCatalog and the command payloads, so the commands name the menu,
    /// menu item and campaign that the signed catalog carries.
    /// </summary>
    private const string MenuId = "c0ffee00-0000-4000-8000-000000000003";
    private const string MenuItemId = "c0ffee00-0000-4000-8000-000000000004";
    private const string CampaignId = "c0ffee00-0000-4000-8000-000000000005";

    [Fact]
    public async Task AMenuIsAddedToACreatedOrderAndCancelled_AnAmendmentOfALineThatIsNoMenuIsRefused()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal, MenuCatalog(terminal));
        ServeEmptyFloors(node, terminal);
        var item = await FirstItemAsync(node, terminal, order);
        // Fresh sync ids for the new menu instance's header line and its one component line; the
        // cancel below removes exactly these two.
        var header = Guid.NewGuid().ToString("D");
        var component = Guid.NewGuid().ToString("D");

        // Removes the order's plain item as if it belonged to menu instance 1. It is sent at
        // version 1, and the accepted add that follows still expects version 1, so this refusal
        // leaves the order's version unchanged.
        var notAMenu = await SendUntilLeaseHeldAsync(node, terminal, "order.menu-amended", order, new
        {
            addedItems = Array.Empty<object>(), expectedOrderVersion = 1, menuInstance = 1,
            menuStableSyncId = MenuId, orderSyncId = order, removedOrderItemSyncIds = new[] { item },
        });
        var added = await SendUntilLeaseHeldAsync(node, terminal, "order.menu-amended", order, new
        {
            addedItems = new[]
            {
                new
                {
                    // The component mirrors the catalog's only menu item: the same menu item id,
                    // product, instance index 1 and selection type, with no extra charge.
                    extraCharge = 0m, menuItemInstanceIndex = 1, menuItemSelectionType = "Included", menuItemSyncId = MenuItemId,
                    optionStableSyncIds = Array.Empty<string>(), orderItemSyncId = component, productStableSyncId = PosBundlePayloads.ProductId,
                },
            },
            expectedOrderVersion = 1, headerOrderItemSyncId = header, menuInstance = 1, menuStableSyncId = MenuId,
            orderSyncId = order, removedOrderItemSyncIds = Array.Empty<string>(),
        });
        // The accepted add moved the order to version 2. The two removed ids are sent in ordinal
        // order rather than header first.
        var cancelled = await SendUntilLeaseHeldAsync(node, terminal, "order.menu-amended", order, new
        {
            addedItems = Array.Empty<object>(), cancellationReason = "Müşteri", expectedOrderVersion = 2, menuInstance = 1,
            menuStableSyncId = MenuId, orderSyncId = order, removedOrderItemSyncIds = new[] { header, component }.Order(StringComparer.Ordinal),
        });

        // The line removed is no part of a menu instance: the menu kernel refuses with its code.
        Assert.True(notAMenu.Status == HttpStatusCode.Conflict, notAMenu.Body.ToString());
        Assert.Equal("edge_pos_order_menu_amend_rejected:menu-instance-missing", notAMenu.Body.GetProperty("reason").GetString());
        // A new instance of the signed menu, its header and whole composition, is added; then cancelled whole.
        Assert.True(added.Status == HttpStatusCode.Accepted, added.Body.ToString());
        Assert.True(cancelled.Status == HttpStatusCode.Accepted, cancelled.Body.ToString());
    }

    [Fact]
    public async Task CampaignReadinessFetchesWhatTheCampaignCommandPins_AndACampaignIsAppliedAndReversed()
    {
        // The ledger's own window is the signed manifest's: captured when issued, expiring when stale.
        LocalNodeTerminal? terminal = null;
        PairedLocalNode? paired = null;
        // Answers only a request for the discount-ledger bundle, and only once a terminal is
        // leased, with a freshly signed ledger for that terminal; for every other request the
        // handler returns null.
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path == HybridEdgeBundleCloudFetcher.BundlePathPrefix + "pos-discount-ledger" && terminal is not null
                ? (HttpStatusCode.OK, DiscountLedger(paired!, terminal))
                : null);
        paired = node;
        terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal, MenuCatalog(terminal));
        ServeEmptyFloors(node, terminal);

        // The first readiness call finds the campaign bundles missing and has the Bridge fetch
        // them. The loop polls up to 50 times, 100 ms apart (about five seconds), until the answer
        // is OK; the final status is asserted after the commands.
        var readiness = await node.SendAsync(HttpMethod.Get, "/local-node/operations/order-campaign/readiness", terminal);
        for (var attempt = 0; attempt < 50 && readiness.Status != HttpStatusCode.OK; attempt++)
        {
            await Task.Delay(100);
            readiness = await node.SendAsync(HttpMethod.Get, "/local-node/operations/order-campaign/readiness", terminal);
        }

        // A random campaign id that the catalog does not carry, sent at version 1. Like the menu
        // refusal, it leaves version 1 for the applied campaign.
        var unknown = await SendUntilLeaseHeldAsync(node, terminal, "order.campaign-applied", order,
            new { campaignSyncId = Guid.NewGuid().ToString("D"), expectedOrderVersion = 1, orderSyncId = order });
        var applied = await SendUntilLeaseHeldAsync(node, terminal, "order.campaign-applied", order,
            new { campaignSyncId = CampaignId, expectedOrderVersion = 1, orderSyncId = order });
        // The reversal points at the applied command through that command's operationId and
        // expects version 2, the version the applied campaign left.
        var reversed = await SendUntilLeaseHeldAsync(node, terminal, "order.campaign-reversed", order, new
        {
            campaignSourceOperationId = applied.Body.GetProperty("operationId").GetString(), campaignSyncId = CampaignId,
            expectedOrderVersion = 2, orderSyncId = order, reason = "Yanlış kampanya",
        });

        Assert.True(readiness.Status == HttpStatusCode.OK, readiness.Body.ToString());
        // A campaign the signed catalog does not name is refused by its kernel; the catalog's is applied, then reversed.
        Assert.True(unknown.Status == HttpStatusCode.Conflict, unknown.Body.ToString());
        Assert.Equal("edge_pos_order_campaign_kernel_rejected", unknown.Body.GetProperty("reason").GetString());
        Assert.True(applied.Status == HttpStatusCode.Accepted, applied.Body.ToString());
        Assert.True(reversed.Status == HttpStatusCode.Accepted, reversed.Body.ToString());
    }

    /// <summary>The test menu with a set menu of its one product and a fixed 10 TRY campaign running now.</summary>
    private static JsonElement MenuCatalog(LocalNodeTerminal terminal)
    {
        // UtcNow truncated to whole seconds: 12:00:00.750 gives 12:00:00. The campaign window then
        // runs from that time one day earlier to one day later, covering the test run.
        var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return PosBundlePayloads.Catalog(terminal,
            [new PosCatalogMenuV1(MenuId, PosBundlePayloads.CategoryId, "Kebap menü", "", "", 120m, 1, true,
                [new PosCatalogMenuItemV1(MenuItemId, PosBundlePayloads.ProductId, 1, null, "Included", 1)])],
            [new PosCatalogCampaignV1(CampaignId, "Açılış", "FixedAmount", 10m, null, null, 1, true, true, "LocalDeterministic",
                now.AddDays(-1), now.AddDays(1), [], null, null, null, 0, null, false, [])]);
    }

    internal static byte[] DiscountLedger(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        // Issued five seconds before the current whole second (12:00:00.750 gives 11:59:55) and
        // expiring CloudSigning.BundleStaleAfter after that.
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5);
        var ledger = new PosDiscountLedgerPayloadV1(
            new PosDiscountLedgerScopeV1(PairedLocalNode.BusinessId, null, terminal.UserId.ToString("D"),
                EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion),
            Guid.NewGuid().ToString("D"), issuedAt.Ticks, issuedAt, issuedAt + CloudSigning.BundleStaleAfter, []);
        // Serialized with web defaults, then signed with the node's trust key for the terminal's
        // user hash and role version. The generation is the bundle type plus the first 32 hex of
        // the payload's canonical SHA-256.
        var json = JsonSerializer.SerializeToUtf8Bytes(ledger, JsonSerializerOptions.Web);
        return CloudSigning.SignBundle(node.Host.TrustKey, "pos-discount-ledger-v1", PairedLocalNode.BusinessId,
            EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion, Generation("pos-discount-ledger-v1", json),
            issuedAt, json);
    }
}
