using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// The cash-movement and cash-shift prefetches a terminal asks after a cash open: every signed
/// input of the command is fetched for the terminal's user, the register snapshot among them,
/// which the cloud serves when asked (before any cash lease brought one).
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CashPrefetchTests
{
    private const string SnapshotPath = "/api/bridge/hybrid-edge/bundles/pos-cash-shift-lifecycle-snapshot";

    [Fact]
    public async Task After_a_cash_open_both_cash_prefetches_are_ready_on_the_register_snapshot_the_cloud_serves()
    {
        PairedLocalNode? node = null;
        await using var started = node = await PairedLocalNode.StartAsync(request => SnapshotCloud(node!, request));
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal);
        await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/open", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        await node.Services.GetRequiredService<LocalCashDispatcher>().DispatchOnceAsync(CancellationToken.None);

        var movement = await node.SendAsync(HttpMethod.Post, "/local-node/operations/cash-movement/prefetch", terminal);
        var shift = await node.SendAsync(HttpMethod.Post, "/local-node/operations/cash-shift-lifecycle/prefetch", terminal);

        Assert.True(movement.Status == HttpStatusCode.OK, movement.Body.ToString());
        Assert.Equal("cash_movement_prefetch_ready", movement.Body.GetProperty("reason").GetString());
        Assert.Equal("cash_shift_prefetch_ready", shift.Body.GetProperty("reason").GetString());
        Assert.NotEmpty(node.Cloud.To(SnapshotPath));
    }

    /// <summary>
    /// The cloud's side as the cloud stand-in keeps it: the local cash lane's, and the register
    /// snapshot of the asking terminal with the shift held open there, under the cash-shift
    /// lifecycle authority the cloud signs for the terminal's principal lease.
    /// </summary>
    internal static (HttpStatusCode Status, object? Body)? SnapshotCloud(PairedLocalNode node, LoopbackCloudRequest request)
    {
        if (request.Path != SnapshotPath)
        {
            return CashMovementTests.LocalCashCloud(node, request);
        }

        var lifecycle = JsonSerializer.SerializeToElement(new
        {
            commandType = "cash-shift.lifecycle", commandContractVersion = 2, engineVersion = "pos-cash-shift-lifecycle-kernel-v1",
        });
        var authority = JsonSerializer.Deserialize<HybridEdgeOfflineCapabilityLeaseResponseV2>(
            JsonSerializer.SerializeToElement(node.IssueCapabilityLease(request with { Body = lifecycle }), JsonSerializerOptions.Web),
            JsonSerializerOptions.Web)!.Scope;
        return (HttpStatusCode.OK, CashRoutes.ServeLifecycleSnapshot(
            node.Host.TrustKey, PairedLocalNode.BusinessId, authority, PairedLocalNode.WriterFencingEpoch).GetCanonicalResponseJsonUtf8());
    }
}
