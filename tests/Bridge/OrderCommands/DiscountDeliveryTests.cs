using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using static DraviLin.Tests.Bridge.OrderCommands.OrderReadAndRepairTests;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// A discount on an order this node created, taken into the journal once the Bridge holds the
/// signed bundles it pins (each in the cloud's snapshot version form) and its capability lease; a
/// courier of the signed roster assigned to a delivery order this node created.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class DiscountDeliveryTests
{
    [Fact]
    public async Task ADiscountOnACreatedOrderIsAccepted()
    {
        // Both start null because the cloud handler below captures them and runs before StartAsync
        // returns. The ledger route answers only once a terminal is leased; before that the
        // handler returns null and adds no answer of its own.
        LocalNodeTerminal? terminal = null;
        PairedLocalNode? paired = null;
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path == HybridEdgeBundleCloudFetcher.BundlePathPrefix + "pos-discount-ledger" && terminal is not null
                ? (HttpStatusCode.OK, MenuCampaignTests.DiscountLedger(paired!, terminal))
                : null);
        // Set after start so the handler can sign the ledger with this node's host trust key.
        paired = node;
        terminal = await node.LeaseAsync();
        var order = await CreateOrderAsync(node, terminal);
        ServeEmptyFloors(node, terminal);

        // The order is at version 1 as created, and the 10 TRY amount discount carries no percent
        // value.
        var discount = await SendUntilLeaseHeldAsync(node, terminal, "order.discount-applied", order, new
        {
            amount = 10m, discountType = "Amount", expectedOrderVersion = 1, orderSyncId = order,
            percentValue = (decimal?)null, reason = "Sadakat",
        });

        Assert.True(discount.Status == HttpStatusCode.Accepted, discount.Body.ToString());
    }

    [Fact]
    public async Task ACourierOfTheSignedRosterIsAssignedToACreatedDeliveryOrder()
    {
        await using var node = await PairedLocalNode.StartAsync();
        await AssignCourierAsync(node);
    }

    /// <summary>
    /// A delivery order the terminal creates, with a courier of the signed roster (a lease of its
    /// own user) assigned to it.
    /// </summary>
    internal static async Task<(string Order, LocalNodeTerminal Terminal, LocalNodeTerminal Courier, string CourierId)>
        AssignCourierAsync(PairedLocalNode node)
    {
        var terminal = await node.LeaseAsync();
        // The courier holds a lease of its own user, "pos-courier-1", with CanViewDelivery. Its
        // user id is what the roster and the command both name.
        var courier = await node.LeaseAsync("pos-courier-1", null, "CanViewDelivery");
        var bootstrap = JsonNode.Parse(PosBundlePayloads.Bootstrap(terminal, stockModule: true).GetRawText())!;
        // Both business flags are set so the created order can be a delivery order.
        bootstrap["business"]!["deliveryModuleEnabled"] = true;
        bootstrap["business"]!["allowDelivery"] = true;
        var order = await CreateOrderAsync(node, terminal, bootstrap: JsonSerializer.SerializeToElement(bootstrap), delivery: true);
        ServeEmptyFloors(node, terminal);
        // A fresh roster id each run. The roster entry gives it revision 1, which
        // expectedCourierRevision must match.
        var courierId = Guid.NewGuid().ToString("D");
        node.Serve("pos-floor-v2", JsonSerializer.SerializeToElement(new PosFloorPayloadV2(
            new PosFloorScopeV1(PairedLocalNode.BusinessId, null, EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion),
            PosBundleSectionV1<PosFloorBoardV1>.Available(new PosFloorBoardV1([], [], [])),
            PosBundleSectionV1<PosFloorOrderDetailsV2>.Available(new PosFloorOrderDetailsV2([])),
            PosBundleSectionV1<PosFloorCustomerContactsV1>.Available(new PosFloorCustomerContactsV1([])),
            PosBundleSectionV1<PosFloorCourierRosterV1>.Available(new PosFloorCourierRosterV1(
                [new PosFloorCourierAuthorityV1(courierId, courier.UserId.ToString("D"), "Ali", true, true, 1)]))),
            JsonSerializerOptions.Web), terminal, null);
        // The snapshot is read back from the node so the expected delivery hash is computed over
        // the order as the node holds it.
        var read = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-read/orders?orderSyncId=" + order, terminal);
        var snapshot = read.Body.GetProperty("orders")[0].GetProperty("snapshot").Deserialize<PosOpenOrderSnapshot>(JsonSerializerOptions.Web)!;

        var assigned = await SendUntilLeaseHeldAsync(node, terminal, "delivery.lifecycle", order, new
        {
            action = "AssignCourier", courierName = "Ali", courierStableSyncId = courierId,
            courierUserStableSyncId = courier.UserId.ToString("D"), expectedCourierRevision = 1L,
            expectedDeliverySnapshotSha256 = HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2.ComputeCanonicalOrderSnapshotHash(
                snapshot, PairedLocalNode.BusinessId),
            expectedOrderVersion = 1, items = Array.Empty<object>(), orderSyncId = order, targetDeliveryStatus = (string?)null,
        });

        Assert.True(assigned.Status == HttpStatusCode.Accepted, assigned.Body.ToString());
        return (order, terminal, courier, courierId);
    }
}
