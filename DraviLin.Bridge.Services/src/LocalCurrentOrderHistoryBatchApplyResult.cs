namespace DraviLin.Bridge.Services;

/// <summary>
/// How many batches of one apply call were written, replayed, skipped as older, deferred or
/// refused as conflicting.
/// </summary>
internal sealed record LocalCurrentOrderHistoryBatchApplyResult(
    int AppliedCount,
    int ReplayedCount,
    int SkippedOlderCount,
    int DeferredCount,
    int ConflictCount);
