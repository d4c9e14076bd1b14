/*
 * Tests that a prepared authority can be claimed only by the operation it was prepared for. With
 * writer authority held and an empty floor served, the test opens an order. It then asks the
 * manual authority context to prepare authority for a gift-card payment. Three commands follow,
 * all stamped with the context's readyAtUtc. The same operation carrying the prepared id gets past
 * the claim. A different operation id carrying the same prepared id is forbidden. The original
 * operation carrying a freshly created opaque id conflicts because that authority was never
 * prepared. Each command is sent as its envelope's canonical JSON, with the id in the protocol
 * header.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Tests.Bridge.Payments;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// The prepared authority of a manual payment: the manual authority context prepares it for the
/// exact payment, and the payment command (one the journal's payment intake takes, here a gift
/// card) names it in its header and claims it for itself alone.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PreparedAuthorityTests
{
    private const string ContextPath = "/local-node/hybrid-edge/payments/manual-authority-context";

    [Fact]
    public async Task A_payment_claims_the_authority_prepared_for_it_and_no_other_command_can()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await PaymentTests.ReadyTerminalAsync(node);
        await node.HoldWriterAuthorityAsync();
        // The floor is served before the order opens. The order exists only locally, so the floor
        // has no cloud tables or orders.
        ServeEmptyFloor(node, terminal);
        var (orderId, version) = await PaymentTests.OpenOrderAsync(node);
        var operationId = Guid.NewGuid().ToString("D");
        var payment = GiftCardPayment(orderId, version, 100m);

        var context = await node.SendAsync(HttpMethod.Post, ContextPath, terminal,
            new { idempotencyKey = operationId, operationId, operationType = "payment.manual-created", payload = payment });
        var prepared = context.Body.GetProperty("preparedAuthorityContextId").GetString()!;
        var readyAt = context.Body.GetProperty("readyAtUtc").GetDateTimeOffset();
        // This claim uses the operation the authority was prepared for.
        var claimed = await Send(node, terminal, Command(node, terminal, operationId, orderId, version, payment, readyAt), prepared);
        // This command differs from the claim only in its operation id, which also becomes the
        // envelope's idempotency key and source operation.
        var other = await Send(node, terminal, Command(node, terminal, Guid.NewGuid().ToString("D"), orderId, version, payment, readyAt), prepared);
        // This repeats the claiming command but carries a well-formed opaque id that the node
        // never prepared.
        var unknown = await Send(node, terminal, Command(node, terminal, operationId, orderId, version, payment, readyAt),
            HybridEdgePosPaymentPreparedAuthorityProtocolV2.CreateOpaqueId());

        Assert.True(context.Status == HttpStatusCode.OK, context.Body.ToString());
        // The prepared id must have the protocol's opaque length, the same as ids from
        // CreateOpaqueId.
        Assert.Equal(HybridEdgePosPaymentPreparedAuthorityProtocolV2.OpaqueIdLength, prepared.Length);
        // The payment's own claim passes: what stops it is the gift card's ledger evidence, which
        // this cloud does not serve.
        Assert.Equal("edge_pos_payment_value_ledger_evidence_unavailable", claimed.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, other.Status);
        Assert.Equal("edge_pos_payment_prepared_authority_rejected", other.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.Conflict, unknown.Status);
        Assert.Equal("edge_pos_payment_prepared_authority_required", unknown.Body.GetProperty("reason").GetString());
    }

    /// <summary>
    /// The prepared id travels as a single header, given as a name-and-value tuple.
    /// </summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> Send(
        PairedLocalNode node, LocalNodeTerminal terminal, string command, string preparedAuthorityContextId)
        => node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, command,
            (HybridEdgePosPaymentPreparedAuthorityProtocolV2.HeaderName, preparedAuthorityContextId));

    /// <summary>
    /// The valueLedger block makes this a gift-card payment that needs ledger evidence. Its payment
    /// type is the card type.
    /// </summary>
    private static object GiftCardPayment(string orderId, long orderVersion, decimal amount) => new
    {
        amount,
        currencyCode = "TRY",
        expectedOrderVersion = orderVersion,
        orderSyncId = orderId,
        paidItems = Array.Empty<object>(),
        paymentTypeSyncId = PaymentCloud.CardTypeId,
        printReceipt = false,
        valueLedger = new { cardCode = "GC-1001", kind = "gift-card" },
    };

    /// <summary>The payment command as the terminal sends it, created when its authority became ready.</summary>
    private static string Command(
        PairedLocalNode node, LocalNodeTerminal terminal, string operationId, string orderId, long orderVersion, object payment,
        DateTimeOffset createdAtUtc)
    {
        // The envelope is built with operationId passed as both the operation and idempotency key,
        // and the order at its expected version. The actor binding has a null branch and the
        // node's id. The authority binding carries the cloud's writer proof hash. The dependency
        // list is empty.
        var envelope = HybridEdgeOperationalCommandEnvelope.Create(
            "payment.manual-created", 1, 1, "pos-payment-create-kernel-v2", operationId, operationId, "order", orderId, orderVersion,
            new HybridEdgeOperationalActorBinding(
                PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId, terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
            new HybridEdgeOperationalAuthorityBinding("BridgeOperational", "Bridge", 1, PaymentCloud.WriterProofSha256),
            [], createdAtUtc, JsonSerializer.SerializeToElement(payment));
        // The canonical JSON bytes are decoded as UTF-8, so the body is sent exactly as the
        // envelope serialized it.
        return System.Text.Encoding.UTF8.GetString(envelope.GetCanonicalJsonUtf8());
    }

    /// <summary>The floor the payment reads, with no table or open order of the cloud's.</summary>
    internal static void ServeEmptyFloor(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        // The scope is hashed from the terminal's user, so the bundle matches that terminal's
        // lease.
        var scope = new PosFloorScopeV1(PairedLocalNode.BusinessId, null, EdgeUserScopeV1.ComputeSha256(terminal.UserId), PairedLocalNode.RoleVersion);
        // All four sections are marked Available but empty. Web serializer options give the
        // camelCase property names.
        node.Serve("pos-floor-v3", JsonSerializer.SerializeToElement(new PosFloorPayloadV3(scope,
            PosBundleSectionV1<PosFloorBoardV3>.Available(new PosFloorBoardV3([], [], [])),
            PosBundleSectionV1<PosFloorOrderDetailsV2>.Available(new PosFloorOrderDetailsV2([])),
            PosBundleSectionV1<PosFloorCustomerContactsV1>.Available(new PosFloorCustomerContactsV1([])),
            PosBundleSectionV1<PosFloorCourierRosterV1>.Available(new PosFloorCourierRosterV1([]))), JsonSerializerOptions.Web), terminal);
    }
}
