using System.Net;
using System.Net.Http;
using DraviLin.Cloud.StandIn;

namespace DraviLin.Tests.Bridge.Reconciliation;

/// <summary>
/// A terminal asks the node to reconcile its branch with the cloud. The node reconciles only the
/// exact Bridge writer authority behind its domain-intake fence, under the terminal's principal
/// lease; a node whose intake runs is refused before the cloud is asked.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class BranchReconciliationTests
{
    private const string ReconcilePath = "/local-node/hybrid-edge/branch-authority/reconcile";

    [Fact]
    public async Task AReconcileOfABridgeWhoseIntakeRunsIsRefusedWithoutAskingTheCloud()
    {
        await using var node = await PairedLocalNode.StartAsync();
        await node.HoldWriterAuthorityWithAdmissionKeyAsync(simpleTrust: true);
        var terminal = await node.LeaseAsync();

        var (status, body) = await node.SendAsync(HttpMethod.Post, ReconcilePath, terminal, new { });

        Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
        Assert.False(body.GetProperty("completed").GetBoolean());
        Assert.Equal("reconciliation_unavailable", body.GetProperty("disposition").GetString());
        Assert.Empty(node.Cloud.To(ReconciliationRoutes.PreparePath));
        Assert.Empty(node.Cloud.To(ReconciliationRoutes.ReceiptPath));
    }
}
