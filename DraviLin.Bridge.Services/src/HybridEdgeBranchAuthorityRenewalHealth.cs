/*
 * Immutable health snapshot for branch authority renewal, with an optional observation time and
 * the attempt count.
 */
namespace DraviLin.Bridge.Services;

public sealed record HybridEdgeBranchAuthorityRenewalHealth(
    string State,
    string Reason,
    int AttemptCount,
    DateTimeOffset? ObservedAtUtc,
    bool OperationalAuthorityAvailable);
