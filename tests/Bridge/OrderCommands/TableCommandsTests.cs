using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// A terminal's table commands through POST /local-node/operations against the table floor the
/// cloud signed (pos-floor-v3): a table's state, and an order moved or merged between tables.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class TableCommandsTests
{
    private readonly string _table = Guid.NewGuid().ToString("D");

    [Fact]
    public async Task AFreeTableIsReservedOnTheSignedFloor_AndFreeingItAgainIsRefusedByTheKernel()
    {
        await using var node = await StartAsync();
        var terminal = await node.LeaseAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal, null);
        var floor = ServeFloor(node, terminal, new PosFloorTableV3(_table, null, "Masa 1", 4, 1, true, false, "Free", 1, null, null));
        await node.HoldWriterAuthorityAsync();
        object State(string target) => new
        {
            expectedFloorSha256 = floor, expectedTableVersion = 1, tableSyncId = _table, targetState = target,
        };

        var alreadyFree = await TerminalCommands.SendUntilAnsweredAsync(
            node, terminal, "table.operational-state-changed", "table", _table, 1, State("Free"));
        var reserved = await TerminalCommands.SendUntilAnsweredAsync(
            node, terminal, "table.operational-state-changed", "table", _table, 1, State("Reserved"));

        Assert.Equal(HttpStatusCode.Conflict, alreadyFree.Status);
        Assert.Equal("edge_pos_table_state_kernel_rejected", alreadyFree.Body.GetProperty("reason").GetString());
        Assert.True(reserved.Status == HttpStatusCode.Accepted, reserved.Body.ToString());
        Assert.True(reserved.Body.GetProperty("localSequence").GetInt64() > 0);
    }

    /// <summary>A paired node whose cloud issues the table commands' capability leases (their own route).</summary>
    internal static async Task<PairedLocalNode> StartAsync()
    {
        PairedLocalNode? started = null;
        return started = await PairedLocalNode.StartAsync(request =>
            request.Path == HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath + "/order-table"
                ? (HttpStatusCode.OK, started!.IssueCapabilityLease(request))
                : null);
    }

    /// <summary>
    /// Serves the three floor copies with these tables and no open order; the SHA-256 of the
    /// table floor's payload, which a table command names.
    /// </summary>
    internal static string ServeFloor(PairedLocalNode node, LocalNodeTerminal terminal, params PosFloorTableV3[] tables)
    {
        var scope = new PosFloorScopeV1(PairedLocalNode.BusinessId, null, EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion);
        var board = PosBundleSectionV1<PosFloorBoardV1>.Available(new PosFloorBoardV1([], [], []));
        var contacts = PosBundleSectionV1<PosFloorCustomerContactsV1>.Available(new PosFloorCustomerContactsV1([]));
        var couriers = PosBundleSectionV1<PosFloorCourierRosterV1>.Available(new PosFloorCourierRosterV1([]));
        var details = PosBundleSectionV1<PosFloorOrderDetailsV2>.Available(new PosFloorOrderDetailsV2([]));
        node.Serve("pos-floor-v1", JsonSerializer.SerializeToElement(new PosFloorPayloadV1(scope, board,
            PosBundleSectionV1<PosFloorOrderDetailsV1>.Available(new PosFloorOrderDetailsV1([])), contacts), JsonSerializerOptions.Web),
            terminal, null);
        node.Serve("pos-floor-v2", JsonSerializer.SerializeToElement(
            new PosFloorPayloadV2(scope, board, details, contacts, couriers), JsonSerializerOptions.Web), terminal,
            null);
        var floor = JsonSerializer.SerializeToElement(new PosFloorPayloadV3(scope,
            PosBundleSectionV1<PosFloorBoardV3>.Available(new PosFloorBoardV3([], [.. tables], [])), details, contacts, couriers),
            JsonSerializerOptions.Web);
        node.Serve("pos-floor-v3", floor, terminal, null);
        return CanonicalJsonV1.ComputeSha256Hex(CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.SerializeToUtf8Bytes(floor)));
    }
}

/// <summary>
/// Sends a command as a terminal does (its canonical operational envelope) until it is answered
/// other than for a missing lease or signed input, which the Bridge fetches after answering; each
/// send is a new operation made at that moment, so it comes after the lease it waited for.
/// </summary>
internal static class TerminalCommands
{
    internal static async Task<(HttpStatusCode Status, JsonElement Body)> SendUntilAnsweredAsync(
        PairedLocalNode node, LocalNodeTerminal terminal, string type, string aggregateType, string aggregateId,
        long expectedVersion, object payload)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.SourceOfflineDescriptors.Last(current => current.CommandType == type);
        using var canonical = JsonDocument.Parse(CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.SerializeToUtf8Bytes(payload)));
        var answer = default((HttpStatusCode Status, JsonElement Body));
        for (var attempt = 0;
             attempt == 0 || (attempt < 50 && answer.Status is HttpStatusCode.ServiceUnavailable or HttpStatusCode.UnprocessableEntity);
             attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(100);
            }

            var envelope = HybridEdgeOperationalCommandEnvelope.Create(
                type, descriptor.CommandContractVersion, descriptor.PayloadSchemaVersion, descriptor.EngineVersion,
                Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), aggregateType, aggregateId, expectedVersion,
                new HybridEdgeOperationalActorBinding(PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId,
                    terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
                HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.CreateBinding(), [],
                DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), canonical.RootElement);
            answer = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal,
                System.Text.Encoding.UTF8.GetString(envelope.GetCanonicalJsonUtf8()));
        }

        return answer;
    }
}
