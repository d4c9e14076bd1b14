using System.Net;
using System.Net.Http;

namespace DraviLin.Tests.Bridge.OrderCommands;

/// <summary>
/// The conflict repair queue a terminal reads and the owner's resolution of one signed conflict,
/// through /local-node/hybrid-edge/conflict-repairs.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class ConflictRepairTests
{
    private const string QueuePath = "/local-node/hybrid-edge/conflict-repairs";

    [Fact]
    public async Task TheQueueIsReadByALeasedTerminal_AndAResolutionNeedsTheConflictItNamesAndTheOwnersConfirmation()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var owner = await node.LeaseAsync();
        var resolve = QueuePath + "/" + Guid.NewGuid().ToString("D") + "/resolve";
        var body = new
        {
            contractVersion = 1,
            resolutionType = "cloud_canonical_accepted_after_manual_compensation",
            conflictResponseSha256 = new string('c', 64),
            manualCompensationConfirmed = true,
        };

        var queue = await node.SendAsync(HttpMethod.Get, QueuePath, owner);
        var badCursor = await node.SendAsync(HttpMethod.Get, QueuePath + "?cursor=-1", owner);
        var unknown = await node.SendAsync(HttpMethod.Post, resolve, owner, body);
        var unconfirmed = await node.SendAsync(HttpMethod.Post, resolve, owner, body with { manualCompensationConfirmed = false });
        var unleased = await node.SendAsync(HttpMethod.Get, QueuePath, null);

        Assert.True(queue.Status == HttpStatusCode.OK, queue.Body.ToString());
        Assert.Empty(queue.Body.GetProperty("items").EnumerateArray());
        Assert.Empty(queue.Body.GetProperty("unsignedItems").EnumerateArray());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, queue.Body.GetProperty("nextCursor").ValueKind);
        Assert.Equal(HttpStatusCode.BadRequest, badCursor.Status);
        Assert.Equal(HttpStatusCode.NotFound, unknown.Status);
        Assert.Equal("conflict_repair_not_found", unknown.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, unconfirmed.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, unleased.Status);
    }
}
