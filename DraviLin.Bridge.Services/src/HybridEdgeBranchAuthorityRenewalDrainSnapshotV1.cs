/*
 * Reduces a renewal-drain snapshot to policy facts: whether an authority is stored, two groupings
 * of the source binding disposition, and the four backlog counts, which pass through unchanged.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBranchAuthorityRenewalDrainSnapshotV1(
    DraviLin.Edge.Contracts.Transport.HybridEdgeBranchAuthorityStateV1? StoredAuthority,
    HybridEdgeBranchAuthoritySourceBindingDisposition SourceDisposition,
    int PendingJournalCount,
    int AckUncertainCount,
    int OutboxCount,
    int NonCurrentV2AuthorityBindingCount)
{
    internal HybridEdgeBranchAuthorityRenewalDrainFactsV1 ToPolicyFacts()
    {
        var hasAuthority = StoredAuthority is not null;
        // Set only for ExactOperational or SameEpochLeaderRenewalReadThrough; the two groups share
        // no value, so at most one flag is true, and other dispositions leave both false.
        var sameBoundEpoch = SourceDisposition is
            HybridEdgeBranchAuthoritySourceBindingDisposition.ExactOperational or
            HybridEdgeBranchAuthoritySourceBindingDisposition.SameEpochLeaderRenewalReadThrough;
        var parentTransition = SourceDisposition is
            HybridEdgeBranchAuthoritySourceBindingDisposition.CorrectedParentTransitionOnly or
            HybridEdgeBranchAuthoritySourceBindingDisposition.HistoricalCorrectedParentTransitionOnly;
        return new HybridEdgeBranchAuthorityRenewalDrainFactsV1(
            hasAuthority,
            sameBoundEpoch,
            parentTransition,
            PendingJournalCount,
            AckUncertainCount,
            OutboxCount,
            NonCurrentV2AuthorityBindingCount);
    }
}
