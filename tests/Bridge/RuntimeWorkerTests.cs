/*
 * Each worker cycle runs once by resolving its service from a paired Development host and calling
 * its single-cycle method. A loopback cloud stands in for the remote side, answering through a
 * handler given to each test or sitting at an unreachable URL. PairedAsync must come first because
 * it pairs the host, binds a device id and readies the database. For the cash lane, OpenShiftAsync
 * then seeds a shift so there is a command to send. Assertions check what reached the cloud, read
 * back through cloud.To(path), and what the local stores kept afterwards.
 */
using System.Net;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge;

/// <summary>
/// The cycles the runtime hands to its background workers, as the service registers them: the
/// local-cash lane, the offline user verifier sync and the local-current history feed. A cloud
/// outage leaves the work waiting; only an answer the cycle can check is recorded.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class RuntimeWorkerTests
{
    [Fact]
    public async Task LocalCashLaneSendsTheOpenedShiftAndRecordsTheCloudAnswer()
    {
        // The handler echoes the request's operationId and idempotencyKey, so the "applied" answer
        // names the very command that was sent and the cycle can match it.
        await using var cloud = LoopbackCloud.Start(request => (HttpStatusCode.OK, new
        {
            contractVersion = 1,
            operationId = request.Body.GetProperty("operationId").GetString(),
            idempotencyKey = request.Body.GetProperty("idempotencyKey").GetString(),
            disposition = "applied",
            reasonCode = "local_current_cash_shift_opened",
            receiptId = (string?)null,
            cashShift = (object?)null,
        }));
        await using var host = await PairedAsync(cloud.BaseUrl);
        // Opening a shift queues one pending cash-shift lifecycle command for this business and
        // node; that command is what the dispatch sends.
        var (store, businessId, nodeId) = await OpenShiftAsync(host);

        // DispatchOnceAsync runs a single cycle instead of the background loop, so the test
        // decides when each cycle happens.
        var cycle = await host.Services.GetRequiredService<LocalCashDispatcher>().DispatchOnceAsync(CancellationToken.None);

        Assert.Equal(HybridEdgeCommandDispatchCycleKind.ResponseApplied, cycle.Kind);
        var sent = Assert.Single(cloud.To(LocalCashDispatcher.IngestPath));
        Assert.Equal("cash-shift.lifecycle", sent.Body.GetProperty("commandType").GetString());
        // The pending count drops from one to zero only because the matched answer was recorded
        // against the queued command.
        Assert.Equal(0, await store.CountPendingAsync(businessId, nodeId, CancellationToken.None));
    }

    [Fact]
    public async Task LocalCashLaneKeepsTheCommandPendingAndHeldWhileTheCloudIsAway()
    {
        // Every send to this URL fails at the connection, which the lane reports as an uncertain
        // acknowledgement rather than a rejection.
        await using var host = await PairedAsync(LoopbackCloud.UnreachableUrl());
        var (store, businessId, nodeId) = await OpenShiftAsync(host);
        var dispatcher = host.Services.GetRequiredService<LocalCashDispatcher>();

        var first = await dispatcher.DispatchOnceAsync(CancellationToken.None);
        // The second cycle runs at once, before any due time the first cycle set has passed.
        var second = await dispatcher.DispatchOnceAsync(CancellationToken.None);

        Assert.Equal((HybridEdgeCommandDispatchCycleKind.AckUncertain, "local_cash_cloud_unreachable"), (first.Kind, first.Reason));
        // The immediate second cycle is Idle and carries a NextDue, so the held command waits for
        // a later cycle instead of being resent right away; the pending count of one shows it was
        // not dropped.
        Assert.Equal(HybridEdgeCommandDispatchCycleKind.Idle, second.Kind);
        Assert.NotNull(second.NextDue);
        Assert.Equal(1, await store.CountPendingAsync(businessId, nodeId, CancellationToken.None));
    }

    [Fact]
    public async Task VerifierSyncRefusesAnUnsignedVerifierAndKeepsTheCloudRevision()
    {
        // The answer holds one verifier entry, no revocations and revision "r7", so the test can
        // see the revision kept while the verifier is not.
        await using var cloud = LoopbackCloud.Start(_ => (HttpStatusCode.OK, new
        {
            revision = "r7",
            verifiers = new[] { new { canonicalEnvelopeBase64 = "e30=" } },
            revoked = Array.Empty<object>(),
        }));
        await using var host = await PairedAsync(cloud.BaseUrl);
        var configuration = host.Configuration.GetConfiguration();

        var (outcome, result) = await host.Services.GetRequiredService<HybridEdgeOfflineUserNodeVerifierSyncService>()
            .SyncOnceAsync(CancellationToken.None);

        Assert.Equal(HybridEdgeOfflineUserNodeVerifierSyncOutcome.Synced, outcome);
        // The sync still reports Synced; the single verifier shows up only in the third count of
        // the result and not in the first two.
        Assert.Equal(new HybridEdgeOfflineUserNodeVerifierSyncResultV1(0, 0, 1), result);
        var state = await host.Services.GetRequiredService<HybridEdgeOfflineUserVerifierStore>()
            .ReadNodeVerifierSyncStateAsync(configuration.BusinessId!.Value, configuration.LocalNode.NodeId, CancellationToken.None);
        // The revision advances to "r7" even though no verifier is held, so the next sync starts
        // from the cloud's revision.
        Assert.Equal(("r7", 0), (state.Revision, state.Held.Length));
        // Exactly one sync request was sent, and its body said the node accepts roster verifiers.
        Assert.True(Assert.Single(cloud.To(HybridEdgeOfflineUserNodeVerifierSyncService.SyncPath)).Body.GetProperty("acceptsRosterVerifiers").GetBoolean());
    }

    [Fact]
    public async Task HistoryFeedDefersWhileTheCloudIsAwayAndCommitsTheCursorOfAnEmptyPage()
    {
        // The handler reads this captured flag on every request, so the same cloud first answers
        // 503 with no body and then answers with the page.
        var answering = false;
        // The page has to name the node, but the node id is known only after pairing; the closure
        // reads this variable, which is filled in before the handler is switched on.
        var nodeId = string.Empty;
        await using var cloud = LoopbackCloud.Start(request => answering
            ? (HttpStatusCode.OK, new
            {
                contractType = "hybrid-edge-local-current-order-history-v1",
                contractVersion = 1,
                sourceKind = "historical-api-v1",
                businessId = 42,
                nodeId,
                sourceGenerationId = "generation-1",
                coverageWatermark = "watermark-1",
                capturedAtUtc = DateTimeOffset.UtcNow,
                nextCursor = "cursor-1",
                hasMore = false,
                orders = Array.Empty<object>(),
            })
            : (HttpStatusCode.ServiceUnavailable, null));
        await using var host = await PairedAsync(cloud.BaseUrl);
        nodeId = host.Configuration.GetConfiguration().LocalNode.NodeId;
        var bootstrapper = host.Services.GetRequiredService<HybridEdgeLocalCurrentOrderHistoryFeedV1>().CreateBootstrapper();

        var away = await bootstrapper.RunOnceAsync(CancellationToken.None);
        answering = true;
        // Same bootstrapper, second run: now the cloud answers with a page that has no orders,
        // hasMore false and nextCursor "cursor-1".
        var empty = await bootstrapper.RunOnceAsync(CancellationToken.None);

        Assert.Equal((HybridEdgeLocalCurrentStateBootstrapResultKindV1.Deferred, "local_current_state_source_unavailable"), (away.Kind, away.Reason));
        // The result is Empty because the page held no orders; the cursor below shows it was still
        // committed.
        Assert.Equal(HybridEdgeLocalCurrentStateBootstrapResultKindV1.Empty, empty.Kind);
        // TryPrepare rebuilds the business, node and local-device scope the feed uses, so the
        // cursor is read under the same key it was written with.
        Assert.True(HybridEdgeLocalCurrentOrderHistoryCloudClientV1.TryPrepare(host.Configuration.GetConfiguration(), out _, out var scope, out _));
        var cursor = await host.Services.GetRequiredService<LocalCurrentOrderStore>()
            .ReadHistoryCursorAsync(scope.BusinessId, scope.NodeId, scope.LocalDeviceId, CancellationToken.None);
        // Both values come from the page's nextCursor and coverageWatermark, so an empty page
        // still moves the feed forward.
        Assert.Equal(("cursor-1", "watermark-1"), (cursor.Cursor, cursor.CoverageWatermark));
    }

    /// <summary>A Development host paired against the given cloud, its device id bound and its database ready.</summary>
    private static async Task<BridgeTestHost> PairedAsync(string apiUrl)
    {
        var host = BridgeTestHost.Start();
        host.Pair(apiUrl);
        // The session evidence is captured right after pairing, so it matches the current
        // configuration and the fresh cloud device id is bound.
        host.Configuration.TryBindCloudDeviceIdIfSessionMatches(
            BridgeDeviceSessionEvidence.Capture(host.Configuration.GetConfiguration()), Guid.NewGuid());
        // The database is initialized before any store is resolved and used by the tests.
        await host.Services.GetRequiredService<LocalNodeDatabaseService>().InitializeAsync();
        return host;
    }

    private static async Task<(LocalCashStore Store, int BusinessId, string NodeId)> OpenShiftAsync(BridgeTestHost host)
    {
        var configuration = host.Configuration.GetConfiguration();
        var store = host.Services.GetRequiredService<LocalCashStore>();
        // Fresh GUID strings keep each test's shift distinct, and 100m is the amount the shift
        // opens with.
        await store.OpenShiftAsync(configuration.BusinessId!.Value, configuration.LocalNode.NodeId,
            Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), 100m, Guid.NewGuid().ToString("D"), CancellationToken.None);
        return (store, configuration.BusinessId.Value, configuration.LocalNode.NodeId);
    }
}
