/*
 * Exercises DeviceMonitorService against a loopback HTTP server whose handler maps each request
 * path to a status and a body. It also records every request it receives. Each test starts a
 * BridgeTestHost, pairs it with that server and resolves the monitor from the host's services. It
 * then calls RegisterDeviceAsync before SendHeartbeatNowAsync and checks the stored configuration
 * and the recorded requests. Heartbeat answers are built from the host's live configuration, so
 * each policy carries the business, node and session revision the host holds. Only the revision,
 * issue time, device id and cache-read flag vary between tests.
 */
using System.Net;
using DraviLin.Bridge.Services;
using DraviLin.Shared.HybridEdge;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Host;

/// <summary>
/// Being in this collection makes xUnit run these tests one at a time with the other host tests in
/// it, never in parallel with them.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class DeviceMonitorTests
{
    /// <summary>
    /// A fixed issue time gives every built policy a known timestamp; the ordering test offsets it
    /// by whole hours so each later answer is issued after the one before.
    /// </summary>
    private static readonly DateTimeOffset IssuedAt = new(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A paired Bridge registers its device with the cloud, binds the device id it is given, then
    /// its heartbeat applies the runtime policy issued for this session. A cloud that reports the
    /// subscription active does not lift the local subscription check.
    /// </summary>
    [Fact]
    public async Task RegisteredDeviceHeartbeatAppliesTheCloudsRuntimePolicy()
    {
        var deviceId = Guid.NewGuid();
        // Declared before the server starts because the handler closure reads host.Configuration
        // only when a heartbeat arrives, which happens after the assignment below.
        BridgeTestHost host = null!;
        // Registration answers with the generated id, and the heartbeat answers with a revision 2
        // policy whose standing is the active state. Any other path gets 404 with no body.
        await using var cloud = LoopbackCloud.Start(request => request.Path switch
        {
            DeviceMonitorService.RegisterPath => (HttpStatusCode.OK, new { deviceId }),
            DeviceMonitorService.HeartbeatPath => (HttpStatusCode.OK, Heartbeat(host.Configuration.GetConfiguration(), 2, IssuedAt, deviceId) with
            {
                SubscriptionStanding = new BridgeSubscriptionStandingV1(BridgeSubscriptionStandingV1.ActiveState, null, null, null, IssuedAt),
            }),
            _ => (HttpStatusCode.NotFound, null),
        });
        // One assignment fills both variables: started is disposed at the end of the test, and
        // host is what the handler closure reads.
        await using var started = host = BridgeTestHost.Start();
        host.Pair(cloud.BaseUrl);
        var monitor = host.Services.GetRequiredService<DeviceMonitorService>();
        // Counts raises of CloudDeviceRegistered; a single registration must raise it exactly
        // once.
        var registered = 0;
        monitor.CloudDeviceRegistered += (_, _) => registered++;

        Assert.Equal(deviceId, await monitor.RegisterDeviceAsync());
        Assert.True(await monitor.SendHeartbeatNowAsync());

        var configuration = host.Configuration.GetConfiguration();
        Assert.Equal(1, registered);
        Assert.Equal(deviceId, configuration.DeviceId);
        Assert.True(configuration.HybridEdge.EdgeCacheReadsEnabled);
        Assert.True(configuration.HybridEdge.PrinterDispatchEnabled);
        Assert.Equal(2, configuration.HybridEdge.RuntimePolicyRevision);
        // Both the registration and the heartbeat must carry the device token the paired host
        // holds.
        Assert.All(cloud.Requests, request => Assert.Equal("device-token-1", request.DeviceToken));
        // The last recorded request is the heartbeat, and its JSON body names the device id bound
        // at registration.
        Assert.Equal(deviceId, cloud.Requests.Last().Body.GetProperty("deviceId").GetGuid());
        Assert.True(await host.Services.GetRequiredService<BridgeSubscriptionStanding>().IsEndedAsync(CancellationToken.None));
    }

    /// <summary>
    /// A heartbeat applies only a newer policy issued for this device's session: an older
    /// revision and a policy for another device leave the applied one in force.
    /// </summary>
    [Fact]
    public async Task HeartbeatIgnoresPoliciesOfAnotherDeviceOrAnOlderRevision()
    {
        var deviceId = Guid.NewGuid();
        BridgeTestHost host = null!;
        // Each heartbeat dequeues one deferred answer, built at request time from the
        // configuration then in force. Revision 3 is applied first. Revision 2 is issued later but
        // is older and turns cache reads off, so it is ignored. Revision 4 names a fresh device
        // id, so it is ignored too.
        var answers = new Queue<Func<BridgeHeartbeatResponseV1>>(
        [
            () => Heartbeat(host.Configuration.GetConfiguration(), 3, IssuedAt, deviceId),
            () => Heartbeat(host.Configuration.GetConfiguration(), 2, IssuedAt.AddHours(1), deviceId, edgeCacheReads: false),
            () => Heartbeat(host.Configuration.GetConfiguration(), 4, IssuedAt.AddHours(2), Guid.NewGuid(), edgeCacheReads: false),
        ]);
        // Registration answers with the device id; every other request dequeues the next answer,
        // so a fourth heartbeat would throw from the empty queue.
        await using var cloud = LoopbackCloud.Start(request => request.Path == DeviceMonitorService.RegisterPath
            ? (HttpStatusCode.OK, new { deviceId })
            : (HttpStatusCode.OK, answers.Dequeue()()));
        await using var started = host = BridgeTestHost.Start();
        host.Pair(cloud.BaseUrl);
        var monitor = host.Services.GetRequiredService<DeviceMonitorService>();
        await monitor.RegisterDeviceAsync();

        for (var heartbeat = 0; heartbeat < 3; heartbeat++)
        {
            Assert.True(await monitor.SendHeartbeatNowAsync());
        }

        var configuration = host.Configuration.GetConfiguration();
        // An empty queue shows that all three heartbeats reached the server.
        Assert.Empty(answers);
        Assert.True(configuration.HybridEdge.EdgeCacheReadsEnabled);
        // Revision 3 and cache reads still on: neither of the two later answers replaced the first
        // policy.
        Assert.Equal(3, configuration.HybridEdge.RuntimePolicyRevision);
    }

    /// <summary>
    /// The cloud refusing the device session at a heartbeat clears it and asks for a pairing;
    /// nothing more is sent in the device's name.
    /// </summary>
    [Fact]
    public async Task RefusedDeviceSessionIsClearedAndNothingMoreIsSent()
    {
        var deviceId = Guid.NewGuid();
        // Registration succeeds and every heartbeat is answered 401.
        await using var cloud = LoopbackCloud.Start(request => request.Path == DeviceMonitorService.RegisterPath
            ? (HttpStatusCode.OK, new { deviceId })
            : (HttpStatusCode.Unauthorized, null));
        await using var host = BridgeTestHost.Start();
        host.Pair(cloud.BaseUrl);
        var monitor = host.Services.GetRequiredService<DeviceMonitorService>();
        var authentication = host.Services.GetRequiredService<AuthenticationService>();
        await monitor.RegisterDeviceAsync();

        Assert.False(await monitor.SendHeartbeatNowAsync());

        Assert.False(host.Configuration.HasStoredDeviceSession());
        Assert.Equal(BridgeAuthenticationState.RevokedDevice, authentication.CurrentState);
        Assert.True(authentication.ShouldPauseAuthenticatedWork(out _, out _));
        // With the session cleared, registration returns null and the next heartbeat fails before
        // any request is made.
        Assert.Null(await monitor.RegisterDeviceAsync());
        Assert.False(await monitor.SendHeartbeatNowAsync());
        // Two requests in all: the first registration and the one refused heartbeat.
        Assert.Equal(2, cloud.Requests.Count);
    }

    /// <summary>
    /// An unreachable cloud or a registration without a device id binds nothing and keeps the
    /// stored session: the start goes on degraded and the heartbeat retries.
    /// </summary>
    [Fact]
    public async Task CloudOutageKeepsTheSessionWithoutADeviceId()
    {
        // Every request gets an empty GUID as its device id.
        await using var cloud = LoopbackCloud.Start(_ => (HttpStatusCode.OK, new { deviceId = Guid.Empty }));
        await using var host = BridgeTestHost.Start();
        // Pairing first with an address nothing listens on makes the first registration fail at
        // the connection.
        host.Pair(LoopbackCloud.UnreachableUrl());
        var monitor = host.Services.GetRequiredService<DeviceMonitorService>();

        Assert.Null(await monitor.RegisterDeviceAsync());
        // Re-pairing with the reachable server makes the second registration reach it and get back
        // the empty id, which also yields null.
        host.Pair(cloud.BaseUrl);
        Assert.Null(await monitor.RegisterDeviceAsync());
        Assert.False(await monitor.SendHeartbeatNowAsync());

        Assert.True(host.Configuration.HasStoredDeviceSession());
        Assert.Null(host.Configuration.GetConfiguration().DeviceId);
        // The single request is the second registration; the heartbeat without a bound device id
        // sent nothing.
        Assert.Single(cloud.Requests);
    }

    /// <summary>
    /// Builds an "ok" heartbeat from the host's paired configuration; BusinessId!.Value throws
    /// InvalidOperationException if the host holds no business id. Offline writes, sync push and
    /// managed LAN stay off and printer dispatch on, so a test varies only revision, issue time,
    /// device id and cache reads.
    /// </summary>
    private static BridgeHeartbeatResponseV1 Heartbeat(
        Configuration configuration,
        long revision,
        DateTimeOffset issuedAt,
        Guid deviceId,
        bool edgeCacheReads = true) =>
        new("ok", HybridEdgeRuntimePolicyV1.Create(
            revision,
            issuedAt,
            configuration.BusinessId!.Value,
            deviceId,
            configuration.LocalNode.NodeId,
            configuration.DeviceSessionRevision,
            edgeCacheReadsEnabled: edgeCacheReads,
            offlineWritesEnabled: false,
            offlineWriteCommandTypes: [],
            syncPushEnabled: false,
            printerDispatchEnabled: true,
            managedLanEnabled: false));
}
