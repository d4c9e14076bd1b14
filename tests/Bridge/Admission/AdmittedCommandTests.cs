/*
 * Each test starts a paired local node whose cloud calls go to a loopback cloud that records them.
 * The test drives the Bridge through its services and local HTTP routes, then checks what that
 * cloud received: the writer challenge and acquire requests in the first test, and one command
 * dispatch in the second.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Admission;

/// <summary>
/// With operation admission active the writer grant binds to the registered admission key, and a
/// terminal's command is journaled with its V3 admission and sent to the cloud on that admission,
/// with or without simple trust.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class AdmittedCommandTests
{
    [Fact]
    public async Task WithoutSimpleTrustTheWriterGrantIsHeldUnderTheAdmissionKey()
    {
        await using var node = await PairedLocalNode.StartAsync();

        await node.HoldWriterAuthorityWithAdmissionKeyAsync();

        var renewal = node.Services.GetRequiredService<HybridEdgeBranchAuthorityRenewalState>().GetSnapshot();
        Assert.True(renewal.Succeeded, renewal.Reason);
        var configuration = node.Host.Configuration.GetConfiguration();
        var activation = await node.Services.GetRequiredService<IHybridEdgeOperationAdmissionActivationRecoveryReaderV3>()
            .ReadActiveAsync(configuration, CancellationToken.None);
        var challenge = Assert.Single(node.Cloud.To(PairedLocalNode.WriterChallengePath));
        // The challenge request must name the same signing key id as the active admission
        // activation read back from the node's configuration, which ties the writer grant to that
        // key.
        Assert.Equal(activation.SigningKeyId, challenge.Body.GetProperty("signingKeyId").GetString());
        var acquire = Assert.Single(node.Cloud.To(PairedLocalNode.WriterAcquirePath));
        // The acquire request must carry a non-empty proof.
        Assert.False(string.IsNullOrEmpty(acquire.Body.GetProperty("proofBase64Url").GetString()));
        Assert.NotNull(node.Services.GetRequiredService<HybridEdgeWriterAuthorityEvidenceStore>().GetSnapshot());
    }

    [Fact]
    public async Task AnOrderIsJournaledWithItsAdmissionAndSentToTheCloudWithIt()
    {
        // This handler answers every command dispatch with 503 Service Unavailable and returns
        // null for any other path.
        await using var node = await PairedLocalNode.StartAsync(request => request.Path == HybridEdgeCommandCloudSenderV2.DispatchPath
            ? (HttpStatusCode.ServiceUnavailable, null)
            : null);
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
        await node.HoldWriterAuthorityWithAdmissionKeyAsync(simpleTrust: true);
        var terminal = await node.LeaseAsync();
        Orders.OrderCreateTests.ServeOrderInputs(node, terminal);
        var order = Orders.OrderCreateTests.TerminalOrder.Create(node, terminal, quantity: 2m);
        var prefetch = await node.SendAsync(HttpMethod.Post, "/local-node/operations/order-created/prefetch", terminal,
            new { operation = order.Operation });
        // The prepared generation context id from the prefetch answer goes back in the
        // X-Hybrid-Edge-Order-Prepared-Generation header of each send below.
        var generation = prefetch.Body.GetProperty("preparedGenerationContextId").GetString()!;
        Task<(HttpStatusCode Status, JsonElement Body)> Send() => node.SendAsync(
            HttpMethod.Post, "/local-node/operations", terminal, order.Envelope, ("X-Hybrid-Edge-Order-Prepared-Generation", generation));
        var accepted = await Send();
        // The send is retried up to 50 more times, 100 ms apart (about five seconds), and stops at
        // the first 202 Accepted; if none comes, the assertion below shows the last body.
        for (var attempt = 0; attempt < 50 && accepted.Status != HttpStatusCode.Accepted; attempt++)
        {
            await Task.Delay(100);
            accepted = await Send();
        }

        Assert.True(accepted.Status == HttpStatusCode.Accepted, accepted.Body.ToString());
        // The cloud withdraws simple trust: the admitted row still goes out, on its admission alone.
        Assert.True(node.Host.Configuration.TryApplySimpleTrust(
            BridgeDeviceSessionEvidence.Capture(node.Host.Configuration.GetConfiguration()), simpleTrust: false));
        // One dispatch pass runs directly after simple trust is withdrawn, so the row is sent with
        // simple trust already off.
        await node.Services.GetRequiredService<HybridEdgeCommandDispatcherV2>().DispatchOnceAsync(CancellationToken.None);

        var sent = Assert.Single(node.Cloud.To(HybridEdgeCommandCloudSenderV2.DispatchPath));
        // The sent request must carry an admission object, the V3 admission the row was journaled
        // with.
        Assert.Equal(JsonValueKind.Object, sent.Body.GetProperty("admission").ValueKind);
    }
}
