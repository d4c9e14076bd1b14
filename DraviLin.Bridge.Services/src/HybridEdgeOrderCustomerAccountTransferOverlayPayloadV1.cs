using System.IO;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Overlay payload of an order's due amount transferred to a customer account: the customer
/// charged (and the one the order was bound to before, if any), the amount due moved, and the
/// one order version step it took.
/// </summary>
internal sealed record HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1(
    string OperationId,
    string OrderStableSyncId,
    string CustomerStableSyncId,
    string? PreviousCustomerStableSyncId,
    decimal AmountDue,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string CommandSha256,
    string ResultSha256)
{
    internal const string PayloadKind = "pos-order-customer-account-transfer-overlay-v1";

    internal static HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayload)
    {
        var parsed = HybridEdgeOrderCustomerOverlayPayloadJsonV1
            .Parse<HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1>(canonicalPayload, PropertyNames);
        // The transferred amount is positive money with at most two decimals.
        if (!HybridEdgeOrderCustomerOverlayPayloadJsonV1.IsStep(parsed.OperationId, parsed.OrderStableSyncId,
                parsed.PreviousOrderVersion, parsed.ResultingOrderVersion, parsed.CommandSha256, parsed.ResultSha256) ||
            !HybridEdgeOrderCustomerOverlayPayloadJsonV1.IsId(parsed.CustomerStableSyncId) ||
            parsed.PreviousCustomerStableSyncId is not null &&
                !HybridEdgeOrderCustomerOverlayPayloadJsonV1.IsId(parsed.PreviousCustomerStableSyncId) ||
            parsed.AmountDue <= 0m || decimal.Round(parsed.AmountDue, 2) != parsed.AmountDue)
            throw new InvalidDataException("The order customer overlay payload is invalid.");
        return parsed;
    }

    private static readonly string[] PropertyNames =
    [
        "amountDue", "commandSha256", "customerStableSyncId", "operationId", "orderStableSyncId",
        "previousCustomerStableSyncId", "previousOrderVersion", "resultSha256", "resultingOrderVersion"
    ];
}
