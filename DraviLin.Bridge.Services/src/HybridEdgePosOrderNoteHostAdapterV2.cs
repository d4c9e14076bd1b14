/*
 * Routes order-note intake requests by type and turns an intake result into an HTTP-style host
 * response.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderNoteHostAdapterV2
{
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
    {
        // Both the entity type and the operation type must match exactly, using ordinal,
        // case-sensitive comparison.
        return request.EntityType.Equals("order", StringComparison.Ordinal)
            && request.OperationType.Equals("order.note-updated", StringComparison.Ordinal);
    }

    internal static HybridEdgePosOrderNoteHostResponseV2 CreateResponse(
        HybridEdgePosOrderNoteCommandIntakeResultV2 result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // An accepted result maps to 202 whatever its Reason; known rejection reasons map to 400,
        // 403, 409 or 422, and any other reason, null included, falls back to 503.
        var (statusCode, reason) = result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                "edge_pos_order_note_body_invalid" or "edge_pos_order_note_operation_unsupported"
                    => (400, "Bad Request"),
                "edge_pos_order_note_acquisition_binding_rejected"
                    or "edge_pos_order_note_capability_lease_rejected" => (403, "Forbidden"),
                "edge_pos_order_note_kernel_rejected"
                    or "edge_pos_order_note_journal_conflict" => (409, "Conflict"),
                "edge_pos_order_note_requires_online" => (422, "Unprocessable Entity"),
                _ => (503, "Service Unavailable"),
            };
        // The status path is built only for a non-empty ReceiptId, escaped as one segment: receipt
        // a/b gives .../commands/a%2Fb/status.
        return new HybridEdgePosOrderNoteHostResponseV2(
            statusCode,
            reason,
            result.IsAccepted,
            false,
            result.Reason,
            result.ReceiptId,
            result.LocalSequence,
            result.ResultSha256,
            result.ReceiptId is { Length: > 0 } receiptId
                ? "/local-node/hybrid-edge/commands/" + Uri.EscapeDataString(receiptId) + "/status"
                : null);
    }
}
