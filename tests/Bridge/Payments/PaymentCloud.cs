using System.Net.Http;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Tests.Bridge.Payments;

/// <summary>
/// What the cloud signs for a terminal that takes payments (the bootstrap, the payment policy with
/// one card tender and the open orders of the same snapshot), and the operational envelope a
/// terminal sends for a payment command.
/// </summary>
internal static class PaymentCloud
{
    internal static readonly string CardTypeId = "7a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";
    internal static readonly string CashTypeId = "7a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4e";
    /// <summary>The writer proof the terminal's envelopes carry, which a refund names as its authorization.</summary>
    internal static readonly string WriterProofSha256 = new('0', 64);

    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    /// <summary>Serves the payment bundles for the terminal's user: the node's view of the cloud.</summary>
    internal static void ServePaymentBundles(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        var userScope = EdgeUserScopeV1.ComputeSha256(terminal.UserId);
        node.Serve("pos-bootstrap-v1", PosBundlePayloads.Bootstrap(terminal), terminal);
        var scope = new PosPaymentContractScopeV1(PairedLocalNode.BusinessId, null, userScope, PairedLocalNode.RoleVersion);
        var snapshotId = Guid.NewGuid().ToString("D");
        Serve(node, terminal, new PosPaymentPolicyPayloadV1(scope, snapshotId, 1,
        [
            new PosPaymentPolicyTenderV1(
                CardTypeId, "Kredi Kartı", "CARD", "CreditCard", 1, true, true, 0m, 0m, null, null, true, false, false,
                false, false, PosPaymentCollectionModesV1.ManualExternalRecord,
                new PosRevenueCenterEligibilityV1("unrestricted", [])),
            new PosPaymentPolicyTenderV1(
                CashTypeId, "Nakit", "CASH", "Cash", 2, true, false, 0m, 0m, null, null, true, false, false,
                true, false, PosPaymentCollectionModesV1.ManualExternalRecord,
                new PosRevenueCenterEligibilityV1("unrestricted", [])),
        ]));
        Serve(node, terminal, new PosPaymentOpenOrdersPayloadV1(scope, snapshotId, 1, []));
    }

    /// <summary>A payment command as a terminal sends it: the canonical operational envelope.</summary>
    internal static string Envelope(
        PairedLocalNode node,
        LocalNodeTerminal terminal,
        string commandType,
        string orderId,
        long orderVersion,
        object payload,
        string? operationId = null,
        string? idempotencyKey = null,
        params HybridEdgeOperationalDependencyReceipt[] dependencies)
    {
        operationId ??= Guid.NewGuid().ToString("D");
        var engine = commandType switch
        {
            "payment.reversed" => "pos-payment-reversal-kernel-v2",
            "payment.refunded" => "pos-payment-refund-kernel-v1",
            _ => "pos-payment-create-kernel-v2",
        };
        var envelope = HybridEdgeOperationalCommandEnvelope.Create(
            commandType, 1, 1, engine, operationId, idempotencyKey ?? operationId, "order", orderId, orderVersion,
            new HybridEdgeOperationalActorBinding(
                PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId, terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
            new HybridEdgeOperationalAuthorityBinding("BridgeOperational", "Bridge", 1, WriterProofSha256),
            dependencies,
            DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            JsonSerializer.SerializeToElement(payload));
        return System.Text.Encoding.UTF8.GetString(envelope.GetCanonicalJsonUtf8());
    }

    /// <summary>The body of a card payment of <paramref name="amount"/> on the order.</summary>
    internal static object CardPayment(string orderId, long orderVersion, decimal amount) => new
    {
        amount,
        currencyCode = "TRY",
        expectedOrderVersion = orderVersion,
        orderSyncId = orderId,
        paidItems = Array.Empty<object>(),
        paymentTypeSyncId = CardTypeId,
        printReceipt = false,
    };

    /// <summary>A cash payment, tendered against the open drawer the terminal read (its cash context).</summary>
    internal static object CashPayment(string orderId, long orderVersion, decimal amount, JsonElement cashContext) => new
    {
        amount,
        cashClaim = new
        {
            cashShiftSyncId = cashContext.GetProperty("cashShiftStableSyncId").GetString(),
            cashShiftVersion = cashContext.GetProperty("cashShiftVersion").GetInt64(),
            expectedClosingAmount = cashContext.GetProperty("expectedClosingAmount").GetDecimal(),
            registerEpoch = cashContext.GetProperty("registerEpoch").GetInt64(),
            registerSyncId = cashContext.GetProperty("registerStableSyncId").GetString(),
        },
        currencyCode = "TRY",
        expectedOrderVersion = orderVersion,
        orderSyncId = orderId,
        paidItems = Array.Empty<object>(),
        paymentTypeSyncId = CashTypeId,
        printReceipt = false,
    };

    internal static Task<(System.Net.HttpStatusCode Status, JsonElement Body)> PostAsync(
        PairedLocalNode node, LocalNodeTerminal terminal, string envelope)
        => node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, envelope);

    private static void Serve<T>(PairedLocalNode node, LocalNodeTerminal terminal, T payload)
        where T : notnull
    {
        var bundleType = (string)typeof(T).GetProperty("BundleType")!.GetValue(payload)!;
        node.Serve(bundleType, JsonSerializer.SerializeToElement(payload, Wire), terminal);
    }
}
