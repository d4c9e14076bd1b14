/*
 * Decides whether an authenticated local lease may read a shift-continuation bundle and, if so,
 * builds a HybridEdgeBundleShiftReadAuthorizationV1 for it. ResolveAsync first compares the
 * caller's configuration with the live one. It then pairs the lease with the current managed LAN
 * session when one is bound, builds the acquisition binding and principal locator, reads the open
 * cash shift and loads the stored authority scope. Before returning, it re-reads configuration,
 * shift, session and lease. Each failed check yields null rather than an exception, and
 * IsCurrentAsync reuses ResolveAsync to test an authorization issued earlier.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Resolves offline shift bundle-read authorization for clients after local
/// authentication. The authenticated lease, live local shift scope and durable
/// scoped authority must resolve to the exact same bundle-read authorization.
/// </summary>
internal sealed class HybridEdgeFullOfflineShiftReadAuthorizationResolverV1
    : IHybridEdgeFullOfflineShiftReadAuthorizationResolverV1
{
    /// <summary>
    /// Domain string hashed first in the fallback revision digest, so that digest cannot coincide
    /// with a digest built the same way under another domain.
    /// </summary>
    private const string LocalLeaseRevisionDigestDomain =
        "DraviLin.HybridEdge.LocalDeviceLeaseRevision.v1";

    /// <summary>
    /// No byte-order mark, and throwOnInvalid is true, so a string with a lone surrogate throws an
    /// ArgumentException-derived exception instead of being silently replaced; ResolveAsync's
    /// filter turns that into a null result.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeFullOfflineCurrentCashShiftV1 _currentCashShift;
    private readonly HybridEdgeFullOfflineShiftAuthorityStoreV1 _authorityStore;
    private readonly LocalNodeDeviceLeaseService _deviceLeaseService;
    private readonly IHybridEdgeLanPrincipalSessionResolver _lanPrincipalSessionResolver;

    public HybridEdgeFullOfflineShiftReadAuthorizationResolverV1(
        ConfigurationService configurationService,
        IHybridEdgeFullOfflineCurrentCashShiftV1 currentCashShift,
        HybridEdgeFullOfflineShiftAuthorityStoreV1 authorityStore,
        LocalNodeDeviceLeaseService deviceLeaseService,
        IHybridEdgeLanPrincipalSessionResolver lanPrincipalSessionResolver)
    {
        _configurationService = configurationService
            ?? throw new ArgumentNullException(nameof(configurationService));
        _currentCashShift = currentCashShift
            ?? throw new ArgumentNullException(nameof(currentCashShift));
        _authorityStore = authorityStore ?? throw new ArgumentNullException(nameof(authorityStore));
        _deviceLeaseService = deviceLeaseService ?? throw new ArgumentNullException(nameof(deviceLeaseService));
        _lanPrincipalSessionResolver = lanPrincipalSessionResolver
            ?? throw new ArgumentNullException(nameof(lanPrincipalSessionResolver));
    }

    /// <summary>
    /// Returns null for every denial; it throws only for a null configuration, cancellation, or an
    /// exception type outside the catch filter below.
    /// </summary>
    public async ValueTask<HybridEdgeBundleShiftReadAuthorizationV1?> ResolveAsync(
        Configuration? configuration,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        string bundleType,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        cancellationToken.ThrowIfCancellationRequested();

        // Cheap gates before any service call: authority must be required by the caller's
        // configuration, the bundle type must map to a shift continuation contract version, the
        // trusted clock must be set and carry a zero offset, and the lease must be valid.
        if (!HybridEdgeFullOfflineShiftAuthorityAdmissionV1.RequiresAuthority(configuration)
            || !FullOfflineShiftAuthorityProfileV1.TryGetShiftContinuationContractVersion(
                bundleType,
                out var contractVersion)
            || trustedNowUtc == default
            || trustedNowUtc.Offset != TimeSpan.Zero
            || authenticatedLease is null
            || !authenticatedLease.IsValid)
        {
            return null;
        }

        try
        {
            // The caller's configuration may be stale, so it must agree field by field with the
            // live one before anything else is resolved.
            var currentConfiguration = _configurationService.GetConfiguration();
            if (!HasSameAuthorityConfiguration(configuration, currentConfiguration))
            {
                return null;
            }

            LocalNodeDeviceLeaseValidationResult pairedLease;
            var managedSession = authenticatedLease.ManagedLanSessionBinding;
            var sessionId = authenticatedLease.ManagedLanSessionId;
            // A lease without a managed session binding is used directly, but it must not also
            // carry a session id; a lone id with no binding is treated as inconsistent.
            if (managedSession is null)
            {
                if (sessionId.HasValue)
                {
                    return null;
                }
                pairedLease = authenticatedLease;
            }
            else
            {
                // A bound session requires a non-empty session id, formatted as "D" (hyphenated,
                // no braces) for the resolver lookup.
                if (sessionId is not { } exactSessionId || exactSessionId == Guid.Empty)
                {
                    return null;
                }
                var currentSession = _lanPrincipalSessionResolver.Resolve(
                    authenticatedLease,
                    exactSessionId.ToString("D"));
                // The live session must equal the bound one in every field, still be current, and
                // agree with the lease's business, role version, node, device and user within its
                // issued/expires window.
                if (!ManagedLanSessionMatchesExactly(currentSession, managedSession)
                    || !_lanPrincipalSessionResolver.IsCurrent(currentSession)
                    || !MatchesManagedLanSession(authenticatedLease, currentSession, exactSessionId, trustedNowUtc))
                {
                    return null;
                }
                // From here on the freshly resolved session is the reference, and it is compared
                // again in the settle step.
                managedSession = currentSession;
                // A missing paired lease becomes an Invalid result so MatchesPairedLease fails on
                // IsValid instead of dereferencing null.
                pairedLease = await _deviceLeaseService
                    .ResolveCurrentPairedLeaseAsync(currentSession, cancellationToken)
                    .ConfigureAwait(false)
                    ?? LocalNodeDeviceLeaseValidationResult.Invalid("paired_local_device_lease_missing");
                if (!MatchesPairedLease(pairedLease, currentSession))
                {
                    return null;
                }
            }

            // Both managed and unmanaged paths converge here; this check guarantees
            // LeaseExpiresAtUtc has a value, which the return statement relies on.
            if (!IsCurrentLocalAuthorityLease(pairedLease, trustedNowUtc))
            {
                return null;
            }

            // A new factory is built per call over the same configuration service; no branch is
            // requested, so the factory decides the branch from the lease.
            var bindingResult = new HybridEdgeBundleAcquisitionRequestFactory(
                    _configurationService)
                .Create(pairedLease, requestedBranchId: null, trustedNowUtc);
            // The binding must exist and suit this bundle type, the live device id must be
            // non-empty, the binding's user id must parse as a non-empty "D" GUID, and the runtime
            // policy revision must be positive because CreateExpectation unwraps it.
            if (!bindingResult.IsCreated
                || bindingResult.Binding is not { } binding
                || !binding.AcquisitionRequest.IsValidForBundleType(bundleType)
                || currentConfiguration.DeviceId is not { } localDeviceId
                || localDeviceId == Guid.Empty
                || !Guid.TryParseExact(binding.UserId, "D", out var userId)
                || userId == Guid.Empty
                || !(currentConfiguration.HybridEdge.RuntimePolicyRevision is > 0))
            {
                return null;
            }

            // The principal lease inside the acquisition request is located only if it matches
            // every expected identity field and expiry taken from the binding.
            var principalResult = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
                binding.AcquisitionRequest.PrincipalLease,
                new HybridEdgePrincipalLeaseLocatorExpectation(
                    localDeviceId,
                    binding.BusinessId,
                    binding.NodeId,
                    binding.DeviceId,
                    userId,
                    binding.RoleVersion,
                    binding.PrincipalLeaseExpiresAtUtc));
            if (!principalResult.IsLocated || principalResult.Locator is not { } principal)
            {
                return null;
            }

            var cashShift = await _currentCashShift
                .ReadAsync(pairedLease, cancellationToken)
                .ConfigureAwait(false);
            // Only an open shift with a non-empty sync id can anchor a read authorization.
            if (cashShift is null
                || !cashShift.IsOpen
                || cashShift.CashShiftSyncId == Guid.Empty)
            {
                return null;
            }

            // The expectation carries the live shift's sync id, while the shift id and version are
            // passed as zero.
            var expectation = CreateExpectation(
                currentConfiguration,
                binding,
                principal,
                userId,
                cashShift.CashShiftSyncId,
                cashShiftId: 0,
                cashShiftVersion: 0);
            var loaded = await _authorityStore.LoadAsync(
                    expectation,
                    trustedNowUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            // The stored scope must name a real shift rather than the no-shift placeholder, allow
            // this bundle type and contract version, match the live sync id, still be open, and
            // expire no later than the principal lease.
            if (loaded is null
                || HybridEdgeNoShiftYetPlaceholderV1.IsPlaceholder(
                    loaded.Scope.CashShiftId)
                || !loaded.AllowsShiftReadContinuation(bundleType, contractVersion)
                || loaded.Scope.CashShiftSyncId != cashShift.CashShiftSyncId
                || !loaded.Scope.CashShiftIsOpen
                || loaded.ExpiresAtUtc > binding.PrincipalLeaseExpiresAtUtc)
            {
                return null;
            }

            // All earlier awaits have completed. Re-read the complete local
            // configuration, current live shift and device lease immediately
            // before returning a route authorization, instead of carrying
            // stale values across the final current/expired evidence checks.
            var settledConfiguration = _configurationService.GetConfiguration();
            var settledCashShift = await _currentCashShift
                .ReadAsync(pairedLease, cancellationToken)
                .ConfigureAwait(false);
            // Compared against the configuration already matched to the caller's, so a change to
            // the live configuration during the awaits fails here; the shift re-read must compare
            // equal to the first read and still be open.
            if (!HasSameAuthorityConfiguration(currentConfiguration, settledConfiguration)
                || settledCashShift != cashShift
                || settledCashShift is null
                || !settledCashShift.IsOpen)
            {
                return null;
            }

            // For a managed session the session and paired lease are resolved once more. An
            // unmanaged lease has no session to re-check, so its pairedLease is only revalidated
            // by the earlier checks.
            if (managedSession is not null)
            {
                var expectedManagedSession = managedSession;
                var currentManagedSession = _lanPrincipalSessionResolver.Resolve(
                    authenticatedLease,
                    sessionId!.Value.ToString("D"));
                if (!ManagedLanSessionMatchesExactly(currentManagedSession, expectedManagedSession)
                    || !_lanPrincipalSessionResolver.IsCurrent(currentManagedSession))
                {
                    return null;
                }
                var currentManagedLease = await _deviceLeaseService
                    .ResolveCurrentPairedLeaseAsync(currentManagedSession, cancellationToken)
                    .ConfigureAwait(false)
                    ?? LocalNodeDeviceLeaseValidationResult.Invalid("paired_local_device_lease_missing");
                // The re-resolved lease must match the one used for the binding exactly, including
                // the principal token and the revision digest compared in fixed time.
                if (!LocalLeaseMatchesExactly(currentManagedLease, pairedLease))
                {
                    return null;
                }
            }

            // Positional arguments: the fourth is always null here, and the session fields are
            // null for an unmanaged lease.
            return new HybridEdgeBundleShiftReadAuthorizationV1(
                loaded.Scope,
                bundleType,
                contractVersion,
                null,
                binding.UserScopeSha256,
                loaded.IssuedAtUtc,
                loaded.ExpiresAtUtc,
                pairedLease.LeaseExpiresAtUtc!.Value,
                binding.PrincipalLeaseExpiresAtUtc,
                sessionId,
                managedSession?.FencingEpoch,
                managedSession?.ExpiresAtUtc,
                ComputeLocalDeviceLeaseRevisionSha256(pairedLease),
                loaded.PayloadSha256);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or CryptographicException
            or IOException
            or FormatException
            or OverflowException
            or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Re-runs ResolveAsync with the bundle type stored in the authorization and lets
    /// HasSameAuthorization decide. A null fresh result is passed through unchanged, so the outcome
    /// for a denied re-resolution rests on that method.
    /// </summary>
    public async ValueTask<bool> IsCurrentAsync(
        Configuration? configuration,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        HybridEdgeBundleShiftReadAuthorizationV1 authorization,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        var current = await ResolveAsync(
                configuration,
                authenticatedLease,
                authorization.BundleType,
                trustedNowUtc,
                cancellationToken)
            .ConfigureAwait(false);
        return authorization.HasSameAuthorization(current);
    }


    /// <summary>
    /// The validity window is half-open. A session issued at 10:00 and expiring at 11:00 passes at
    /// 10:00 and fails at exactly 11:00. The lease's user id string must equal the session GUID in
    /// "D" form with ordinal comparison, so casing differences fail.
    /// </summary>
    private static bool MatchesManagedLanSession(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        HybridEdgeLanPrincipalSessionBindingV1 session,
        Guid sessionId,
        DateTimeOffset trustedNowUtc)
    {
        return sessionId != Guid.Empty
            && session.IssuedAtUtc <= trustedNowUtc
            && trustedNowUtc < session.ExpiresAtUtc
            && authenticatedLease.BusinessId == session.BusinessId
            && authenticatedLease.RoleVersion == session.RoleVersion
            && string.Equals(authenticatedLease.NodeId, session.NodeId, StringComparison.Ordinal)
            && string.Equals(authenticatedLease.DeviceId, session.ClientDeviceId, StringComparison.Ordinal)
            && string.Equals(
                authenticatedLease.UserId,
                session.UserId.ToString("D"),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Every field must be equal, and Permissions are compared in order with ordinal comparison, so
    /// the same permissions in a different order count as a mismatch.
    /// </summary>
    private static bool ManagedLanSessionMatchesExactly(
        HybridEdgeLanPrincipalSessionBindingV1? current,
        HybridEdgeLanPrincipalSessionBindingV1 expected)
    {
        return current is not null
            && current.UserId == expected.UserId
            && current.BusinessId == expected.BusinessId
            && current.RoleVersion == expected.RoleVersion
            && current.FencingEpoch == expected.FencingEpoch
            && current.IssuedAtUtc == expected.IssuedAtUtc
            && current.ExpiresAtUtc == expected.ExpiresAtUtc
            && string.Equals(current.ClientDeviceId, expected.ClientDeviceId, StringComparison.Ordinal)
            && string.Equals(
                current.ClientKeyThumbprint,
                expected.ClientKeyThumbprint,
                StringComparison.Ordinal)
            && string.Equals(current.NodeId, expected.NodeId, StringComparison.Ordinal)
            && current.Permissions.SequenceEqual(expected.Permissions, StringComparer.Ordinal);
    }

    /// <summary>
    /// Beyond identity fields, the paired lease must carry no principal deny reason and a stored
    /// revision digest in lowercase hex, which later lets ComputeLocalDeviceLeaseRevisionSha256
    /// return it unchanged.
    /// </summary>
    private static bool MatchesPairedLease(
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgeLanPrincipalSessionBindingV1 session)
    {
        return lease.IsValid
            && lease.PrincipalLeaseDenyReason is null
            && IsLowercaseSha256(lease.LocalLeaseRevisionSha256)
            && lease.BusinessId == session.BusinessId
            && lease.RoleVersion == session.RoleVersion
            && string.Equals(lease.NodeId, session.NodeId, StringComparison.Ordinal)
            && string.Equals(lease.DeviceId, session.ClientDeviceId, StringComparison.Ordinal)
            && string.Equals(lease.UserId, session.UserId.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Both the local lease and the principal lease must be unexpired at trustedNowUtc (strictly
    /// before expiry), with positive business id and role version and a non-blank principal token.
    /// </summary>
    private static bool IsCurrentLocalAuthorityLease(
        LocalNodeDeviceLeaseValidationResult lease,
        DateTimeOffset trustedNowUtc)
    {
        return lease.IsValid
            && lease.BusinessId is > 0
            && lease.RoleVersion is > 0
            && lease.LeaseExpiresAtUtc is { } localExpiresAtUtc
            && trustedNowUtc < localExpiresAtUtc
            && lease.PrincipalLeaseExpiresAtUtc is { } principalExpiresAtUtc
            && trustedNowUtc < principalExpiresAtUtc
            && lease.PrincipalLeaseDenyReason is null
            && !string.IsNullOrWhiteSpace(lease.PrincipalLeaseToken);
    }

    /// <summary>
    /// Plain fields use ordinal comparison. The principal token and the revision digest use
    /// fixed-time helpers, so their comparison time does not depend on where they first differ.
    /// </summary>
    private static bool LocalLeaseMatchesExactly(
        LocalNodeDeviceLeaseValidationResult? current,
        LocalNodeDeviceLeaseValidationResult expected)
    {
        return current is not null
            && current.IsValid
            && current.BusinessId == expected.BusinessId
            && current.RoleVersion == expected.RoleVersion
            && current.LeaseExpiresAtUtc == expected.LeaseExpiresAtUtc
            && current.PrincipalLeaseExpiresAtUtc == expected.PrincipalLeaseExpiresAtUtc
            && string.Equals(current.NodeId, expected.NodeId, StringComparison.Ordinal)
            && string.Equals(current.DeviceId, expected.DeviceId, StringComparison.Ordinal)
            && string.Equals(current.UserId, expected.UserId, StringComparison.Ordinal)
            && string.Equals(current.DenyReason, expected.DenyReason, StringComparison.Ordinal)
            && string.Equals(current.RoleSnapshotJson, expected.RoleSnapshotJson, StringComparison.Ordinal)
            && string.Equals(current.PermissionsHash, expected.PermissionsHash, StringComparison.Ordinal)
            && FixedTimeCredentialEquals(
                current.PrincipalLeaseToken,
                expected.PrincipalLeaseToken)
            && string.Equals(
                current.PrincipalLeaseDenyReason,
                expected.PrincipalLeaseDenyReason,
                StringComparison.Ordinal)
            && FixedTimeSha256Equals(
                current.LocalLeaseRevisionSha256,
                expected.LocalLeaseRevisionSha256);
    }

    private static bool FixedTimeCredentialEquals(string? current, string? expected)
    {
        // Blank or null values never compare equal, even to each other.
        if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }

        byte[]? currentBytes = null;
        byte[]? expectedBytes = null;
        byte[]? currentDigest = null;
        byte[]? expectedDigest = null;
        try
        {
            // Hashing both sides yields two 32-byte buffers, so FixedTimeEquals always compares
            // equal lengths whatever the token lengths are; equal digests mean equal tokens
            // barring a SHA-256 collision.
            currentBytes = StrictUtf8.GetBytes(current);
            expectedBytes = StrictUtf8.GetBytes(expected);
            currentDigest = SHA256.HashData(currentBytes);
            expectedDigest = SHA256.HashData(expectedBytes);
            return CryptographicOperations.FixedTimeEquals(currentDigest, expectedDigest);
        }
        finally
        {
            // Every buffer that was allocated is zeroed, including when encoding throws partway
            // through and later buffers are still null.
            if (currentBytes is not null)
            {
                CryptographicOperations.ZeroMemory(currentBytes);
            }

            if (expectedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(expectedBytes);
            }

            if (currentDigest is not null)
            {
                CryptographicOperations.ZeroMemory(currentDigest);
            }

            if (expectedDigest is not null)
            {
                CryptographicOperations.ZeroMemory(expectedDigest);
            }
        }
    }

    /// <summary>
    /// Returns the stored digest when it is well-formed lowercase hex. Otherwise it hashes the
    /// lease fields in a fixed order, and that order, the presence flags and length prefixes all
    /// determine the result.
    /// </summary>
    private static string ComputeLocalDeviceLeaseRevisionSha256(
        LocalNodeDeviceLeaseValidationResult lease)
    {
        // For example, 64 lowercase hex characters are returned as is, while the same value in
        // uppercase fails the check and the digest is recomputed.
        if (IsLowercaseSha256(lease.LocalLeaseRevisionSha256))
        {
            return lease.LocalLeaseRevisionSha256!;
        }

        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendDigestComponent(digest, LocalLeaseRevisionDigestDomain);
        // Validity is encoded as the one-character string "1" or "0".
        AppendDigestComponent(digest, lease.IsValid ? "1" : "0");
        AppendDigestComponent(digest, lease.DeviceId);
        AppendDigestComponent(digest, lease.UserId);
        AppendDigestComponent(digest, FormatUtcTicks(lease.LeaseExpiresAtUtc));
        AppendDigestComponent(digest, lease.DenyReason);
        AppendDigestComponent(digest, lease.NodeId);
        AppendDigestComponent(
            digest,
            lease.BusinessId?.ToString(CultureInfo.InvariantCulture));
        AppendDigestComponent(digest, lease.RoleSnapshotJson);
        AppendDigestComponent(
            digest,
            lease.RoleVersion?.ToString(CultureInfo.InvariantCulture));
        AppendDigestComponent(digest, lease.PermissionsHash);
        AppendDigestComponent(digest, lease.PrincipalLeaseToken);
        AppendDigestComponent(digest, FormatUtcTicks(lease.PrincipalLeaseExpiresAtUtc));
        AppendDigestComponent(digest, lease.PrincipalLeaseDenyReason);
        var bytes = digest.GetHashAndReset();
        try
        {
            // Produces 64 lowercase hex characters, the same form IsLowercaseSha256 accepts.
            return Convert.ToHexStringLower(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Converts to UTC ticks, so two values naming the same instant under different offsets format
    /// identically; null stays null and is hashed as absent.
    /// </summary>
    private static string? FormatUtcTicks(DateTimeOffset? value)
    {
        return value?.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts exactly 64 characters in 0-9 and a-f. For example, a 64-character value with one 'A'
    /// fails, and so does a 63-character value.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
    {
        return value is { Length: 64 }
            && value.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static bool FixedTimeSha256Equals(string? current, string? expected)
    {
        // Both inputs must be well-formed, so FromHexString cannot throw here and yields 32 bytes
        // for each side.
        if (!IsLowercaseSha256(current) || !IsLowercaseSha256(expected))
        {
            return false;
        }
        var currentBytes = Convert.FromHexString(current!);
        var expectedBytes = Convert.FromHexString(expected!);
        try
        {
            return CryptographicOperations.FixedTimeEquals(currentBytes, expectedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(currentBytes);
            CryptographicOperations.ZeroMemory(expectedBytes);
        }
    }

    /// <summary>
    /// Each value is written as a presence byte, and if present, a 4-byte little-endian length and
    /// its UTF-8 bytes. Null writes 00 while "" writes 01 00 00 00 00, so they differ. "ab" writes
    /// 01 02 00 00 00 61 62. The length prefix keeps ("ab","c") and ("a","bc") from producing the
    /// same stream.
    /// </summary>
    private static void AppendDigestComponent(IncrementalHash digest, string? value)
    {
        Span<byte> presence = stackalloc byte[1] { value is null ? (byte)0 : (byte)1 };
        digest.AppendData(presence);
        if (value is null)
        {
            return;
        }
        // Strict encoding throws on a lone surrogate, so a malformed string cannot hash the same
        // as a replaced one.
        var bytes = StrictUtf8.GetBytes(value);
        try
        {
            Span<byte> length = stackalloc byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
            digest.AppendData(length);
            digest.AppendData(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Builds the identity the stored authority must match: binding and principal identity, the
    /// shift values passed in, an open shift, the configuration revisions, a fixed literal and the
    /// profile's command tuple digest. RuntimePolicyRevision is unwrapped, so callers must have
    /// checked that it has a value.
    /// </summary>
    private static HybridEdgeFullOfflineShiftAuthorityExpectationV1 CreateExpectation(
        Configuration configuration,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePrincipalLeaseLocator principal,
        Guid userId,
        Guid cashShiftSyncId,
        int cashShiftId,
        long cashShiftVersion)
    {
        return new HybridEdgeFullOfflineShiftAuthorityExpectationV1(
            binding.BusinessId,
            userId,
            binding.NodeId,
            binding.DeviceId,
            principal.CloudBridgeDeviceId,
            principal.BridgeTokenId,
            principal.ParentPrincipalLeaseId,
            binding.RoleVersion,
            cashShiftId,
            cashShiftSyncId,
            cashShiftVersion,
            CashShiftIsOpen: true,
            configuration.DeviceSessionRevision,
            configuration.HybridEdge.RuntimePolicyRevision!.Value,
            "HybridEdgePosBranchOperationsCurrent",
            FullOfflineShiftAuthorityProfileV1.CommandTupleSha256);
    }

    /// <summary>
    /// Range checks apply to the left side; the right side passes them through equality. The
    /// profile tuple is validated on the left and compared ordinally with the right. The command
    /// type set is validated separately on both sides rather than compared between them.
    /// </summary>
    private static bool HasSameAuthorityConfiguration(
        Configuration left,
        Configuration right)
    {
        return left.BusinessId is > 0
            && left.BusinessId == right.BusinessId
            && left.DeviceId is { } leftDevice
            && leftDevice != Guid.Empty
            && left.DeviceId == right.DeviceId
            && left.DeviceSessionRevision > 0
            && left.DeviceSessionRevision == right.DeviceSessionRevision
            && left.HybridEdge.RuntimePolicyRevision is > 0
            && left.HybridEdge.RuntimePolicyRevision == right.HybridEdge.RuntimePolicyRevision
            && string.Equals(left.LocalNode.NodeId, right.LocalNode.NodeId, StringComparison.Ordinal)
            && HybridEdgeFullOfflineCurrentProfile.HasExactTuple(
                left.HybridEdge.OfflineWriteProfileId,
                left.HybridEdge.OfflineWriteCommandContractSetSha256)
            && string.Equals(
                left.HybridEdge.OfflineWriteProfileId,
                right.HybridEdge.OfflineWriteProfileId,
                StringComparison.Ordinal)
            && string.Equals(
                left.HybridEdge.OfflineWriteCommandContractSetSha256,
                right.HybridEdge.OfflineWriteCommandContractSetSha256,
                StringComparison.Ordinal)
            && HybridEdgePosFullOfflineReleaseAdmissionV1.HasExactOfflineWriteCommandTypes(
                left.HybridEdge.OfflineWriteCommandTypes)
            && HybridEdgePosFullOfflineReleaseAdmissionV1.HasExactOfflineWriteCommandTypes(
                right.HybridEdge.OfflineWriteCommandTypes);
    }

    /// <summary>
    /// Returns fixed text without any field values, so logging the resolver exposes no
    /// configuration or credentials.
    /// </summary>
    public override string ToString()
    {
        return "HybridEdgeFullOfflineShiftReadAuthorizationResolverV1 { " +
               "Authority = [PROTECTED], Credentials = [REDACTED] }";
    }
}
