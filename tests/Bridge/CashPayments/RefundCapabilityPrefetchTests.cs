using System.Net;
using System.Net.Http;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// The order-refund capability prefetch a terminal asks before it refunds: the signed inputs of an
/// order refund are fetched for the terminal's user, and only a user who may refund is prepared.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class RefundCapabilityPrefetchTests
{
    private const string PrefetchPath = "/local-node/operations/order-refund/capability-prefetch";

    [Fact]
    public async Task The_refund_prefetch_fetches_the_refund_inputs_for_a_user_who_may_refund()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var owner = await node.LeaseAsync();
        var waiter = await node.LeaseAsync("pos-terminal-2", null, "CanTakeOrders");

        var prepared = await node.SendAsync(HttpMethod.Post, PrefetchPath, owner);
        var refused = await node.SendAsync(HttpMethod.Post, PrefetchPath, waiter);

        Assert.Equal(HttpStatusCode.OK, prepared.Status);
        // The cloud holds none of the refund's signed inputs yet, so the answer names that gap.
        Assert.False(prepared.Body.GetProperty("ready").GetBoolean());
        Assert.Equal("edge_bundle_cloud_not_found", prepared.Body.GetProperty("reason").GetString());
        Assert.Contains(node.Cloud.Requests, request => request.Path.StartsWith("/api/bridge/hybrid-edge/bundles/", StringComparison.Ordinal));
        Assert.Equal("order_refund_prefetch_permission_denied", refused.Body.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task A_refund_prefetch_naming_an_order_is_ready_only_when_its_inputs_resolve_to_that_order()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var owner = await node.LeaseAsync();

        var named = await node.SendAsync(HttpMethod.Post, PrefetchPath, owner,
            new { orderStableSyncId = Guid.NewGuid().ToString("D"), expectedOrderVersion = 1 });
        var malformed = await node.SendAsync(HttpMethod.Post, PrefetchPath, owner,
            new { orderStableSyncId = Guid.NewGuid().ToString("D"), expectedOrderVersion = 0 });

        Assert.Equal(HttpStatusCode.OK, named.Status);
        Assert.False(named.Body.GetProperty("ready").GetBoolean());
        Assert.Equal("order_refund_readiness_artifacts_unavailable", named.Body.GetProperty("reason").GetString());
        Assert.Equal((HttpStatusCode.BadRequest, "order_refund_readiness_request_invalid"),
            (malformed.Status, malformed.Body.GetProperty("reason").GetString()));
    }
}
