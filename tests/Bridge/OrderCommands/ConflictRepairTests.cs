using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// The conflict repair queue a terminal reads and the owner's resolution of one signed conflict,
/// through /local-node/hybrid-edge/conflict-repairs: a journaled command the cloud answered with a
/// conflict that needs the owner's review is parked until the owner resolves it.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class ConflictRepairTests
{
    private const string QueuePath = "/local-node/hybrid-edge/conflict-repairs";

    [Fact]
    public async Task ACashMovementTheCloudAnswersWithASignedConflictIsParked_AndTheOwnersResolutionClosesIt()
    {
        PairedLocalNode? node = null;
        var cloud = new CashPayments.CashMovementTests.CashCloud(Guid.NewGuid().ToString("D"));
        // The cloud answers the dispatched command with a conflict signed by its key.
        await using var started = node = await PairedLocalNode.StartAsync(request =>
        {
            if (request.Path != HybridEdgeCommandCloudSenderV2.DispatchPath)
            {
                return cloud.Answer(node!, request);
            }

            var raw = System.Text.Encoding.UTF8.GetBytes(request.Body.GetRawText());
            var sent = HybridEdgeCommandDispatchRequestV3.Parse(raw);
            var response = HybridEdgeCommandDispatchResponseV2.Conflict(
                sent.Envelope.AttemptId, sent.Envelope.Command.OperationId, Convert.ToHexStringLower(SHA256.HashData(raw)),
                "cash_shift_already_closed").GetCanonicalJsonUtf8();
            node!.Cloud.ResponseHeaders[request.Path] =
            [
                (HybridEdgeTransportHeaders.CommandResponseSha256, Convert.ToHexStringLower(SHA256.HashData(response))),
                (HybridEdgeTransportHeaders.CommandResponseSigningKeyId, EdgeBundleSignatureProtocolV1.ComputeKeyId(node.Host.TrustKey)),
                (HybridEdgeTransportHeaders.CommandResponseSignature,
                    HybridEdgeCommandDispatchResponseSignatureProtocolV2.Sign(node.Host.TrustKey, response)),
            ];
            return (HttpStatusCode.OK, response);
        });
        var owner = await node.LeaseAsync();
        await node.HoldWriterAuthorityAsync();
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(owner), owner);
        var context = await node.SendAsync(HttpMethod.Get, "/local-node/operations/cash-movement/context", owner);
        Assert.True(context.Status == HttpStatusCode.OK, context.Body.ToString());
        var moved = await node.SendAsync(HttpMethod.Post, "/local-node/operations", owner,
            CashPayments.CashMovementTests.Movement(owner, cloud.ShiftId, PairedLocalNode.CloudDeviceId.ToString("D"), 1));
        Assert.True(moved.Status == HttpStatusCode.Accepted, moved.Body.ToString());
        await node.Services.GetRequiredService<HybridEdgeCommandDispatcherV2>().DispatchOnceAsync(CancellationToken.None);

        var queue = await node.SendAsync(HttpMethod.Get, QueuePath, owner);
        Assert.True(queue.Status == HttpStatusCode.OK, queue.Body.ToString());
        var parked = Assert.Single(queue.Body.GetProperty("items").EnumerateArray());
        var receiptId = parked.GetProperty("receiptId").GetString()!;
        var resolve = QueuePath + "/" + receiptId + "/resolve";
        var body = new
        {
            contractVersion = 1,
            resolutionType = "cloud_canonical_accepted_after_manual_compensation",
            conflictResponseSha256 = parked.GetProperty("conflictResponseSha256").GetString()!,
            manualCompensationConfirmed = true,
        };
        var cashier = await node.LeaseAsync("pos-terminal-2", null, "CanCancelOrder");

        var unknown = await node.SendAsync(HttpMethod.Post, QueuePath + "/" + Guid.NewGuid().ToString("D") + "/resolve", owner, body);
        var denied = await node.SendAsync(HttpMethod.Post, resolve, cashier, body);
        var stale = await node.SendAsync(HttpMethod.Post, resolve, owner, body with { conflictResponseSha256 = new string('c', 64) });
        var unconfirmed = await node.SendAsync(HttpMethod.Post, resolve, owner, body with { manualCompensationConfirmed = false });
        var resolved = await node.SendAsync(HttpMethod.Post, resolve, owner, body);
        var again = await node.SendAsync(HttpMethod.Post, resolve, owner, body);
        var after = await node.SendAsync(HttpMethod.Get, QueuePath, owner);
        var unleased = await node.SendAsync(HttpMethod.Get, QueuePath, null);
        var badCursor = await node.SendAsync(HttpMethod.Get, QueuePath + "?cursor=-1", owner);

        Assert.Equal(moved.Body.GetProperty("receiptId").GetString(), receiptId);
        Assert.Equal("cash-movement.created", parked.GetProperty("commandType").GetString());
        Assert.Equal("cash_shift_already_closed", parked.GetProperty("conflictReasonCode").GetString());
        Assert.Equal("CanApproveCashDifference", parked.GetProperty("requiredRepairPermission").GetString());
        Assert.True(parked.GetProperty("canResolve").GetBoolean());
        Assert.Equal("conflict_repair_not_found", unknown.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, denied.Status);
        Assert.Equal(HttpStatusCode.Conflict, stale.Status);
        Assert.Equal(HttpStatusCode.BadRequest, unconfirmed.Status);
        Assert.True(resolved.Status == HttpStatusCode.OK, resolved.Body.ToString());
        Assert.Equal(receiptId, resolved.Body.GetProperty("receiptId").GetString());
        Assert.Equal(resolved.Body.GetProperty("resolutionSha256").GetString(), again.Body.GetProperty("resolutionSha256").GetString());
        Assert.Empty(after.Body.GetProperty("items").EnumerateArray());
        Assert.Equal(HttpStatusCode.Unauthorized, unleased.Status);
        Assert.Equal(HttpStatusCode.BadRequest, badCursor.Status);
    }
}
