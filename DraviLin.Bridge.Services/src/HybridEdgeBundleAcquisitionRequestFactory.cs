/*
 * Turns a validated node device lease into an authority binding that wraps a bundle acquisition
 * request, or into a rejection that carries one of the reason constants. Create sends leases that
 * carry a managed LAN session binding to CreateManagedLan. Otherwise it checks, in turn, the
 * principal lease, the branch, the clock, the lease fields, the configured business and node, and
 * the device token. It then reads the lease's bundle allowlist and may widen it to the managed LAN
 * set. Each path stops at its first failed check, so the returned reason names the earliest
 * failure. Configuration is read once per call and copied into the binding.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

// Pure factory mapping an authenticated node_device_lease validation result
// into a HybridEdgeBundleAcquisitionRequest. The factory is side-effect-free
// and synchronous: it does NOT perform any HTTP call.
//
// The cloud-provisioned device token (Configuration.DeviceToken at use time),
// the node id (LocalNode.NodeId), the business id (Configuration.BusinessId),
// the device id (lease.DeviceId) and the authenticated cloud principal-lease
// token (lease.PrincipalLeaseToken) are the sole source of the request fields.
// Branch-scoped requests are not supported; any branch id is rejected.
internal sealed class HybridEdgeBundleAcquisitionRequestFactory
{
    /// <summary>
    /// Success marker string. It is not in the IsAllowlistedFailureReason set, which holds only
    /// rejection reasons.
    /// </summary>
    internal const string CreatedReason = "edge_bundle_acquisition_request_created";
    internal const string BranchNotSupportedReason =
        "edge_bundle_branch_not_supported";
    internal const string PrincipalLeaseRequiredReason =
        "edge_principal_lease_required";
    internal const string PrincipalLeaseExpiredReason =
        "edge_principal_lease_expired";
    internal const string PrincipalLeaseInvalidReason =
        "edge_principal_lease_invalid";
    internal const string PrincipalLeaseLocatorRequestInvalidReason =
        "edge_principal_lease_locator_request_invalid";
    internal const string PrincipalLeaseLocatorMalformedReason =
        "edge_principal_lease_locator_malformed";
    internal const string PrincipalLeaseLocatorScopeDeniedReason =
        "edge_principal_lease_locator_scope_denied";
    internal const string PrincipalLeaseHeaderInvalidReason =
        "edge_principal_lease_header_invalid";
    internal const string PrincipalLeaseClaimsInvalidReason =
        "edge_principal_lease_claims_invalid";
    internal const string BusinessBindingMismatchReason =
        "edge_bundle_business_binding_mismatch";
    internal const string NodeBindingMismatchReason =
        "edge_bundle_node_binding_mismatch";
    internal const string CloudCredentialUnavailableReason =
        "edge_bundle_cloud_credential_unavailable";
    internal const string TrustedClockInvalidReason =
        "edge_bundle_clock_unavailable";

    /// <summary>
    /// Caps node ids at 256 characters through HasSafeAuthorityIdentity, and caps the configured
    /// device token. Principal lease tokens use a separate 8192 limit.
    /// </summary>
    private const int MaximumAuthorityIdentityLength = 256;

    // Explicit bundle-type allowlist granted to managed LAN sessions and to
    // pairing leases that already carry only known bundle kinds.
    private static readonly IReadOnlySet<string> ManagedLanBundleTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "pos-bootstrap-v1",
        "pos-catalog-v1",
        "pos-floor-v1",
        "pos-floor-v2",
        "pos-floor-v3",
        "pos-floor-screen-read-v1",
        "pos-payment-policy-v1",
        "pos-payment-open-orders-v1",
        "pos-payment-reversal-targets-v2",
        "pos-discount-ledger-v1",
        "pos-inventory-authority-v1",
        "pos-inventory-order-lifecycle-catalog-v2",
        "pos-cash-shift-lifecycle-snapshot-v1",
        "pos-cash-read-v1",
        "pos-customer-read-v1",
        "pos-finance-read-v1",
        "pos-payments-read-v1",
        "pos-payment-state-read-v1",
        "pos-printer-settings-read-v1",
        "pos-qr-menu-read-v1",
        "pos-identity-settings-read-v1",
        "pos-stock-recipe-read-v1",
    };

    /// <summary>
    /// Source of the business id, local node id, device token and offline write settings. It is
    /// read fresh on each Create or CreateManagedLan call.
    /// </summary>
    private readonly ConfigurationService _configurationService;

    public HybridEdgeBundleAcquisitionRequestFactory(ConfigurationService configurationService)
    {
        _configurationService = configurationService
            ?? throw new ArgumentNullException(nameof(configurationService));
    }

    /// <summary>
    /// Returns either Created with an authority binding or Rejected with a reason; it does not
    /// throw for bad lease data. The branch id must be null, and trustedNowUtc must be a
    /// non-default UTC value.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequestFactoryResult Create(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        long? requestedBranchId,
        DateTimeOffset trustedNowUtc)
    {
        // The null-conditional lets a null lease fall through to ResolvePrincipalLeaseError, which
        // rejects it as principal lease required.
        if (authenticatedLease?.ManagedLanSessionBinding is not null)
        {
            return CreateManagedLan(authenticatedLease, requestedBranchId, trustedNowUtc);
        }

        // An empty string means no principal lease error. Any non-empty result is already a reason
        // constant and is returned as is.
        var principalLeaseError = ResolvePrincipalLeaseError(authenticatedLease);
        if (principalLeaseError.Length > 0)
        {
            return Reject(principalLeaseError);
        }

        if (requestedBranchId.HasValue)
        {
            return Reject(BranchNotSupportedReason);
        }

        // A non-zero offset is rejected even when the instant is correct. For example, 12:00+02:00
        // fails although it equals 10:00Z.
        if (trustedNowUtc == default || trustedNowUtc.Offset != TimeSpan.Zero)
        {
            return Reject(TrustedClockInvalidReason);
        }

        // On failure the out value is default, so leaseAuthority must not be used past this point
        // unless the call succeeded.
        if (!TryNormalizeLeaseAuthority(authenticatedLease, out var leaseAuthority))
        {
            return Reject(PrincipalLeaseInvalidReason);
        }

        var configuration = _configurationService.GetConfiguration();

        // The `is not > 0` pattern rejects both a null and a non-positive configured business id
        // before .Value is read.
        if (configuration.BusinessId is not > 0
            || configuration.BusinessId.Value != leaseAuthority.BusinessId)
        {
            return Reject(BusinessBindingMismatchReason);
        }

        // The configured node id must pass the same character and length rules as the lease's node
        // id, and it must match that id exactly under ordinal comparison.
        var nodeId = configuration.LocalNode?.NodeId;
        if (!HasSafeAuthorityIdentity(nodeId)
            || !string.Equals(nodeId, leaseAuthority.NodeId, StringComparison.Ordinal))
        {
            return Reject(NodeBindingMismatchReason);
        }

        if (!HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                configuration.DeviceToken,
                maximumLength: MaximumAuthorityIdentityLength))
        {
            return Reject(CloudCredentialUnavailableReason);
        }

        // A failure here returns the parser's own reason string unchanged.
        if (!HybridEdgePrincipalLeaseLocatorParser.TryReadAllowedBundleTypes(
                leaseAuthority.PrincipalLease,
                out var allowedBundleTypes,
                out var locatorFailure))
        {
            return Reject(locatorFailure);
        }

        // The widened set replaces the signed allowlist only inside the request. The original set
        // is not kept on the binding.
        var expandedBundleTypes = ExpandPairingLeaseAllowlistForCurrentRuntime(
            allowedBundleTypes);
        // The hash is taken from the parsed Guid, not from the raw user id string of the lease.
        var userScopeHash = EdgeUserScopeV1.ComputeSha256(leaseAuthority.UserId);
        var acquisitionRequest = new HybridEdgeBundleAcquisitionRequest(
            businessId: leaseAuthority.BusinessId,
            branchId: null,
            userScopeSha256: userScopeHash,
            roleVersion: leaseAuthority.RoleVersion,
            localDeviceId: leaseAuthority.DeviceId,
            deviceToken: configuration.DeviceToken,
            principalLease: leaseAuthority.PrincipalLease,
            allowedBundleTypes: expandedBundleTypes,
            nodeId: leaseAuthority.NodeId,
            userId: leaseAuthority.UserId,
            shiftReadAuthorization: null);
        // Bootstrap and catalog must both be acquirable for the request to be usable. A lease
        // whose allowlist lacks either one is rejected here as invalid.
        if (!acquisitionRequest.IsValidForBundleType("pos-bootstrap-v1")
            || !acquisitionRequest.IsValidForBundleType("pos-catalog-v1"))
        {
            return Reject(PrincipalLeaseInvalidReason);
        }

        // UserId uses the "D" Guid format, 36 characters with hyphens. Missing offline write
        // settings become an empty string or an empty array, so the binding never holds null for
        // them.
        var authorityBinding = new HybridEdgeBundleAcquisitionAuthorityBinding(
            BusinessId: leaseAuthority.BusinessId,
            BranchId: null,
            NodeId: leaseAuthority.NodeId,
            DeviceId: leaseAuthority.DeviceId,
            UserId: leaseAuthority.UserId.ToString("D"),
            UserScopeSha256: userScopeHash,
            RoleVersion: leaseAuthority.RoleVersion,
            PrincipalLeaseExpiresAtUtc: leaseAuthority.PrincipalLeaseExpiresAtUtc,
            AcquisitionRequest: acquisitionRequest,
            OfflineWriteProfileId: configuration.HybridEdge.OfflineWriteProfileId ?? string.Empty,
            OfflineWriteCommandContractSetSha256:
                configuration.HybridEdge.OfflineWriteCommandContractSetSha256 ?? string.Empty,
            OfflineWriteCommandTypes: ImmutableArray.CreateRange(
                configuration.HybridEdge.OfflineWriteCommandTypes
                ?? Array.Empty<string>()));

        return HybridEdgeBundleAcquisitionRequestFactoryResult.Created(authorityBinding);
    }

    /// <summary>
    /// Reached from Create when a managed LAN binding is present, and callable directly. It checks
    /// that the session binding and the principal lease agree field by field before it builds the
    /// request.
    /// </summary>
    internal HybridEdgeBundleAcquisitionRequestFactoryResult CreateManagedLan(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        long? requestedBranchId,
        DateTimeOffset trustedNowUtc)
    {
        // Requires a valid lease with both a binding and a non-empty session id. Any missing part
        // is reported as principal lease required.
        if (authenticatedLease is not { IsValid: true,
            ManagedLanSessionBinding: { } managedLanBinding,
            ManagedLanSessionId: { } managedSessionId }
            || managedSessionId == Guid.Empty)
        {
            return Reject(PrincipalLeaseRequiredReason);
        }

        // This runs only after the managed binding checks, so a lease without a binding never
        // reaches it on this path.
        var managedPrincipalLeaseError = ResolvePrincipalLeaseError(authenticatedLease);
        if (managedPrincipalLeaseError.Length > 0)
        {
            return Reject(managedPrincipalLeaseError);
        }

        if (requestedBranchId is not null)
        {
            return Reject(BranchNotSupportedReason);
        }

        if (trustedNowUtc == default || trustedNowUtc.Offset != TimeSpan.Zero)
        {
            return Reject(TrustedClockInvalidReason);
        }

        // After the clock policy check, the binding's timestamps must be UTC, and its user,
        // business, role version and fencing epoch must be non-empty or positive. The client
        // device id must already be in normalized form: an id that normalization would change is
        // rejected rather than rewritten.
        if (!HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(
                managedLanBinding,
                trustedNowUtc)
            || managedLanBinding.IssuedAtUtc.Offset != TimeSpan.Zero
            || managedLanBinding.ExpiresAtUtc.Offset != TimeSpan.Zero
            || managedLanBinding.UserId == Guid.Empty
            || managedLanBinding.BusinessId <= 0
            || managedLanBinding.RoleVersion <= 0
            || managedLanBinding.FencingEpoch <= 0
            || !HasSafeAuthorityIdentity(managedLanBinding.NodeId)
            || !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                managedLanBinding.ClientDeviceId,
                out var managedDeviceId)
            || !string.Equals(managedLanBinding.ClientDeviceId, managedDeviceId, StringComparison.Ordinal))
        {
            return Reject(PrincipalLeaseInvalidReason);
        }

        var configuration = _configurationService.GetConfiguration();
        if (configuration.BusinessId is not > 0
            || configuration.BusinessId.Value != managedLanBinding.BusinessId)
        {
            return Reject(BusinessBindingMismatchReason);
        }

        // The configured node must equal the node named by the session binding, by the same
        // ordinal rules as the lease path.
        var nodeId = configuration.LocalNode?.NodeId;
        if (!HasSafeAuthorityIdentity(nodeId)
            || !string.Equals(nodeId, managedLanBinding.NodeId, StringComparison.Ordinal))
        {
            return Reject(NodeBindingMismatchReason);
        }

        // Cross-checks the authenticated lease against the session binding: business, role
        // version, node, device and user must all agree. The lease expiry must be present and UTC.
        // Any mismatch is reported as credential unavailable, not as a binding mismatch.
        if (!HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                configuration.DeviceToken,
                maximumLength: MaximumAuthorityIdentityLength)
            || !HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                authenticatedLease.PrincipalLeaseToken,
                maximumLength: 8192)
            || authenticatedLease.PrincipalLeaseExpiresAtUtc is not
            {
                // The property pattern both requires the nullable expiry to have a value and
                // captures its offset for the UTC check that follows.
                Offset: var offset
            } principalLeaseExpiresAtUtc
            || offset != TimeSpan.Zero
            || authenticatedLease.BusinessId != managedLanBinding.BusinessId
            || authenticatedLease.RoleVersion != managedLanBinding.RoleVersion
            || !string.Equals(authenticatedLease.NodeId, managedLanBinding.NodeId, StringComparison.Ordinal)
            || !string.Equals(authenticatedLease.DeviceId, managedLanBinding.ClientDeviceId, StringComparison.Ordinal)
            || !string.Equals(
                authenticatedLease.UserId,
                managedLanBinding.UserId.ToString("D"),
                StringComparison.Ordinal))
        {
            return Reject(CloudCredentialUnavailableReason);
        }

        // The comparison is strict, so a lease that expires exactly at trustedNowUtc counts as
        // expired.
        if (principalLeaseExpiresAtUtc <= trustedNowUtc)
        {
            return Reject(PrincipalLeaseExpiredReason);
        }

        var userId = managedLanBinding.UserId.ToString("D");
        var userScopeHash = EdgeUserScopeV1.ComputeSha256(managedLanBinding.UserId);
        // The arguments are positional and include the managed session id. The full managed LAN
        // set is the allowlist, whatever the lease itself carries.
        var acquisitionRequest = new HybridEdgeBundleAcquisitionRequest(
            managedLanBinding.BusinessId,
            userScopeHash,
            managedLanBinding.RoleVersion,
            managedDeviceId,
            configuration.DeviceToken,
            authenticatedLease.PrincipalLeaseToken,
            managedSessionId,
            ManagedLanBundleTypes,
            managedLanBinding.NodeId,
            managedLanBinding.UserId,
            null);
        // Every one of the 22 managed bundle types must be acquirable, not only bootstrap and
        // catalog as on the pairing path.
        if (!ManagedLanBundleTypes.All(acquisitionRequest.IsValidForBundleType))
        {
            return Reject(PrincipalLeaseInvalidReason);
        }

        // Carries the session, identity, fencing epoch and validity window into the binding for
        // later authorization checks.
        var managedExpectation = new HybridEdgeManagedLanAuthorizationExpectation(
            managedSessionId,
            managedLanBinding.BusinessId,
            managedLanBinding.NodeId,
            managedDeviceId,
            managedLanBinding.UserId,
            managedLanBinding.RoleVersion,
            managedLanBinding.FencingEpoch,
            managedLanBinding.IssuedAtUtc,
            managedLanBinding.ExpiresAtUtc);
        return HybridEdgeBundleAcquisitionRequestFactoryResult.Created(
            new HybridEdgeBundleAcquisitionAuthorityBinding(
                BusinessId: managedLanBinding.BusinessId,
                BranchId: null,
                NodeId: managedLanBinding.NodeId,
                DeviceId: managedDeviceId,
                UserId: userId,
                UserScopeSha256: userScopeHash,
                RoleVersion: managedLanBinding.RoleVersion,
                PrincipalLeaseExpiresAtUtc: principalLeaseExpiresAtUtc,
                AcquisitionRequest: acquisitionRequest,
                OfflineWriteProfileId: configuration.HybridEdge.OfflineWriteProfileId ?? string.Empty,
                OfflineWriteCommandContractSetSha256:
                    configuration.HybridEdge.OfflineWriteCommandContractSetSha256 ?? string.Empty,
                OfflineWriteCommandTypes: ImmutableArray.CreateRange(
                    configuration.HybridEdge.OfflineWriteCommandTypes
                    ?? Array.Empty<string>()),
                ManagedLanExpectation: managedExpectation));
    }

    /// <summary>
    /// Plain constant pattern matching uses ordinal comparison. Reasons outside this set, including
    /// CreatedReason and any other string, return false.
    /// </summary>
    internal static bool IsAllowlistedFailureReason(string reason)
    {
        return reason is BranchNotSupportedReason
            or PrincipalLeaseRequiredReason
            or TrustedClockInvalidReason
            or PrincipalLeaseExpiredReason
            or PrincipalLeaseInvalidReason
            or PrincipalLeaseLocatorRequestInvalidReason
            or PrincipalLeaseLocatorMalformedReason
            or PrincipalLeaseLocatorScopeDeniedReason
            or PrincipalLeaseHeaderInvalidReason
            or PrincipalLeaseClaimsInvalidReason
            or BusinessBindingMismatchReason
            or NodeBindingMismatchReason
            or CloudCredentialUnavailableReason;
    }

    private static HybridEdgeBundleAcquisitionRequestFactoryResult Reject(string reason)
    {
        return HybridEdgeBundleAcquisitionRequestFactoryResult.Rejected(reason);
    }

    /// <summary>
    /// Switch arms run in order. A deny reason of "principal_lease_expired" maps to expired. Any
    /// other non-empty deny reason maps to invalid. An empty or null deny reason falls through to
    /// the token check, then the expiry check. Only a valid lease with a non-blank token and an
    /// expiry yields the empty string.
    /// </summary>
    private static string ResolvePrincipalLeaseError(LocalNodeDeviceLeaseValidationResult? lease)
    {
        if (lease is null || !lease.IsValid)
        {
            return PrincipalLeaseRequiredReason;
        }

        return lease.PrincipalLeaseDenyReason switch
        {
            "principal_lease_expired" => PrincipalLeaseExpiredReason,
            "principal_lease_invalid" => PrincipalLeaseInvalidReason,
            "principal_lease_missing" => PrincipalLeaseRequiredReason,
            {} value when value.Length > 0 => PrincipalLeaseInvalidReason,
            _ when string.IsNullOrWhiteSpace(lease.PrincipalLeaseToken)
                => PrincipalLeaseRequiredReason,
            _ when lease.PrincipalLeaseExpiresAtUtc is null
                => PrincipalLeaseInvalidReason,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Holds lease fields after they are parsed and checked: positive ids, a Guid user id, a
    /// normalized device id and a UTC expiry.
    /// </summary>
    private readonly record struct LeaseAuthority(
        int BusinessId,
        string NodeId,
        string DeviceId,
        Guid UserId,
        int RoleVersion,
        string PrincipalLease,
        DateTimeOffset PrincipalLeaseExpiresAtUtc);

    /// <summary>
    /// Returns false, with a default authority, on the first field that fails. Only then are the
    /// nullable business id and role version read through .Value.
    /// </summary>
    private static bool TryNormalizeLeaseAuthority(
        LocalNodeDeviceLeaseValidationResult lease,
        out LeaseAuthority authority)
    {
        authority = default;
        if (lease.BusinessId is not > 0
            || lease.RoleVersion is not > 0
            || !HasSafeAuthorityIdentity(lease.NodeId)
            || !Guid.TryParse(lease.UserId, out var userId)
            || userId == Guid.Empty
            || !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                lease.DeviceId,
                out var normalizedDeviceId)
            || !string.Equals(lease.DeviceId, normalizedDeviceId, StringComparison.Ordinal)
            || !HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                lease.PrincipalLeaseToken,
                maximumLength: 8192)
            || lease.PrincipalLeaseExpiresAtUtc is not { } expiresAtUtc)
        {
            return false;
        }

        // The expiry is converted with ToUniversalTime, so a lease expiry given with any offset is
        // accepted here and stored as UTC.
        authority = new LeaseAuthority(
            lease.BusinessId.Value,
            lease.NodeId,
            normalizedDeviceId,
            userId,
            lease.RoleVersion.Value,
            lease.PrincipalLeaseToken,
            expiresAtUtc.ToUniversalTime());
        return true;
    }

    /// <summary>
    /// Example: a lease with bootstrap, catalog and pos-floor-v2 is widened to all 22 managed
    /// types. A lease with bootstrap, catalog and a kind not in that set is returned as signed. A
    /// lease without catalog is also returned unchanged.
    /// </summary>
    private static IReadOnlySet<string> ExpandPairingLeaseAllowlistForCurrentRuntime(
        IReadOnlySet<string> allowedBundleTypes)
    {
        // A lease that carries bootstrap + catalog and only known bundle kinds is
        // widened to the full set the current runtime consumes; any other lease
        // keeps its signed allowlist unchanged.
        return allowedBundleTypes.Count == 0
            || !allowedBundleTypes.Contains("pos-bootstrap-v1")
            || !allowedBundleTypes.Contains("pos-catalog-v1")
            || !allowedBundleTypes.All(ManagedLanBundleTypes.Contains)
            ? allowedBundleTypes
            : ManagedLanBundleTypes;
    }

    /// <summary>
    /// Accepts 1 to 256 characters drawn only from ASCII letters, digits and `.`, `_`, `~`, `-`,
    /// the URI unreserved set. For example, "node-01" passes, while "node 01" and "nodé" fail.
    /// </summary>
    private static bool HasSafeAuthorityIdentity(string? value)
    {
        // Rejects null, blank and overlong values before the character loop runs, so the loop
        // never sees an empty string.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > MaximumAuthorityIdentityLength
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var ch in value)
        {
            var safe = ch is >= 'A' and <= 'Z'
                || ch is >= 'a' and <= 'z'
                || ch is >= '0' and <= '9'
                || ch is '.' or '_' or '~' or '-';
            if (!safe)
            {
                return false;
            }
        }

        return true;
    }
}
