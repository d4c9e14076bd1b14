using System.IO;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Overlay payload of an order's customer binding: which customer the command bound and the one
/// order version step it took. It changes no amount or item.
/// </summary>
internal sealed record HybridEdgeOrderCustomerBindingOverlayPayloadV1(
    string OperationId,
    string CommandType,
    string OrderStableSyncId,
    string? CustomerStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string CommandSha256,
    string ResultSha256)
{
    internal const string PayloadKind = "pos-order-customer-binding-overlay-v1";

    /// <summary>
    /// Accepts only the canonical JSON form with exactly the known properties.
    /// </summary>
    internal static HybridEdgeOrderCustomerBindingOverlayPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayload)
    {
        var parsed = HybridEdgeOrderCustomerOverlayPayloadJsonV1.Parse<HybridEdgeOrderCustomerBindingOverlayPayloadV1>(
            canonicalPayload, PropertyNames);
        if (!HybridEdgeOrderCustomerOverlayPayloadJsonV1.IsStep(parsed.OperationId, parsed.OrderStableSyncId,
                parsed.PreviousOrderVersion, parsed.ResultingOrderVersion, parsed.CommandSha256, parsed.ResultSha256) ||
            parsed.CommandType is not ("order.customer-bound" or "order.customer-rebound") ||
            parsed.CustomerStableSyncId is not null && !HybridEdgeOrderCustomerOverlayPayloadJsonV1.IsId(parsed.CustomerStableSyncId))
            throw new InvalidDataException("The order customer overlay payload is invalid.");
        return parsed;
    }

    private static readonly string[] PropertyNames =
    [
        "commandSha256", "commandType", "customerStableSyncId", "operationId", "orderStableSyncId",
        "previousOrderVersion", "resultSha256", "resultingOrderVersion"
    ];
}
