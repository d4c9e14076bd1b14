/*
 * Creates an order on a paired local node the way a terminal does, then disposes the cloud and
 * reads the order back through the node's order read, its receipt read and the current operational
 * authority. CreateOrderAsync first gives the node writer authority and the bundles the create
 * needs. It then prefetches the create to get a prepared generation id, and only after that posts
 * the canonical command envelope with that id in a header. It retries while the node answers
 * anything but Accepted. The order id is derived from the business id and the idempotency key, so
 * the envelope, the operation and the reads all name the same order.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Reads;

/// <summary>
/// Reads of an order this node took while the cloud is away: its current view composed from the
/// local chain and its receipt read, under the writer authority the node holds.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class LocalOrderReadTests
{
    private const string OrdersPath = "/local-node/hybrid-edge/operational-read/orders";

    [Fact]
    public async Task AnOrderTakenOnThisNodeIsReadFromItsLocalChainWithItsReceipt()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var orderId = await CreateOrderAsync(node, terminal);
        // All three reads below run after the cloud is disposed, so their answers come from the
        // node.
        await node.Cloud.DisposeAsync();

        var read = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}?orderSyncId={orderId}", terminal);
        var receipt = await node.SendAsync(HttpMethod.Get, $"{OrdersPath}/terminal?orderSyncId={orderId}", terminal);
        var authority = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/operational-authority/current", terminal);

        Assert.True(read.Status == HttpStatusCode.OK, read.Body.ToString());
        var order = Assert.Single(read.Body.GetProperty("orders").EnumerateArray());
        Assert.Equal(orderId, order.GetProperty("orderStableSyncId").GetString());
        var item = Assert.Single(order.GetProperty("snapshot").GetProperty("items").EnumerateArray());
        // Matches the quantity of 2 sent in CreateOrderAsync.
        Assert.Equal(2m, item.GetProperty("quantity").GetDecimal());
        Assert.True(receipt.Status == HttpStatusCode.OK, receipt.Body.ToString());
        Assert.Equal(orderId, receipt.Body.GetProperty("order").GetProperty("orderStableSyncId").GetString());
        Assert.True(authority.Status == HttpStatusCode.OK, authority.Body.ToString());
        // Bridge is the writer because CreateOrderAsync called HoldWriterAuthorityAsync.
        // OperationalReadTests shows this endpoint answering ServiceUnavailable when no branch
        // authority is bound.
        Assert.Equal("Bridge", authority.Body.GetProperty("writer").GetString());
        Assert.True(authority.Body.GetProperty("canSubmitDomainCommands").GetBoolean());
    }

    /// <summary>A takeaway order of two of the test product, prepared and sent as a terminal does.</summary>
    private static async Task<string> CreateOrderAsync(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
        await node.HoldWriterAuthorityAsync();
        // The cloud versions a snapshot by its bundle type and generation.
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal, stockModule: true), terminal, "pos-bootstrap-v1-1");
        node.Serve("pos-catalog-v1", PosBundlePayloads.Catalog(terminal), terminal);
        node.Serve("pos-identity-settings-read-v1", PosBundlePayloads.IdentitySettings(terminal), terminal);
        node.Serve("pos-inventory-order-lifecycle-catalog-v2", PosBundlePayloads.InventoryCatalog(node, terminal), terminal,
            "pos-inventory-order-lifecycle-catalog-v2-1");
        // The idempotency key in 32-digit N form. It is reused in the envelope and the operation,
        // so both describe the same create.
        var key = Guid.NewGuid().ToString("N");
        var orderId = HybridEdgePosOrderCreateOperationIdentityV1.Derive(PairedLocalNode.BusinessId, key).ToString("D");
        var body = HybridEdgePosOrderCreateBodyV1.Create("TakeAway", null, null, [],
            [HybridEdgePosOrderCreateItemV1.Create(PosBundlePayloads.ProductId, null, [], 2m, null)], null, "Paket 1");
        // Clone detaches the element from the parsed JsonDocument, so it stays usable in the
        // envelope and the operation after parsing.
        var payload = JsonDocument.Parse(HybridEdgePosOrderCreatePayloadV2.CreateCanonicalPayload(orderId, body)).RootElement.Clone();
        // Round-tripping through Unix milliseconds drops sub-millisecond ticks, so the creation
        // time carries no precision below one millisecond.
        var createdAt = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var envelope = HybridEdgeOperationalCommandEnvelope.Create("order.created", 2, 2, "pos-kernel-v12", orderId, key, "order", orderId, 0,
            new HybridEdgeOperationalActorBinding(PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId, terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
            HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.CreateBinding(), [], createdAt, payload);
        // Mirrors the envelope for the prefetch: the same operation and entity id, key, operation
        // type, schema version 2, base version 0 and creation time.
        var operation = new
        {
            operationId = orderId, branchId = (int?)null, deviceId = terminal.DeviceId, userId = terminal.UserId.ToString("D"),
            entityType = "order", entityId = orderId, operationType = "order.created", baseVersion = "0", payload,
            idempotencyKey = key, schemaVersion = 2, createdAtUtc = createdAt,
        };
        var prefetch = await node.SendAsync(HttpMethod.Post, "/local-node/operations/order-created/prefetch", terminal, new { operation });
        // The create posted below must carry this prepared generation id from the prefetch.
        var generation = prefetch.Body.GetProperty("preparedGenerationContextId").GetString()!;
        // Each call resends the same canonical envelope bytes and header, so a retry repeats the
        // same create with the same key.
        Task<(HttpStatusCode Status, JsonElement Body)> Send() => node.SendAsync(
            HttpMethod.Post, "/local-node/operations", terminal, System.Text.Encoding.UTF8.GetString(envelope.GetCanonicalJsonUtf8()),
            ("X-Hybrid-Edge-Order-Prepared-Generation", generation));
        // The first send has the Bridge fetch its capability lease; the terminal sends again (bounded).
        var created = await Send();
        // At most 50 further tries, 100 ms apart (about five seconds of waiting), stopping at the
        // first Accepted.
        for (var attempt = 0; attempt < 50 && created.Status != HttpStatusCode.Accepted; attempt++)
        {
            await Task.Delay(100);
            created = await Send();
        }

        // The failure message carries the last response body if every try was refused.
        Assert.True(created.Status == HttpStatusCode.Accepted, created.Body.ToString());
        return orderId;
    }
}
