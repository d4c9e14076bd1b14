/*
 * Turns the outcome of capability preparation after a document preview into a status and reason
 * code; every path shown reports Ready as false.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Belge önizlemesinden sonra yetki (capability) hazırlığının durumunu raporlar;
/// bu hazırlık tamamlanmadan Hazır raporlanmaz.
/// </summary>
internal sealed record HybridEdgePurchaseDocumentPreviewPreparationStatusV1(
    bool Ready,
    string Reason)
{
    internal static HybridEdgePurchaseDocumentPreviewPreparationStatusV1 FromQueueResult(
        bool previewIsValid,
        bool prefetchAvailable,
        HybridEdgeBundleBackgroundRefreshQueueResult? queueResult)
    {
        // Checks run in order, so an invalid preview is reported before any prefetch or queue
        // state is looked at.
        if (!previewIsValid)
            return new(false, "purchase_document_preview_invalid");
        if (!prefetchAvailable)
            return new(false, "purchase_document_capability_prefetch_unavailable");
        // A null queue result and any enum value not listed share the unavailable reason, while
        // each listed queue outcome, including a successful enqueue or coalesce, gets its own
        // reason code.
        return queueResult is null
            ? new(false, "purchase_document_capability_preparation_unavailable")
            : queueResult.Value switch
            {
                HybridEdgeBundleBackgroundRefreshQueueResult.Enqueued =>
                    new(false, "purchase_document_capability_preparation_enqueued"),
                HybridEdgeBundleBackgroundRefreshQueueResult.Coalesced =>
                    new(false, "purchase_document_capability_preparation_coalesced"),
                HybridEdgeBundleBackgroundRefreshQueueResult.Overflow =>
                    new(false, "purchase_document_capability_preparation_queue_full"),
                HybridEdgeBundleBackgroundRefreshQueueResult.Disposed =>
                    new(false, "purchase_document_capability_preparation_disposed"),
                HybridEdgeBundleBackgroundRefreshQueueResult.Paused =>
                    new(false, "purchase_document_capability_preparation_paused"),
                _ => new(false, "purchase_document_capability_preparation_unavailable"),
            };
    }
}
