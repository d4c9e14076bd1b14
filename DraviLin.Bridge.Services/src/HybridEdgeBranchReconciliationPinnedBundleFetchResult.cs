/*
 * Reports a pinned bundle fetch either as a success with a response body or as a failure with a
 * disposition and no body.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBranchReconciliationPinnedBundleFetchResult(
    bool Succeeded,
    string Disposition,
    HybridEdgeBundleResponseBody? ResponseBody)
{
    internal static HybridEdgeBranchReconciliationPinnedBundleFetchResult Ready(
        HybridEdgeBundleResponseBody responseBody) =>
        new(
            true,
            "reconciliation_pinned_bundle_downloaded",
            responseBody);

    /// <summary>
    /// A failed result leaves ResponseBody null, and its disposition is whatever the caller passes
    /// in.
    /// </summary>
    internal static HybridEdgeBranchReconciliationPinnedBundleFetchResult Denied(
        string disposition) =>
        new(
            false,
            disposition,
            null);
}
