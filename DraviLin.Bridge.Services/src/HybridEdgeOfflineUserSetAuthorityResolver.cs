using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Finds a user in the offline user set that the lease's verified "pos-bootstrap-v1" bundle
/// carries. The user must be listed under its user scope and the identifier it signed in with;
/// anything unverified, out of scope or out of time resolves to null.
/// </summary>
internal sealed class HybridEdgeOfflineUserSetAuthorityResolver
{
    private const string BootstrapBundleType = "pos-bootstrap-v1";
    private readonly HybridEdgeBundleAcquisitionRequestFactory _requestFactory;
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    internal HybridEdgeOfflineUserSetAuthorityResolver(
        HybridEdgeBundleAcquisitionRequestFactory requestFactory,
        ILocalNodeEdgeBundleAcquisition acquisition)
    {
        ArgumentNullException.ThrowIfNull(requestFactory);
        ArgumentNullException.ThrowIfNull(acquisition);
        _requestFactory = requestFactory;
        _acquisition = acquisition;
    }

    /// <summary>
    /// The offline user scope of a user id; throws ArgumentException for an id that is not a GUID.
    /// </summary>
    internal static string ComputeUserScopeSha256(string userId) =>
        HybridEdgeOfflineUserVerifierKdfV1.ComputeUserScopeSha256(userId);

    /// <summary>
    /// requireFresh acquires the bundle the normal way (refreshed from the cloud when due);
    /// otherwise only the verified cache is read.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserSetAuthorityV1?> ResolveAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        string userScopeSha256,
        string identifierSha256,
        DateTimeOffset nowUtc,
        bool requireFresh,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        if (!HybridEdgeOfflineUserVerifierKdfV1.IsLowercaseSha256(userScopeSha256)
            || !HybridEdgeOfflineUserVerifierKdfV1.IsLowercaseSha256(identifierSha256))
            return null;
        var created = _requestFactory.Create(lease, null, nowUtc);
        if (!created.IsCreated || created.Binding is not { } binding)
            return null;
        var request = binding.AcquisitionRequest;
        var acquired = await (requireFresh
                ? _acquisition.AcquireAsync(BootstrapBundleType, request, cancellationToken)
                : _acquisition.AcquireCachedAsync(BootstrapBundleType, request, cancellationToken))
            .ConfigureAwait(false);
        if (!acquired.IsAvailable || acquired.VerifiedEnvelope is not { } envelope)
            return null;
        var manifest = envelope.Manifest;
        if (!string.Equals(manifest.BundleType, BootstrapBundleType, StringComparison.Ordinal)
            || manifest.BusinessId != binding.BusinessId
            || manifest.BranchId.HasValue
            || manifest.RoleVersion != binding.RoleVersion
            || !string.Equals(manifest.UserScopeSha256, binding.UserScopeSha256, StringComparison.Ordinal))
            return null;

        PosOfflineUserSetV1 users;
        byte[]? payload = null;
        try
        {
            payload = envelope.DecodeCanonicalPayloadUtf8();
            users = PosBootstrapPayloadV1Validator.ParseAndValidate(
                payload, binding.BusinessId, binding.UserScopeSha256, binding.RoleVersion).OfflineUsers;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.Text.Json.JsonException or NotSupportedException or OverflowException or FormatException)
        {
            return null;
        }
        finally
        {
            if (payload is not null)
                CryptographicOperations.ZeroMemory(payload);
        }

        var principal = users.Users.FirstOrDefault(user =>
            string.Equals(user.UserScopeSha256, userScopeSha256, StringComparison.Ordinal)
            && user.IdentifierSha256s.Contains(identifierSha256, StringComparer.Ordinal));
        var validUntil = users.ValidUntilUtc <= manifest.StaleUntilUtc ? users.ValidUntilUtc : manifest.StaleUntilUtc;
        if (principal is null || users.CapturedAtUtc > nowUtc || validUntil <= nowUtc)
            return null;
        return new HybridEdgeOfflineUserSetAuthorityV1(
            principal,
            users.CapturedAtUtc,
            validUntil,
            users.RosterVersionSha256,
            manifest.SnapshotVersion);
    }

    /// <summary>Reads from the verified cache only; no cloud call is made.</summary>
    internal Task<HybridEdgeOfflineUserSetAuthorityV1?> ResolveCachedAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        string userScopeSha256,
        string identifierSha256,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken) =>
        ResolveAsync(lease, userScopeSha256, identifierSha256, nowUtc, requireFresh: false, cancellationToken);
}
