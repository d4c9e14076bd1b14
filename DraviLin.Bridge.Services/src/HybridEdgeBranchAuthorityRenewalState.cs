namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds the latest branch authority renewal outcome for health and runtime availability. The
/// renewal worker records each attempt; readers take an immutable snapshot.
/// </summary>
internal sealed class HybridEdgeBranchAuthorityRenewalState
{
    private HybridEdgeBranchAuthorityRenewalSnapshot _snapshot = HybridEdgeBranchAuthorityRenewalSnapshot.NotObserved;

    internal HybridEdgeBranchAuthorityRenewalSnapshot GetSnapshot() => Volatile.Read(ref _snapshot);

    /// <summary>
    /// Records one renewal attempt; the attempt count runs on across attempts.
    /// </summary>
    internal void Record(bool succeeded, bool operationalAuthorityAvailable, string reason, DateTimeOffset observedAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        HybridEdgeBranchAuthorityRenewalSnapshot current, next;
        do
        {
            current = Volatile.Read(ref _snapshot);
            next = new HybridEdgeBranchAuthorityRenewalSnapshot(
                true,
                succeeded,
                succeeded || operationalAuthorityAvailable,
                reason,
                current.AttemptCount + 1,
                observedAtUtc);
        }
        while (Interlocked.CompareExchange(ref _snapshot, next, current) != current);
    }
}
