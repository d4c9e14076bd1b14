using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Cloud.StandIn;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// Without simple trust the movement's capability lease waits for the full-offline shift authority,
/// which the first operations command brings: the cash-movement context is ready only once the
/// lease is held, so a movement sent on a ready context is admitted.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class NoSimpleTrustCashMovementTests
{
    private const string ContextPath = "/local-node/operations/cash-movement/context";

    [Fact]
    public async Task Without_simple_trust_a_movement_sent_on_a_ready_context_is_accepted()
    {
        PairedLocalNode? node = null;
        // The cloud holds a shift open from the start (the stand-in's `--open-shift on`), and answers
        // its shift authority, the movement's lease with its register snapshot, and the snapshot bundle.
        CashRoutes.OpenShiftAtStart();
        await using var started = node = await PairedLocalNode.StartAsync(request =>
            ShiftAuthorityTests.ShiftAuthorityAnswer(node!, request, shiftOpen: true) ?? CashPrefetchTests.SnapshotCloud(node!, request));
        await node.HoldWriterAuthorityWithAdmissionKeyAsync();
        await node.Services.GetRequiredService<HybridEdgeBranchAuthorityDomainIntakeLeaseService>().StartAsync(CancellationToken.None);
        var terminal = await node.LeaseAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal, null);

        // A movement on no shift is refused, but it brings the shift authority.
        var empty = Guid.Empty.ToString("D");
        var invalid = await node.SendAsync(
            HttpMethod.Post, "/local-node/operations", terminal, CashMovementTests.Movement(terminal, empty, empty, 1));
        var context = await node.SendAsync(HttpMethod.Get, ContextPath, terminal);
        for (var attempt = 0; attempt < 40 && !context.Body.GetProperty("ready").GetBoolean(); attempt++)
        {
            await Task.Delay(250);
            context = await node.SendAsync(HttpMethod.Get, ContextPath, terminal);
        }

        var shift = context.Body.GetProperty("currentCashShift");
        var (status, body) = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, CashMovementTests.Movement(terminal,
            shift.GetProperty("cashShiftStableSyncId").GetString()!, shift.GetProperty("registerStableSyncId").GetString()!,
            shift.GetProperty("version").GetInt64()));

        Assert.Equal("edge_pos_cash_movement_body_invalid", invalid.Body.GetProperty("reason").GetString());
        Assert.True(context.Body.GetProperty("ready").GetBoolean(), context.Body.ToString());
        Assert.True(status == HttpStatusCode.Accepted, body.ToString());
        Assert.Equal("edge_pos_cash_movement_command_accepted", body.GetProperty("reason").GetString());
    }
}
