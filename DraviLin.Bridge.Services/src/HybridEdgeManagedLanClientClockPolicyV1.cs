namespace DraviLin.Bridge.Services;

using DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Compares signed LAN payload expiry with the local client clock. Server DateTime timestamps
/// legitimately remain UTC; this policy never reinterprets them or serializes them as Local.
/// </summary>
internal static class HybridEdgeManagedLanClientClockPolicyV1
{
    /// <summary>
    /// Allows a signed issue time up to 30 seconds after the local clock, e.g. issued 12:00:20 is
    /// accepted at 12:00:00 local but refused at 11:59:49.
    /// </summary>
    private static readonly TimeSpan MaximumServerClockSkew = TimeSpan.FromSeconds(30);

    internal static bool IsCurrent(
        HybridEdgeLanLeaderPayloadV1 leader,
        DateTimeOffset clientNowUtc)
    {
        ArgumentNullException.ThrowIfNull(leader);
        return IsCurrent(leader.IssuedAtUtc, leader.ExpiresAtUtc, clientNowUtc);
    }

    internal static bool IsCurrent(
        HybridEdgeLanLeaderDescriptorV1 leader,
        DateTimeOffset clientNowUtc)
    {
        ArgumentNullException.ThrowIfNull(leader);
        return IsCurrent(leader.IssuedAtUtc, leader.ExpiresAtUtc, clientNowUtc);
    }

    internal static bool IsCurrent(
        HybridEdgeLanSessionGrantPayloadV1 session,
        DateTimeOffset clientNowUtc)
    {
        ArgumentNullException.ThrowIfNull(session);
        return IsCurrent(session.IssuedAtUtc, session.ExpiresAtUtc, clientNowUtc);
    }

    internal static bool IsCurrent(
        HybridEdgeLanPrincipalSessionBindingV1 session,
        DateTimeOffset clientNowUtc)
    {
        ArgumentNullException.ThrowIfNull(session);
        return IsCurrent(session.IssuedAtUtc, session.ExpiresAtUtc, clientNowUtc);
    }

    /// <summary>
    /// All four checks must hold: same business, ordinal node id match, equal fencing epoch, and
    /// both leader and session still current on the client clock.
    /// </summary>
    internal static bool MatchesLeader(
        HybridEdgeLanPrincipalSessionBindingV1 session,
        HybridEdgeLanLeaderDescriptorV1 leader,
        DateTimeOffset clientNowUtc)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(leader);
        return leader.BusinessId == session.BusinessId &&
            string.Equals(leader.NodeId, session.NodeId, StringComparison.Ordinal) &&
            leader.FencingEpoch == session.FencingEpoch &&
            IsCurrent(leader, clientNowUtc) &&
            IsCurrent(session, clientNowUtc);
    }

    /// <summary>
    /// Rejects default timestamps, an issue time not before expiry, and any payload once local time
    /// reaches expiry; there is no grace after expiry, only before issue.
    /// </summary>
    internal static bool IsCurrent(
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        DateTimeOffset clientNowUtc)
    {
        var issued = issuedAtUtc.ToUniversalTime();
        var expires = expiresAtUtc.ToUniversalTime();
        var now = clientNowUtc.ToUniversalTime();
        return issued != default &&
            expires != default &&
            now != default &&
            issued < expires &&
            now < expires &&
            // Signed server timestamps may be a little ahead of a cashier PC after a Windows
            // clock correction. Keep that URL visible but refuse indefinitely once the signed
            // expiry passed; a stale leader therefore failover-retries instead of bypassing TTL.
            issued <= now.Add(MaximumServerClockSkew);
    }
}
