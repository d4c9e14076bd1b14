/*
 * Covers the two steps of order.created on the local node. First, a prefetch to PrefetchPath with
 * the plain operation returns a prepared generation id; then the canonical envelope posted to
 * /local-node/operations must carry that id in GenerationHeader. ServeOrderInputs signs the four
 * bundles that preparation reads. TerminalOrder.Create builds both the operation and the envelope
 * from one idempotency key and creation time, so a test can rebuild the same operation with
 * another quantity. The tests cover idempotent preparation, refusals of missing, unknown or
 * mismatched generations, the subscription gate, permission and timing refusals, and the order
 * landing in the command journal.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Orders;

/// <summary>
/// A POS terminal prepares an order (POST /local-node/operations/order-created/prefetch with the
/// operation it is about to send) and sends order.created with the prepared generation it got.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class OrderCreateTests
{
    /// <summary>
    /// This is the prefetch route; it answers with a readiness flag and, when given an operation, a
    /// prepared generation.
    /// </summary>
    private const string PrefetchPath = "/local-node/operations/order-created/prefetch";
    /// <summary>
    /// This header carries the prepared generation id on the order.created send.
    /// </summary>
    private const string GenerationHeader = "X-Hybrid-Edge-Order-Prepared-Generation";

    /// <summary>
    /// No writer authority or payment is needed here, because only the prefetch is exercised.
    /// </summary>
    [Fact]
    public async Task TerminalPreparesItsOrderFromTheSignedBundlesAndGetsOnePreparedGeneration()
    {
        // This start has no custom cloud answer, so capability leases come only from the plain
        // lease route.
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // The signed inputs must be served before the prefetch; an unserved user gets ready false
        // (see the last test).
        ServeOrderInputs(node, terminal);
        var order = TerminalOrder.Create(node, terminal, quantity: 2m);

        // An empty body carries no operation, so the Bridge only reports readiness.
        var readiness = await node.SendAsync(HttpMethod.Post, PrefetchPath, terminal, new { });
        var first = await node.SendAsync(HttpMethod.Post, PrefetchPath, terminal, new { operation = order.Operation });
        // This sends the identical operation object again, so idempotency is checked against the
        // same bytes.
        var replay = await node.SendAsync(HttpMethod.Post, PrefetchPath, terminal, new { operation = order.Operation });

        // Without an operation the terminal learns only that its order inputs are held.
        Assert.True(readiness.Body.GetProperty("ready").GetBoolean(), readiness.Body.ToString());
        // Without an operation no generation is made, so the id comes back as JSON null rather
        // than being absent.
        Assert.Equal(JsonValueKind.Null, readiness.Body.GetProperty("preparedGenerationContextId").ValueKind);
        Assert.Equal(HttpStatusCode.OK, first.Status);
        Assert.True(first.Body.GetProperty("ready").GetBoolean(), first.Body.ToString());
        var generation = first.Body.GetProperty("preparedGenerationContextId").GetString();
        // The id is opaque, so only its canonical form is checked.
        Assert.True(HybridEdgePosOrderPreparedGenerationProtocolV2.IsCanonicalOpaqueId(generation));
        // The generation lives until the earliest signed input goes stale, at most five minutes
        // after the command may start; the command may start at its own creation time.
        Assert.Equal(order.CreatedAtUtc, first.Body.GetProperty("commandNotBeforeUtc").GetDateTimeOffset());
        // The inputs were signed five seconds ago, so the expiry is capped by MaximumLifetime from
        // creation.
        Assert.Equal(
            order.CreatedAtUtc + HybridEdgePosOrderPreparedGenerationStoreV2.MaximumLifetime,
            first.Body.GetProperty("expiresAtUtc").GetDateTimeOffset());
        // Preparing the same operation again is idempotent: the same generation comes back.
        Assert.Equal(generation, replay.Body.GetProperty("preparedGenerationContextId").GetString());
    }

    /// <summary>
    /// The generation is bound to the exact operation it was prepared for.
    /// </summary>
    [Fact]
    public async Task OrderCreationRequiresTheGenerationPreparedForExactlyThatOrder()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        ServeOrderInputs(node, terminal);
        // The quantity is 2 at preparation time.
        var prepared = TerminalOrder.Create(node, terminal, quantity: 2m);
        var prefetch = await node.SendAsync(HttpMethod.Post, PrefetchPath, terminal, new { operation = prepared.Operation });
        // The generation is taken from the prefetch; a null here would fail the later sends.
        var generation = prefetch.Body.GetProperty("preparedGenerationContextId").GetString()!;
        // The terminal changed the order after preparing it: same operation, another quantity.
        var changed = TerminalOrder.Create(node, terminal, quantity: 3m, prepared.IdempotencyKey, prepared.CreatedAtUtc);
        // This send happens before the subscription is paid, so it is refused for the subscription
        // even though its generation matches.
        var unpaid = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, prepared.Envelope,
            (GenerationHeader, generation));
        // Once paid, the later sends pass the subscription gate, so their refusals come from the
        // generation check alone.
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();

        // This is the same envelope but without the header.
        var withoutGeneration = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, prepared.Envelope);
        // A freshly made, well-formed id that the Bridge never prepared.
        var unknownGeneration = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, prepared.Envelope,
            (GenerationHeader, HybridEdgePosOrderPreparedGenerationProtocolV2.CreateOpaqueId()));
        // The changed envelope reuses the key and creation time, so it is the same operation id
        // with another payload, carrying the generation prepared for quantity 2.
        var otherPayload = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, changed.Envelope,
            (GenerationHeader, generation));

        // The subscription standing the cloud reports is unpaid until the test pays it.
        Assert.Equal("edge_pos_subscription_ended", unpaid.Body.GetProperty("reason").GetString());
        // A missing header is a 409.
        Assert.Equal(HttpStatusCode.Conflict, withoutGeneration.Status);
        Assert.Equal("edge_pos_order_prepared_generation_required", withoutGeneration.Body.GetProperty("reason").GetString());
        // An unknown id is a 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unknownGeneration.Status);
        Assert.Equal("edge_pos_order_prepared_generation_missing", unknownGeneration.Body.GetProperty("reason").GetString());
        // A generation prepared for another payload is a 403.
        Assert.Equal(HttpStatusCode.Forbidden, otherPayload.Status);
        Assert.Equal("edge_pos_order_prepared_generation_rejected", otherPayload.Body.GetProperty("reason").GetString());
    }

    /// <summary>
    /// Exercises the full path from prefetch to the journal.
    /// </summary>
    [Fact]
    public async Task OrderIsTakenIntoTheJournalOnceTheBridgeHoldsTheWriterAuthority()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        ServeOrderInputs(node, terminal);
        // Payment and writer authority are in place before preparing, so only the capability lease
        // can still hold the order back.
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
        await node.HoldWriterAuthorityAsync();
        var order = TerminalOrder.Create(node, terminal, quantity: 2m);
        // The generation is prepared after writer authority is taken.
        var prefetch = await node.SendAsync(HttpMethod.Post, PrefetchPath, terminal, new { operation = order.Operation });
        var generation = prefetch.Body.GetProperty("preparedGenerationContextId").GetString()!;
        // Each call posts the same envelope and generation again, so the retries do not create a
        // new operation.
        Task<(HttpStatusCode Status, JsonElement Body)> Send() => node.SendAsync(
            HttpMethod.Post, "/local-node/operations", terminal, order.Envelope, (GenerationHeader, generation));

        // A send that finds no capability lease held has the Bridge fetch one after answering; the
        // terminal sends again until the order is taken in (bounded).
        var accepted = await Send();
        // The loop retries at most 50 times, 100 ms apart, about five seconds in all, stopping at
        // the first 202.
        for (var attempt = 0; attempt < 50 && accepted.Status != HttpStatusCode.Accepted; attempt++)
        {
            await Task.Delay(100);
            accepted = await Send();
        }

        // Derive maps the business and idempotency key to the same id Create used, which is the
        // journal's operation_id.
        var orderId = HybridEdgePosOrderCreateOperationIdentityV1.Derive(PairedLocalNode.BusinessId, order.IdempotencyKey).ToString("D");
        await using var connection = await node.Services.GetRequiredService<LocalNodeDatabaseService>()
            .OpenConnectionAsync(CancellationToken.None);
        using var journal = connection.CreateCommand();
        // The id is bound as a parameter.
        journal.CommandText = "SELECT command_type FROM hybrid_edge_command_v2_journal WHERE operation_id = $id";
        journal.Parameters.AddWithValue("$id", orderId);
        // ExecuteScalarAsync yields the first column of the first row, or null when no row
        // matched, which would fail the final assert.
        var stored = await journal.ExecuteScalarAsync();

        Assert.True(accepted.Status == HttpStatusCode.Accepted, accepted.Body.ToString());
        Assert.True(accepted.Body.GetProperty("isAccepted").GetBoolean());
        Assert.True(accepted.Body.GetProperty("localSequence").GetInt64() > 0);
        // The order stands in this node's command journal, ready to go to the cloud.
        Assert.Equal("order.created", stored);
    }

    /// <summary>
    /// Covers three refusals and an unauthenticated request in one test.
    /// </summary>
    [Fact]
    public async Task PreparationRefusesATerminalWithoutTheOrderPermission_WithoutItsSignedInputs_OrTooLate()
    {
        await using var node = await PairedLocalNode.StartAsync();
        // The waiter holds only CanViewDelivery. The cashier is leased with no permissions, which
        // the loopback cloud reports as the business owner.
        var waiter = await node.LeaseAsync("pos-terminal-2", null, "CanViewDelivery");
        var cashier = await node.LeaseAsync();
        // The order is built before any bundle is served, so the unserved case below sees no
        // inputs.
        var order = TerminalOrder.Create(node, cashier, quantity: 1m);

        // The waiter is refused on permission even without an operation.
        var refused = await node.SendAsync(HttpMethod.Post, PrefetchPath, waiter, new { });
        // With no terminal, no access token header is sent, so the request is a 401.
        var unleased = await node.SendAsync(HttpMethod.Post, PrefetchPath, null, new { operation = order.Operation });
        // Nothing is served yet: the cloud has no bundle for this user.
        var unserved = await node.SendAsync(HttpMethod.Post, PrefetchPath, cashier, new { operation = order.Operation });
        ServeOrderInputs(node, cashier);
        // An order the terminal made ten minutes ago can no longer be prepared: its window is over.
        var stale = TerminalOrder.Create(node, cashier, quantity: 1m, createdAtUtc: order.CreatedAtUtc.AddMinutes(-10));
        // The stale order keeps its own fresh idempotency key; only its creation time moves ten
        // minutes back.
        var tooLate = await node.SendAsync(HttpMethod.Post, PrefetchPath, cashier, new { operation = stale.Operation });

        Assert.False(refused.Body.GetProperty("ready").GetBoolean());
        Assert.Equal("order_create_prefetch_permission_denied", refused.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, unleased.Status);
        Assert.False(unserved.Body.GetProperty("ready").GetBoolean());
        Assert.Equal(JsonValueKind.Null, unserved.Body.GetProperty("preparedGenerationContextId").ValueKind);
        Assert.False(tooLate.Body.GetProperty("ready").GetBoolean());
        // This answer is a body reason, not an HTTP status.
        Assert.Equal("order_create_prefetch_generation_unavailable", tooLate.Body.GetProperty("reason").GetString());
    }

    /// <summary>Serves the four signed inputs of an order, as the cloud signs them for the user.</summary>
    internal static void ServeOrderInputs(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        // The cloud versions a snapshot by its bundle type and generation.
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal, stockModule: true), terminal, "pos-bootstrap-v1-1");
        // The catalog and identity settings use Serve's default snapshot version "1".
        node.Serve("pos-catalog-v1", PosBundlePayloads.Catalog(terminal), terminal);
        node.Serve("pos-identity-settings-read-v1", PosBundlePayloads.IdentitySettings(terminal), terminal);
        // The inventory catalog bundle is signed with the node as well as the terminal.
        node.Serve("pos-inventory-order-lifecycle-catalog-v2", PosBundlePayloads.InventoryCatalog(node, terminal), terminal,
            "pos-inventory-order-lifecycle-catalog-v2-1");
    }

    /// <summary>
    /// A takeaway order as a terminal sends it: the plain operation for the prefetch and its
    /// canonical operational envelope for the intake, under one idempotency key.
    /// </summary>
    internal sealed record TerminalOrder(string IdempotencyKey, DateTimeOffset CreatedAtUtc, object Operation, string Envelope)
    {
        /// <summary>
        /// The optional key and time let a test rebuild an earlier operation with a new quantity.
        /// The delivery flag switches the order type and its context.
        /// </summary>
        internal static TerminalOrder Create(
            PairedLocalNode node,
            LocalNodeTerminal terminal,
            decimal quantity,
            string? idempotencyKey = null,
            DateTimeOffset? createdAtUtc = null,
            bool delivery = false)
        {
            // With no key given, each call gets a new key, and so a new order id.
            var key = idempotencyKey ?? "order-" + Guid.NewGuid().ToString("N");
            // The current time is truncated to whole milliseconds. The operation and the envelope
            // carry this same value, and the prefetch test compares it to commandNotBeforeUtc.
            var createdAt = createdAtUtc ?? DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The id depends only on the business and the key, so reusing a key reuses the order
            // id.
            var orderId = HybridEdgePosOrderCreateOperationIdentityV1.Derive(PairedLocalNode.BusinessId, key).ToString("D");
            // The order is a takeaway labelled "Paket 1", or a delivery with an address context
            // and no label, with one line of the product at the given quantity.
            var body = HybridEdgePosOrderCreateBodyV1.Create(
                delivery ? "Delivery" : "TakeAway", null, null, [],
                [HybridEdgePosOrderCreateItemV1.Create(PosBundlePayloads.ProductId, null, [], quantity, null)],
                null,
                delivery ? null : "Paket 1",
                delivery ? HybridEdgePosOrderDeliveryContextV1.Create("Ataturk Cd. 1", null, null, null, null, null, null, null) : null);
            // The using disposes the document when Create returns, which is why the operation
            // below takes a Clone of the root.
            using var payload = JsonDocument.Parse(HybridEdgePosOrderCreatePayloadV2.CreateCanonicalPayload(orderId, body));
            // The envelope is for a new order: the aggregate is that order at expected version 0,
            // with contract and payload schema 2 on engine pos-kernel-v12.
            var envelope = HybridEdgeOperationalCommandEnvelope.Create(
                "order.created", 2, 2, "pos-kernel-v12", orderId, key, "order", orderId, 0,
                new HybridEdgeOperationalActorBinding(
                    PairedLocalNode.BusinessId, null, node.Host.Configuration.GetConfiguration().LocalNode.NodeId!,
                    terminal.DeviceId, terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
                HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.CreateBinding(),
                [],
                createdAt,
                payload.RootElement);
            // This is the plain form the prefetch reads. Its baseVersion is the string "0" and its
            // schemaVersion is 2, matching the envelope.
            var operation = new
            {
                operationId = orderId,
                branchId = (int?)null,
                deviceId = terminal.DeviceId,
                userId = terminal.UserId.ToString("D"),
                entityType = "order",
                entityId = orderId,
                operationType = "order.created",
                baseVersion = "0",
                payload = payload.RootElement.Clone(),
                idempotencyKey = key,
                schemaVersion = 2,
                createdAtUtc = createdAt,
            };
            // The envelope is stored as a string, which SendAsync posts as is rather than
            // re-serializing it.
            return new TerminalOrder(key, createdAt, operation, Encoding.UTF8.GetString(envelope.GetCanonicalJsonUtf8()));
        }
    }
}
