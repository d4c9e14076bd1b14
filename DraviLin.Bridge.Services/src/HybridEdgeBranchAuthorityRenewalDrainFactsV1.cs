namespace DraviLin.Bridge.Services;

/// <summary>
/// The facts the branch authority renewal policy judges a drain by: whether an authority is
/// stored, whether it is bound to the same epoch or only to a parent transition, and the local
/// work still pending.
/// </summary>
internal sealed record HybridEdgeBranchAuthorityRenewalDrainFactsV1(
    bool HasStoredAuthority,
    bool SameBoundEpoch,
    bool ParentTransition,
    int PendingJournalCount,
    int AckUncertainCount,
    int OutboxCount,
    int NonCurrentV2AuthorityBindingCount)
{
    /// <summary>
    /// True when nothing local is left that a renewal could strand.
    /// </summary>
    internal bool IsDrained =>
        PendingJournalCount == 0
        && AckUncertainCount == 0
        && OutboxCount == 0
        && NonCurrentV2AuthorityBindingCount == 0;
}
