namespace DraviLin.Bridge.Services;

/// <summary>
/// A reconciliation answer: the HTTP status for its disposition and the disposition itself.
/// </summary>
internal sealed record HybridEdgeBranchReconciliationOutcome(
    int StatusCode,
    string ReasonPhrase,
    string Reason)
{
    internal static HybridEdgeBranchReconciliationOutcome FromDisposition(string disposition)
    {
        var normalized = LocalNodeHostService.NormalizeReconciliationDisposition(disposition);
        var (statusCode, reasonPhrase) = LocalNodeHostService.MapReconciliationStatus(normalized);
        return new HybridEdgeBranchReconciliationOutcome(statusCode, reasonPhrase, normalized);
    }
}
