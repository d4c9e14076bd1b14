using System.Collections.Immutable;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// A cash movement a terminal sends to the local-node operations route as a plain intake request
/// (no operational envelope of its own), after reading the cash-movement context of its register.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CashMovementTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task A_cash_movement_sent_as_a_plain_body_is_taken_into_the_journal_on_the_open_shift()
    {
        PairedLocalNode? node = null;
        var cloud = new CashCloud(Guid.NewGuid().ToString("D"));
        await using var started = node = await PairedLocalNode.StartAsync(request => cloud.Answer(node!, request));
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal);
        // The terminal reads its register's cash-movement context first: the movement's lease,
        // with the cloud's signed snapshot of the open shift, and its signed inputs are held.
        var context = await node.SendAsync(HttpMethod.Get, "/local-node/operations/cash-movement/context", terminal);
        var movement = Movement(terminal, cloud.ShiftId, PairedLocalNode.CloudDeviceId.ToString("D"), 1);

        var (status, body) = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, movement);

        Assert.True(context.Status == HttpStatusCode.OK, context.Body.ToString());
        Assert.Equal(cloud.ShiftId, context.Body.GetProperty("currentCashShift").GetProperty("cashShiftStableSyncId").GetString());
        // The plain body gets the paired local envelope, and the journal takes the movement in.
        Assert.True(status == HttpStatusCode.Accepted, body.ToString());
        Assert.Equal("edge_pos_cash_movement_command_accepted", body.GetProperty("reason").GetString());
        Assert.True(body.GetProperty("localSequence").GetInt64() > 0);
    }

    [Fact]
    public async Task After_a_local_cash_in_the_context_answers_the_shift_at_the_version_the_cloud_applied_it_at()
    {
        PairedLocalNode? node = null;
        await using var started = node = await PairedLocalNode.StartAsync(request => LocalCashCloud(node!, request));
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal);
        await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/open", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        await node.SendAsync(HttpMethod.Post, "/local-node/cash/movements", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), movementType = "CashIn", amount = 25m, description = "Kasa" });
        var dispatcher = node.Services.GetRequiredService<LocalCashDispatcher>();
        await dispatcher.DispatchOnceAsync(CancellationToken.None);
        await dispatcher.DispatchOnceAsync(CancellationToken.None);

        var context = await node.SendAsync(HttpMethod.Get, "/local-node/operations/cash-movement/context", terminal);

        // The node's own balance of the shift stays at its open (version 1, 100); the cloud's
        // snapshot is one version past it with the cash-in, and the context answers the cloud's.
        Assert.True(context.Status == HttpStatusCode.OK, context.Body.ToString());
        var shift = context.Body.GetProperty("currentCashShift");
        Assert.Equal((2L, 125m), (shift.GetProperty("version").GetInt64(), shift.GetProperty("expectedClosingAmount").GetDecimal()));
    }

    [Fact]
    public async Task A_lease_whose_shift_snapshot_names_a_revoked_authority_is_not_held_and_the_next_good_lease_is()
    {
        PairedLocalNode? node = null;
        var cloud = new CashCloud(Guid.NewGuid().ToString("D")) { Revoked = true };
        await using var started = node = await PairedLocalNode.StartAsync(request => cloud.Answer(node!, request));
        var terminal = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal);

        var underRevoked = await node.SendAsync(HttpMethod.Get, "/local-node/operations/cash-movement/context", terminal);
        cloud.Revoked = false;
        var context = await node.SendAsync(HttpMethod.Get, "/local-node/operations/cash-movement/context", terminal);

        // The revoked authority's lease is refused, so the cloud's next (good) lease is taken.
        Assert.Equal("cash_movement_context_capability_lease_unavailable", underRevoked.Body.GetProperty("reason").GetString());
        Assert.True(context.Status == HttpStatusCode.OK && context.Body.GetProperty("ready").GetBoolean(), context.Body.ToString());
        Assert.Equal(cloud.ShiftId, context.Body.GetProperty("currentCashShift").GetProperty("cashShiftStableSyncId").GetString());
    }

    /// <summary>A cash-in of 25 on the shift and register named, at that shift version, as a plain intake body.</summary>
    internal static object Movement(LocalNodeTerminal terminal, string shiftId, string registerId, long version)
    {
        var operationId = Guid.NewGuid().ToString("D");
        return new
        {
            operationId, deviceId = terminal.DeviceId, userId = terminal.UserId.ToString("D"), entityType = "cash-shift",
            entityId = shiftId, operationType = "cash-movement.created", baseVersion = version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            payload = new
            {
                affectsCashDrawer = true, amount = 25m, cashShiftStableSyncId = shiftId, currencyCode = "TRY", description = "Kasa",
                expectedCashShiftVersion = version, movementType = "CashIn", paymentMethod = "Cash",
                registerEpoch = PairedLocalNode.WriterFencingEpoch, registerStableSyncId = registerId, sourceOperationId = operationId,
            },
            idempotencyKey = operationId, schemaVersion = 1,
            createdAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
        };
    }

    /// <summary>
    /// The cloud's side of the local cash lane, as the cloud stand-in keeps it: each uploaded cash
    /// command applied to its copy of the shift, and the cash-movement lease with the signed
    /// snapshot of the shift it holds open.
    /// </summary>
    internal static (HttpStatusCode Status, object? Body)? LocalCashCloud(PairedLocalNode node, LoopbackCloudRequest request)
    {
        if (request.Path == CashRoutes.IngestPath)
        {
            return (HttpStatusCode.OK, CashRoutes.Ingest(JsonNode.Parse(request.Body.GetRawText()) as JsonObject)!.ToJsonUtf8());
        }

        return request.Path != HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath ||
            request.Body.GetProperty("commandType").GetString() != "cash-movement.created"
            ? RegisterOpenCloud.Answer(node, request)
            : RegisterOpenCloud.LeaseWithSnapshot(node, request, scope =>
                CashRoutes.FindOpenLifecycleShift(scope.CloudBridgeDeviceId.ToString("D"), scope.UserId.ToString("D")));
    }

    /// <summary>
    /// The cloud's side of a register with an open shift: the cash-movement lease, and the signed
    /// shift snapshot of the latest lease (with the shift open) as the lease answer and bundle.
    /// </summary>
    internal sealed class CashCloud(string shiftId)
    {
        private HybridEdgeOfflineCapabilityLeaseScopeV2? _lease;
        private long _version;

        internal string ShiftId { get; } = shiftId;

        /// <summary>Whether the snapshot's authority is marked revoked.</summary>
        internal bool Revoked { get; set; }

        internal (HttpStatusCode Status, object? Body)? Answer(PairedLocalNode node, LoopbackCloudRequest request)
        {
            if (request.Path == HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath &&
                request.Body.GetProperty("commandType").GetString() == "cash-movement.created")
            {
                var lease = JsonSerializer.Deserialize<HybridEdgeOfflineCapabilityLeaseResponseV2>(
                    JsonSerializer.SerializeToElement(node.IssueCapabilityLease(request), Web), Web)!;
                _lease = lease.Scope;
                return (HttpStatusCode.OK, new { contractVersion = 2, lease, cashShiftLifecycleSnapshot = Snapshot(node) });
            }

            return request.Path.EndsWith("/bundles/pos-cash-shift-lifecycle-snapshot", StringComparison.Ordinal) && _lease is not null
                ? (HttpStatusCode.OK, JsonSerializer.Deserialize<JsonElement>(Snapshot(node).GetCanonicalResponseJsonUtf8()))
                : RegisterOpenCloud.Answer(node, request);
        }

        private EdgeBundleEnvelopeV1 Snapshot(PairedLocalNode node)
        {
            var lease = _lease!;
            var register = PairedLocalNode.CloudDeviceId.ToString("D");
            var payload = new PosCashShiftLifecycleSnapshotPayloadV1(
                new PosCashRegisterFenceScopeV2(PairedLocalNode.BusinessId, null, lease.NodeId, lease.LocalDeviceId,
                    lease.CloudBridgeDeviceId.ToString("D"), lease.BridgeTokenId.ToString("D"), lease.UserId.ToString("D"),
                    lease.UserScopeSha256, lease.RoleVersion),
                Guid.NewGuid().ToString("D"), Interlocked.Increment(ref _version), lease.IssuedAtUtc, lease.ExpiresAtUtc,
                new PosCashShiftLifecycleRegisterV1(register, "TRY", true, PairedLocalNode.WriterFencingEpoch, lease.IssuedAtUtc, lease.ExpiresAtUtc),
                new PosCashShiftLifecycleAuthorityV1(new string('a', 64), lease.LeaseId.ToString("D"), lease.RequiredUserPermissions[0],
                    lease.Capability, lease.CommandType, lease.EngineVersion, Revoked, lease.FencingEpoch, lease.FencingEpoch,
                    lease.IssuedAtUtc, lease.NotBeforeUtc, lease.ExpiresAtUtc),
                new PosCashShiftLifecycleStateV1(ShiftId, register, 1, lease.UserId.ToString("D"), "TRY", true, 100m, 100m, 0m,
                    lease.IssuedAtUtc, null),
                false, false, 0m, ImmutableArray<PosCashShiftSecondApprovalCandidateV1>.Empty);
            return EdgeBundleEnvelopeV1.CreateSigned(
                "pos-cash-shift-lifecycle-snapshot-v1", PairedLocalNode.BusinessId, null, lease.UserScopeSha256, lease.RoleVersion,
                _version.ToString(System.Globalization.CultureInfo.InvariantCulture),
                lease.IssuedAtUtc, lease.ExpiresAtUtc, lease.ExpiresAtUtc, node.Host.TrustKey,
                JsonSerializer.SerializeToUtf8Bytes(payload, Web));
        }
    }
}
