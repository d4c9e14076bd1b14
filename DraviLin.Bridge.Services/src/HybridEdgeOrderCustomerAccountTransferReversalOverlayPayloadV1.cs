using System.IO;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Overlay payload of a reversed customer-account transfer: the customer whose account is
/// credited back, the amount, and the one order version step it took.
/// </summary>
internal sealed record HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1(
    string OperationId,
    string OrderStableSyncId,
    string CustomerStableSyncId,
    decimal Amount,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string CommandSha256,
    string ResultSha256)
{
    internal const string PayloadKind = "pos-order-customer-account-transfer-reversal-overlay-v1";

    internal static HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayload)
    {
        var parsed = HybridEdgeOrderCustomerOverlayPayloadJsonV1
            .Parse<HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1>(canonicalPayload, PropertyNames);
        // The reversed amount is positive money with at most two decimals.
        if (!HybridEdgeOrderCustomerOverlayPayloadJsonV1.IsStep(parsed.OperationId, parsed.OrderStableSyncId,
                parsed.PreviousOrderVersion, parsed.ResultingOrderVersion, parsed.CommandSha256, parsed.ResultSha256) ||
            !HybridEdgeOrderCustomerOverlayPayloadJsonV1.IsId(parsed.CustomerStableSyncId) ||
            parsed.Amount <= 0m || decimal.Round(parsed.Amount, 2) != parsed.Amount)
            throw new InvalidDataException("The order customer overlay payload is invalid.");
        return parsed;
    }

    private static readonly string[] PropertyNames =
    [
        "amount", "commandSha256", "customerStableSyncId", "operationId", "orderStableSyncId",
        "previousOrderVersion", "resultSha256", "resultingOrderVersion"
    ];
}
