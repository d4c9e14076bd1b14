namespace DraviLin.Bridge.Services;

/// <summary>
/// The outcome of one branch reconciliation run: whether it completed and the disposition code
/// that says why it stopped ("reconciliation_completed" on success).
/// </summary>
internal sealed record HybridEdgeBranchReconciliationWorkerCycleResult(
    bool Completed,
    string Disposition)
{
    internal const string CompletedDisposition = "reconciliation_completed";

    internal static HybridEdgeBranchReconciliationWorkerCycleResult Succeeded() =>
        new(true, CompletedDisposition);

    internal static HybridEdgeBranchReconciliationWorkerCycleResult Stopped(string disposition) =>
        new(false, string.IsNullOrWhiteSpace(disposition) ? "reconciliation_failed" : disposition);
}
