using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.HybridEdge;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Heartbeat;

/// <summary>
/// The heartbeat as the Bridge sends it (DeviceMonitorService against the loopback cloud): its
/// answer takes effect, each heartbeat marks whether the cloud answered, and the local-node health
/// and readiness routes report what the node knows.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class HeartbeatTests
{
    /// <summary>
    /// The cloud's clock, five minutes ahead, re-anchors the operational clock under the simple
    /// trust the same answer announces, and health shows the cloud's time; its report day and
    /// reconciliation closure are kept by the node.
    /// </summary>
    [Fact]
    public async Task HeartbeatAnswerReanchorsTheClockAndKeepsTheReportDayAndTheClosure()
    {
        var cloudAhead = TimeSpan.FromMinutes(5);
        var closedOrderId = Guid.NewGuid().ToString("D");
        var closedOperationId = Guid.NewGuid().ToString("D");
        PairedLocalNode node = null!;
        await using var started = node = await PairedLocalNode.StartAsync(request => request.Path == DeviceMonitorService.HeartbeatPath
            ? (HttpStatusCode.OK, Answer(node) with
            {
                SimpleTrust = true,
                ServerUtc = DateTimeOffset.UtcNow + cloudAhead,
                ReportDay = new BridgeReportDayV1(240, [], [], DateTimeOffset.UtcNow),
                ReconciliationClosure = new BridgeReconciliationClosureV1([], [new BridgeClosedReconciledOrderV1(closedOrderId, closedOperationId, true)]),
            })
            : null);
        var monitor = node.Services.GetRequiredService<DeviceMonitorService>();

        Assert.True(await monitor.SendHeartbeatNowAsync());

        var anchored = node.Services.GetRequiredService<HybridEdgeLocalOperationalClock>().TryReadAnchoredUtcNow();
        Assert.NotNull(anchored);
        Assert.True(anchored > DateTimeOffset.UtcNow + cloudAhead - TimeSpan.FromSeconds(30), $"{anchored:O}");
        var health = await node.SendAsync(HttpMethod.Get, "/local-node/health", null);
        Assert.Equal(JsonValueKind.String, health.Body.GetProperty("cloudUtc").ValueKind);
        Assert.Equal("off", health.Body.GetProperty("clock").GetProperty("state").GetString());
        Assert.InRange(health.Body.GetProperty("clock").GetProperty("offsetSeconds").GetInt64(), -310, -290);

        var database = node.Services.GetRequiredService<LocalNodeDatabaseService>();
        await using (var connection = await database.OpenConnectionAsync(CancellationToken.None))
        await using (var transaction = connection.BeginTransaction())
        {
            var reportDay = await BridgeReportDay.ReadStoredAsync(connection, transaction, CancellationToken.None);
            Assert.Equal(240, reportDay?.CutoffMinutes);
        }

        var closures = await HybridEdgeReconciliationClosureStore.ReadAsync(database, [closedOrderId], CancellationToken.None);
        Assert.Equal(closedOperationId, Assert.Single(closures!.Orders).OperationId);
    }

    /// <summary>
    /// A later answer whose cloud clock reads behind the time the node has already handed out
    /// re-anchors the operational clock without moving it back.
    /// </summary>
    [Fact]
    public async Task ACloudClockBehindTheHandedOutTimeDoesNotMoveTheClockBack()
    {
        var cloudAhead = TimeSpan.FromMinutes(5);
        PairedLocalNode node = null!;
        await using var started = node = await PairedLocalNode.StartAsync(request => request.Path == DeviceMonitorService.HeartbeatPath
            ? (HttpStatusCode.OK, Answer(node) with { SimpleTrust = true, ServerUtc = DateTimeOffset.UtcNow + cloudAhead })
            : null);
        var monitor = node.Services.GetRequiredService<DeviceMonitorService>();
        var clock = node.Services.GetRequiredService<HybridEdgeLocalOperationalClock>();
        Assert.True(await monitor.SendHeartbeatNowAsync());
        var handedOut = clock.TryReadAnchoredUtcNow();

        cloudAhead = TimeSpan.FromMinutes(3);
        Assert.True(await monitor.SendHeartbeatNowAsync());

        var after = clock.TryReadAnchoredUtcNow();
        Assert.True(after >= handedOut, $"{after:O} < {handedOut:O}");
    }

    /// <summary>
    /// Health and readiness through their routes: the capabilities the node serves, the cloud
    /// unreachable until a heartbeat answers, unreachable again within one heartbeat once the cloud
    /// is away (an outage the retained copies are served in), and the recovery signal raised on
    /// each return. Readiness answers 503 while no branch authority is held.
    /// </summary>
    [Fact]
    public async Task HeartbeatMarksTheCloudReachableAndRaisesRecoveryOnEachReturn()
    {
        PairedLocalNode node = null!;
        await using var started = node = await PairedLocalNode.StartAsync(request => request.Path == DeviceMonitorService.HeartbeatPath
            ? (HttpStatusCode.OK, Answer(node))
            : null);
        var recovery = node.Services.GetRequiredService<BridgeCloudRecoverySignal>();
        var connectivity = node.Services.GetRequiredService<HybridEdgeCloudConnectivityState>();
        var monitor = node.Services.GetRequiredService<DeviceMonitorService>();
        var terminal = await node.LeaseAsync();
        var cloudUrl = node.Host.Configuration.GetConfiguration().ApiUrl;
        async Task<bool> CloudReachableAsync() =>
            (await node.SendAsync(HttpMethod.Get, "/local-node/health", null)).Body
                .GetProperty("readiness").GetProperty("cloudReachable").GetBoolean();

        var before = await node.SendAsync(HttpMethod.Get, "/local-node/health", null);
        Assert.Equal(HybridEdgeBridgeCapabilitiesV1.All, before.Body.GetProperty("capabilities").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal(0, before.Body.GetProperty("pendingSyncCount").GetInt32());
        Assert.False(before.Body.GetProperty("readiness").GetProperty("cloudReachable").GetBoolean());
        var firstReturn = recovery.Current;

        Assert.True(await monitor.SendHeartbeatNowAsync());
        Assert.True(await CloudReachableAsync());
        await firstReturn.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, recovery.RaisedCount);
        var lostAuthority = await node.SendAsync(HttpMethod.Get, "/local-node/readiness", terminal);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, lostAuthority.Status);
        Assert.Equal("branch_authority_not_bound", lostAuthority.Body.GetProperty("reason").GetString());

        node.Host.Configuration.UpdateConfiguration(configuration => configuration.ApiUrl = LoopbackCloud.UnreachableUrl());
        Assert.False(await monitor.SendHeartbeatNowAsync());
        Assert.False(await CloudReachableAsync());
        Assert.NotNull(connectivity.GetCloudOutageSinceUtc());
        var secondReturn = recovery.Current;
        Assert.False(secondReturn.IsCompleted);

        node.Host.Configuration.UpdateConfiguration(configuration => configuration.ApiUrl = cloudUrl);
        Assert.True(await monitor.SendHeartbeatNowAsync());
        Assert.True(await monitor.SendHeartbeatNowAsync());
        await secondReturn.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(2, recovery.RaisedCount);
        Assert.Null(connectivity.GetCloudOutageSinceUtc());
    }

    /// <summary>The heartbeat answer for this node's session, with the policy it already holds.</summary>
    private static BridgeHeartbeatResponseV1 Answer(PairedLocalNode node)
    {
        var configuration = node.Host.Configuration.GetConfiguration();
        return new BridgeHeartbeatResponseV1("ok", HybridEdgeRuntimePolicyV1.Create(
            PairedLocalNode.PolicyRevision,
            DateTimeOffset.UtcNow,
            PairedLocalNode.BusinessId,
            PairedLocalNode.CloudDeviceId,
            configuration.LocalNode.NodeId,
            configuration.DeviceSessionRevision,
            edgeCacheReadsEnabled: true,
            offlineWritesEnabled: true,
            HybridEdgePosFullOfflineReleaseAdmissionV1.OfflineWriteCommandTypes,
            syncPushEnabled: false,
            printerDispatchEnabled: false,
            managedLanEnabled: false));
    }
}
