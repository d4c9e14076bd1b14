/*
 * Captures the managed-LAN session facts that a cash authority is scoped to, taken from a
 * validated local node device lease. Both factories funnel into TryCreate, which rejects the lease
 * unless every field is present, well-formed and in agreement with the session binding. The two
 * factories differ only in how the principal-lease fields must look. IsCurrentAt checks the scope
 * against a trusted clock, and ToCanonicalKey turns all ten fields into one stable string.
 */
using System.Globalization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1(
    Guid SessionId,
    int BusinessId,
    string NodeId,
    string LocalDeviceId,
    Guid UserId,
    int RoleVersion,
    long FencingEpoch,
    string PermissionsHash,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Requires a principal lease: its token must be non-blank, its expiry present and strict UTC,
    /// and its deny reason null.
    /// </summary>
    internal static bool TryCreateForAuthenticatedAuthority(
        LocalNodeDeviceLeaseValidationResult lease,
        out HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope) =>
        TryCreate(lease, requireSanitizedPrincipal: false, out scope);

    /// <summary>
    /// Requires principal-lease details to be stripped: the token, expiry and deny reason must all
    /// be null.
    /// </summary>
    internal static bool TryCreateForSanitizedDispatch(
        LocalNodeDeviceLeaseValidationResult lease,
        out HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope) =>
        TryCreate(lease, requireSanitizedPrincipal: true, out scope);

    /// <summary>
    /// Issue time is inclusive and expiry exclusive, so with issue 10:00 and expiry 10:30, a time
    /// of 10:30 fails. When the fencing epoch counts as durable, expiry is ignored and only the
    /// strict-UTC and issue-time checks remain.
    /// </summary>
    internal bool IsCurrentAt(DateTimeOffset trustedNowUtc)
    {
        return HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
            trustedNowUtc) &&
            IssuedAtUtc <= trustedNowUtc &&
            (ExpiresAtUtc > trustedNowUtc ||
             HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(FencingEpoch));
    }

    /// <summary>
    /// Joins the fields with the U+001F unit separator in a fixed order. It uses the Guid D format,
    /// invariant-culture numbers and round-trip O timestamps, so the same scope gives the same key
    /// under any culture. Reordering or reformatting the fields changes every key.
    /// </summary>
    internal string ToCanonicalKey() =>
        string.Join(
            '\u001F',
            [
                SessionId.ToString("D"),
                BusinessId.ToString(CultureInfo.InvariantCulture),
                NodeId,
                LocalDeviceId,
                UserId.ToString("D"),
                RoleVersion.ToString(CultureInfo.InvariantCulture),
                FencingEpoch.ToString(CultureInfo.InvariantCulture),
                PermissionsHash,
                IssuedAtUtc.ToString(
                    "O",
                    CultureInfo.InvariantCulture),
                ExpiresAtUtc.ToString(
                    "O",
                    CultureInfo.InvariantCulture)
            ]);

    private static bool TryCreate(
        LocalNodeDeviceLeaseValidationResult lease,
        bool requireSanitizedPrincipal,
        out HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope)
    {
        // The out value stays null on every false return.
        scope = null;
        // The user id must parse as a non-empty D-format Guid. The device id must already be
        // canonical, so normalizing it must yield the identical string. The permissions hash must
        // be lowercase SHA-256. The binding must agree with the lease on business, user, role
        // version, node and device, carry a fencing epoch above zero and below long.MaxValue, and
        // list the exact CanTakePayments permission.
        if (lease is null ||
            !lease.IsValid ||
            lease.DenyReason is not null ||
            lease.BusinessId is not > 0 ||
            string.IsNullOrEmpty(lease.NodeId) ||
            string.IsNullOrEmpty(lease.DeviceId) ||
            lease.UserId is null ||
            lease.RoleVersion is not > 0 ||
            lease.PermissionsHash is null ||
            lease.LeaseIssuedAtUtc is not { } issuedAtUtc ||
            lease.LeaseExpiresAtUtc is not { } expiresAtUtc ||
            lease.ManagedLanSessionBinding is not { } binding ||
            lease.ManagedLanSessionId is not { } sessionId ||
            sessionId == Guid.Empty ||
            !Guid.TryParseExact(
                lease.UserId,
                "D",
                out var userId) ||
            userId == Guid.Empty ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsBoundedIdentity(
                lease.NodeId) ||
            !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                lease.DeviceId,
                out var canonicalDeviceId) ||
            !string.Equals(
                lease.DeviceId,
                canonicalDeviceId,
                StringComparison.Ordinal) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(
                lease.PermissionsHash) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                issuedAtUtc) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                expiresAtUtc) ||
            expiresAtUtc <= issuedAtUtc ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                binding.IssuedAtUtc) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                binding.ExpiresAtUtc) ||
            binding.ExpiresAtUtc <= binding.IssuedAtUtc ||
            binding.BusinessId != lease.BusinessId ||
            binding.UserId != userId ||
            binding.RoleVersion != lease.RoleVersion ||
            !string.Equals(
                binding.NodeId,
                lease.NodeId,
                StringComparison.Ordinal) ||
            !string.Equals(
                binding.ClientDeviceId,
                lease.DeviceId,
                StringComparison.Ordinal) ||
            binding.FencingEpoch is <= 0 or long.MaxValue ||
            !binding.Permissions.Contains(
                "CanTakePayments",
                StringComparer.Ordinal) ||
            (requireSanitizedPrincipal &&
                (lease.PrincipalLeaseToken is not null ||
                 lease.PrincipalLeaseExpiresAtUtc is not null ||
                 lease.PrincipalLeaseDenyReason is not null)) ||
            (!requireSanitizedPrincipal &&
                (string.IsNullOrWhiteSpace(lease.PrincipalLeaseToken) ||
                 lease.PrincipalLeaseExpiresAtUtc is not
                    { } principalLeaseExpiresAtUtc ||
                 !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(
                    principalLeaseExpiresAtUtc) ||
                 lease.PrincipalLeaseDenyReason is not null)))
        {
            return false;
        }

        // The session id, fencing epoch and both timestamps come from the binding, so the lease's
        // own issue and expiry are checked but not kept. Business, node, device, role version and
        // permissions hash come from the lease.
        scope = new HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1(
            sessionId,
            lease.BusinessId.Value,
            lease.NodeId,
            lease.DeviceId,
            userId,
            lease.RoleVersion.Value,
            binding.FencingEpoch,
            lease.PermissionsHash,
            binding.IssuedAtUtc,
            binding.ExpiresAtUtc);
        return true;
    }
}
