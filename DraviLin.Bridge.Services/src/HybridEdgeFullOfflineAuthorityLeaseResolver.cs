/*
 * Decides whether an already authenticated device lease may act as authority while fully offline.
 * A valid lease with no managed LAN session binding is returned unchanged. One with a binding must
 * carry a non-empty session id, and that session must resolve, match the binding field for field
 * and still be current. The paired device lease for that session must then agree with it, and a
 * new result is built from the session, id and paired lease. Each rejection logs a warning naming
 * its stage and returns null.
 */
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeFullOfflineAuthorityLeaseResolver
{
    private readonly LocalNodeDeviceLeaseService _deviceLeaseService;
    private readonly IHybridEdgeLanPrincipalSessionResolver _lanPrincipalSessionResolver;
    private readonly ILogger<HybridEdgeFullOfflineAuthorityLeaseResolver> _logger;

    public HybridEdgeFullOfflineAuthorityLeaseResolver(
        LocalNodeDeviceLeaseService deviceLeaseService,
        IHybridEdgeLanPrincipalSessionResolver lanPrincipalSessionResolver,
        ILogger<HybridEdgeFullOfflineAuthorityLeaseResolver> logger)
    {
        _deviceLeaseService = deviceLeaseService ?? throw new ArgumentNullException(nameof(deviceLeaseService));
        _lanPrincipalSessionResolver = lanPrincipalSessionResolver ?? throw new ArgumentNullException(nameof(lanPrincipalSessionResolver));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal async ValueTask<LocalNodeDeviceLeaseValidationResult?> ResolveAsync(
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Null and invalid leases share one rejection, so the later steps can read the lease's
        // properties without null checks.
        if (authenticatedLease is null || !authenticatedLease.IsValid)
        {
            LogRejected("authenticated_lease_invalid");
            return null;
        }

        var managedLanSessionBinding = authenticatedLease.ManagedLanSessionBinding;
        if (managedLanSessionBinding is null)
        {
            // A session id with no binding is an inconsistent lease, so it is rejected rather than
            // passed through as a plain lease.
            if (authenticatedLease.ManagedLanSessionId is not null)
            {
                LogRejected("managed_lan_binding_missing");
                return null;
            }

            return authenticatedLease;
        }

        if (authenticatedLease.ManagedLanSessionId is not { } sessionId || sessionId == Guid.Empty)
        {
            LogRejected("managed_lan_session_id_invalid");
            return null;
        }

        // The id is passed in "D" format, 32 hex digits in hyphen-separated groups.
        var currentSession = _lanPrincipalSessionResolver.Resolve(authenticatedLease, sessionId.ToString("D"));
        // MatchesSession rejects a null session first, and short-circuiting means IsCurrent is
        // only reached with a non-null one.
        if (!MatchesSession(currentSession, managedLanSessionBinding)
            || !_lanPrincipalSessionResolver.IsCurrent(currentSession))
        {
            LogRejected("managed_lan_session_not_current");
            return null;
        }

        var pairedLease = await _deviceLeaseService
            .ResolveCurrentPairedLeaseAsync(currentSession, cancellationToken)
            .ConfigureAwait(false);
        // The paired lease comes from the freshly resolved session, not the incoming lease, so it
        // has to be checked against that session before it is trusted.
        if (!MatchesPairedLease(pairedLease, currentSession))
        {
            LogRejected("paired_device_lease_invalid");
            return null;
        }

        return LocalNodeDeviceLeaseValidationResult.FromManagedLanSession(currentSession, sessionId, pairedLease);
    }

    private void LogRejected(string stage)
        => _logger.LogWarning("Full-offline authority lease resolution rejected at {Stage}.", stage);

    /// <summary>
    /// Permissions are compared in order, so the same permissions in a different order count as a
    /// mismatch, and timestamps must be exactly equal.
    /// </summary>
    private static bool MatchesSession(
        HybridEdgeLanPrincipalSessionBindingV1? current,
        HybridEdgeLanPrincipalSessionBindingV1 expected)
        => current is not null
           && current.UserId == expected.UserId
           && current.BusinessId == expected.BusinessId
           && current.RoleVersion == expected.RoleVersion
           && current.FencingEpoch == expected.FencingEpoch
           && current.IssuedAtUtc == expected.IssuedAtUtc
           && current.ExpiresAtUtc == expected.ExpiresAtUtc
           && string.Equals(current.ClientDeviceId, expected.ClientDeviceId, StringComparison.Ordinal)
           && string.Equals(current.ClientKeyThumbprint, expected.ClientKeyThumbprint, StringComparison.Ordinal)
           && string.Equals(current.NodeId, expected.NodeId, StringComparison.Ordinal)
           && current.Permissions.SequenceEqual(expected.Permissions, StringComparer.Ordinal);

    /// <summary>
    /// The user id is compared as a "D"-formatted string with ordinal comparison, so a lease
    /// holding the same Guid in upper case or another format fails. Both expiry times must be
    /// present and the token must not be blank.
    /// </summary>
    private static bool MatchesPairedLease(
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgeLanPrincipalSessionBindingV1 session)
        => lease is { IsValid: true, PrincipalLeaseDenyReason: null }
           && lease.LeaseExpiresAtUtc is not null
           && lease.PrincipalLeaseExpiresAtUtc is not null
           && lease.BusinessId == session.BusinessId
           && lease.RoleVersion == session.RoleVersion
           && string.Equals(lease.NodeId, session.NodeId, StringComparison.Ordinal)
           && string.Equals(lease.DeviceId, session.ClientDeviceId, StringComparison.Ordinal)
           && string.Equals(lease.UserId, session.UserId.ToString("D"), StringComparison.Ordinal)
           && !string.IsNullOrWhiteSpace(lease.PrincipalLeaseToken);
}
