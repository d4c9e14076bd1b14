namespace DraviLin.Bridge.Services;

/// <summary>
/// The last branch authority renewal outcome. A failed renewal that also lost operational
/// authority requires publication to fail closed.
/// </summary>
internal sealed record HybridEdgeBranchAuthorityRenewalSnapshot(
    bool Observed,
    bool Succeeded,
    bool OperationalAuthorityAvailable,
    string Reason,
    int AttemptCount,
    DateTimeOffset? ObservedAtUtc)
{
    internal static readonly HybridEdgeBranchAuthorityRenewalSnapshot NotObserved =
        new(false, false, false, "branch_authority_renewal_not_observed", 0, null);

    internal bool RequiresFailClosedPublication => Observed && !Succeeded && !OperationalAuthorityAvailable;
}
