using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Admission;

/// <summary>
/// Without simple trust the writer grant alone is no branch authority: the cloud's full-offline
/// shift authority, issued under the writer grant held with the admission key, becomes it. A
/// terminal's command is then admitted, journaled and sent to the cloud with its admission.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class NoSimpleTrustCommandTests
{
    [Fact]
    public async Task WithoutSimpleTrustATableCommandIsJournaledUnderTheShiftAuthorityAndSentWithItsAdmission()
    {
        PairedLocalNode? node = null;
        await using var started = node = await PairedLocalNode.StartAsync(request => Answer(node!, request));
        await node.HoldWriterAuthorityWithAdmissionKeyAsync();
        await node.Services.GetRequiredService<HybridEdgeBranchAuthorityDomainIntakeLeaseService>().StartAsync(CancellationToken.None);
        var terminal = await node.LeaseAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal, null);
        var table = Guid.NewGuid().ToString("D");
        var floor = OrderCommands.TableCommandsTests.ServeFloor(
            node, terminal, new PosFloorTableV3(table, null, "Masa 1", 4, 1, true, false, "Free", 1, null, null));

        var reserved = await OrderCommands.TerminalCommands.SendUntilAnsweredAsync(
            node, terminal, "table.operational-state-changed", "table", table, 1,
            new { expectedFloorSha256 = floor, expectedTableVersion = 1, tableSyncId = table, targetState = "Reserved" });
        await node.Services.GetRequiredService<HybridEdgeCommandDispatcherV2>().DispatchOnceAsync(CancellationToken.None);

        Assert.False(node.Services.GetRequiredService<HybridEdgeSimpleTrustPolicy>().IsActive);
        Assert.True(reserved.Status == HttpStatusCode.Accepted, reserved.Body.ToString());
        var sent = Assert.Single(node.Cloud.To(HybridEdgeCommandCloudSenderV2.DispatchPath));
        Assert.Equal(JsonValueKind.Object, sent.Body.GetProperty("admission").ValueKind);
    }

    /// <summary>
    /// The cloud's side: the table commands' leases, an unanswered send, and the shift authority of
    /// an open shift as the shift authority tests answer it.
    /// </summary>
    private static (HttpStatusCode Status, object? Body)? Answer(PairedLocalNode node, LoopbackCloudRequest request)
    {
        if (request.Path == HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath + "/order-table")
        {
            return (HttpStatusCode.OK, node.IssueCapabilityLease(request));
        }

        if (request.Path == HybridEdgeCommandCloudSenderV2.DispatchPath)
        {
            return (HttpStatusCode.ServiceUnavailable, null);
        }

        return CashPayments.ShiftAuthorityTests.ShiftAuthorityAnswer(node, request, shiftOpen: true);
    }
}
