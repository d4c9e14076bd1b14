/*
 * Turns the result of an order discount command intake into an HTTP-style host response. Matches
 * selects requests for "order" entities whose operation is a discount being applied or reversed.
 * CreateResponse copies the intake result's fields and gets the status code, reason phrase and
 * terminal flag from ResolveStatus. It builds a status path only when a receipt id exists.
 */
namespace DraviLin.Bridge.Services;

/// <summary>Fail-closed host response carrier. It is safe to log and returns no raw body.</summary>
internal sealed record HybridEdgePosOrderDiscountHostResponseV2(
    int StatusCode,
    string ReasonPhrase,
    bool Accepted,
    bool Terminal,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? StatusPath,
    string? ResultSha256 = null);

internal static class HybridEdgePosOrderDiscountHostAdapterV2
{
    /// <summary>
    /// With receipt id "r1", the status path becomes "/local-node/hybrid-edge/commands/r1/status".
    /// </summary>
    private const string CommandStatusPathPrefix = "/local-node/hybrid-edge/commands/";

    /// <summary>
    /// The comparisons are ordinal and case-sensitive, so an entity type of "Order" does not match.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType.Equals("order", StringComparison.Ordinal)
            && (request.OperationType == "order.discount-applied"
                || request.OperationType == "order.discount-reversed");

    internal static HybridEdgePosOrderDiscountHostResponseV2 CreateResponse(
        HybridEdgePosOrderDiscountCommandIntakeResultV2 result)
    {
        // A null result throws before any mapping is done.
        ArgumentNullException.ThrowIfNull(result);

        var (statusCode, reasonPhrase, terminal) = ResolveStatus(result);
        // StatusPath is null when ReceiptId is null or empty, so callers get a polling path only
        // for receipted commands.
        return new HybridEdgePosOrderDiscountHostResponseV2(
            statusCode,
            reasonPhrase,
            result.IsAccepted,
            terminal,
            result.Reason,
            result.ReceiptId,
            result.LocalSequence,
            string.IsNullOrEmpty(result.ReceiptId)
                ? null
                : $"{CommandStatusPathPrefix}{result.ReceiptId}/status",
            result.ResultSha256);
    }

    private static (int StatusCode, string ReasonPhrase, bool Terminal) ResolveStatus(
        HybridEdgePosOrderDiscountCommandIntakeResultV2 result)
    {
        // An accepted command gets 202 and is not terminal.
        if (result.IsAccepted)
        {
            return (
                202,
                "Accepted",
                false);
        }

        // Each listed rejection reason maps to a terminal 4xx code. Any other reason, including an
        // unknown one, falls through to a non-terminal 503.
        return result.Reason switch
        {
            "edge_pos_order_discount_body_invalid"
            or "edge_pos_order_discount_operation_unsupported" =>
                (
                    400,
                    "Bad Request",
                    true),
            "edge_pos_order_discount_acquisition_binding_rejected"
            or "edge_pos_order_discount_capability_lease_rejected" =>
                (
                    403,
                    "Forbidden",
                    true),
            "edge_pos_order_discount_journal_conflict"
            or "order-version-conflict"
            or "edge_pos_order_discount_kernel_rejected"
            or "edge_pos_order_discount_customer_account_locked" =>
                (
                    409,
                    "Conflict",
                    true),
            "edge_pos_order_discount_requires_online" =>
                (
                    422,
                    "Unprocessable Entity",
                    true),
            _ =>
                (
                    503,
                    "Service Unavailable",
                    false),
        };
    }
}
