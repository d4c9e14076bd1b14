/*
 * Maps a purchase-document admission outcome to the HTTP status, reason phrase and flags given to
 * the host; every mapping here sets KnownNotCommitted to false.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Alış belgesi admission sonuçlarını HTTP durum koduna ve açıklamasına eşler.
/// </summary>
internal sealed record HybridEdgePurchaseDocumentHostStatusV1(
    int StatusCode,
    string ReasonPhrase,
    bool Terminal,
    bool KnownNotCommitted);

internal static class HybridEdgePurchaseDocumentHostAdapterV1
{
    internal static HybridEdgePurchaseDocumentHostStatusV1 Resolve(
        HybridEdgePosCommandAdmissionKindV2 kind,
        string reason)
    {
        // Acceptance wins regardless of the reason and is not terminal.
        if (kind == HybridEdgePosCommandAdmissionKindV2.Accepted)
            return new(200, "OK", false, false);
        // Known reasons are matched first, and the 503 outcomes are the only non-terminal
        // failures. An unknown reason falls back on kind: Rejected gives 409, RequiresOnline gives
        // 422, and anything else gives a non-terminal 503.
        return reason switch
        {
            "purchase_document_body_invalid" => new(400, "Bad Request", true, false),
            "purchase_document_permission_denied" or "offline_writes_disabled" or
                "acquisition_binding_rejected" or "capability_lease_rejected" => new(403, "Forbidden", true, false),
            "purchase_document_review_changed" or "journal_conflict" => new(409, "Conflict", true, false),
            "purchase_document_catalog_unavailable" => new(422, "Unprocessable Entity", true, false),
            "print_authority_pending" or "capability_lease_unavailable" or
                "trusted_clock_unavailable" or "journal_unavailable" or "print_authority_unavailable" =>
                new(503, "Service Unavailable", false, false),
            _ => kind == HybridEdgePosCommandAdmissionKindV2.Rejected ? new(409, "Conflict", true, false) :
                kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline ? new(422, "Unprocessable Entity", true, false) :
                new(503, "Service Unavailable", false, false),
        };
    }
}
