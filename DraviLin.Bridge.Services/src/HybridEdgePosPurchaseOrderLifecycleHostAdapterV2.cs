/*
 * Maps purchase-order lifecycle intake results to HTTP status, reason phrase and finality. Matches
 * selects requests by exact entity and operation type. Resolve returns 202 not final on acceptance
 * and a final 400, 403, 422 or 409 for known reasons.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Bridge.Services;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>Thin real AP adapter for purchase-order.lifecycle over the verified durable handler.</summary>
internal static class HybridEdgePosPurchaseOrderLifecycleHostAdapterV2
{
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        string.Equals(request.EntityType, "purchase-order", StringComparison.Ordinal)
        && string.Equals(request.OperationType, "purchase-order.lifecycle", StringComparison.Ordinal);

    internal static (int Status, string ReasonPhrase, bool IsFinal) Resolve(
        HybridEdgePosPurchaseOrderLifecycleIntakeResultV2 result)
    {
        if (result.IsAccepted) return (202, "Accepted", false);
        // The reason strings must match those the admission path emits; any unlisted reason falls
        // to 503 and is not final.
        return result.Reason switch
        {
            "purchase_order_lifecycle_body_invalid" => (400, "Bad Request", true),
            "purchase_order_lifecycle_permission_denied" => (403, "Forbidden", true),
            "purchase_order_lifecycle_signed_snapshot_unavailable" => (422, "Unprocessable Entity", true),
            "journal_conflict" => (409, "Conflict", true),
            _ => (503, "Service Unavailable", false),
        };
    }
}
