namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Lifetime rules of a durable writer. A fencing epoch in the exact JSON-safe range (1 to
/// 2^53 - 1) is durable: the writer it names is ended by a higher epoch, not by the clock, so a
/// parent authority with such an epoch does not bound its children by its own expiry.
/// </summary>
public static class HybridEdgeDurableWriterLifetimeV1
{
    public const long MaximumDurableEpoch = HybridEdgeBranchAuthorityStateV1.MaximumSafeEpoch;

    public static bool IsDurableEpoch(long epoch) => epoch is > 0 and <= MaximumDurableEpoch;

    public static bool IsDurableParent(HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parent)
        => parent is not null &&
           parent.AuthorityContractVersion == 2 &&
           IsDurableEpoch(parent.AuthorityEpoch);

    /// <summary>
    /// A child may expire after its parent only under a durable parent.
    /// </summary>
    public static bool AllowsChildExpiry(
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parent,
        DateTimeOffset childExpiresAtUtc)
        => parent is not null &&
           (IsDurableParent(parent) || childExpiresAtUtc <= parent.ExpiresAtUtc);

    /// <summary>
    /// True when the UTC instant lies in the child window [notBefore, expires) and the parent still
    /// allows writing: always under a durable parent, else only before the parent expires.
    /// </summary>
    public static bool AllowsAt(
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parent,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        DateTimeOffset atUtc)
        => parent is not null &&
           atUtc != default &&
           atUtc.Offset == TimeSpan.Zero &&
           notBeforeUtc <= atUtc &&
           atUtc < expiresAtUtc &&
           (IsDurableParent(parent) || atUtc < parent.ExpiresAtUtc);
}
