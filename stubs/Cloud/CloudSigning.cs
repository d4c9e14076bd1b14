// Stand-in for the DraviLin cloud backend's signing: the signed bundle envelope, the writer grant,
// the principal lease token and the offline capability lease token, each as the Bridge's verifiers
// read them. The tests sign what they serve with these same methods.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class CloudSigning
{
    internal const string PrincipalLeaseIssuer = "DraviLin.HybridEdge.PrincipalLease";
    internal const string CapabilityLeaseTokenType = "hybrid-edge-offline-capability-lease+v2";
    internal static readonly TimeSpan BundleFreshFor = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan BundleStaleAfter = TimeSpan.FromHours(1);
    internal static readonly TimeSpan PrincipalLeaseLifetime = TimeSpan.FromHours(8);
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static long _leaseFencingEpoch;

    /// <summary>A bundle envelope for one user's scope: fresh ten minutes, usable one hour.</summary>
    internal static byte[] SignBundle(
        ECDsa key,
        string bundleType,
        int businessId,
        string userScopeSha256,
        int roleVersion,
        string snapshotVersion,
        DateTimeOffset issuedAtUtc,
        ReadOnlySpan<byte> payloadJsonUtf8) =>
        EdgeBundleEnvelopeV1.CreateSigned(
            bundleType, businessId, null, userScopeSha256, roleVersion, snapshotVersion,
            issuedAtUtc, issuedAtUtc + BundleFreshFor, issuedAtUtc + BundleStaleAfter, key, payloadJsonUtf8)
            .GetCanonicalResponseJsonUtf8();

    /// <summary>The writer grant envelope, signed over the business's writer-authority scope.</summary>
    internal static byte[] SignWriterGrant(ECDsa key, HybridEdgeWriterAuthorityPayloadV1 grant) =>
        EdgeBundleEnvelopeV1.CreateSigned(
            EdgeBundleTypes.HybridEdgeWriterAuthorityV1, grant.BusinessId, null,
            HybridEdgeWriterAuthorityProtocolV1.ComputeScopeSha256(grant.BusinessId),
            HybridEdgeWriterAuthorityProtocolV1.ContractVersion, grant.FencingEpoch.ToString(CultureInfo.InvariantCulture),
            grant.IssuedAtUtc, grant.ExpiresAtUtc, grant.ExpiresAtUtc, key,
            JsonSerializer.SerializeToUtf8Bytes(grant, Web)).GetCanonicalResponseJsonUtf8();

    /// <summary>
    /// A principal lease token (HS256 under the cloud's own key): the user, the Bridge device and
    /// node, the terminal and the bundle types it may read. The Bridge reads its claims; only the
    /// cloud checks its signature.
    /// </summary>
    internal static string CreatePrincipalLeaseToken(
        byte[] key,
        int businessId,
        Guid userId,
        int roleVersion,
        Guid leaseId,
        Guid bridgeTokenId,
        Guid cloudDeviceId,
        string nodeId,
        string localDeviceId,
        IEnumerable<string> allowedBundleTypes,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc)
    {
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var claims = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["sub"] = userId.ToString("D"),
            ["BusinessId"] = businessId,
            ["RoleVersion"] = roleVersion,
            ["bridge_token_id"] = bridgeTokenId.ToString("D"),
            ["bridge_device_id"] = cloudDeviceId.ToString("D"),
            ["node_id"] = nodeId,
            ["local_device_id"] = localDeviceId,
            ["token_type"] = "hybrid_edge_principal_lease_v1",
            ["lease_domain"] = "DraviLin.HybridEdge.PrincipalLease.v1",
            ["allowed_bundle_types"] = JsonSerializer.Serialize(allowedBundleTypes),
            ["jti"] = leaseId.ToString("N"),
            ["iat"] = issuedAtUtc.ToUnixTimeSeconds(),
            ["nbf"] = issuedAtUtc.ToUnixTimeSeconds(),
            ["exp"] = expiresAtUtc.ToUnixTimeSeconds(),
            ["iss"] = PrincipalLeaseIssuer,
            ["aud"] = PrincipalLeaseIssuer,
        }));
        var signature = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(header + "." + claims));
        return header + "." + claims + "." + Base64Url(signature);
    }

    /// <summary>
    /// The scope of an offline capability lease for one command under a principal lease: it lives
    /// as long as the command allows, and never past the principal lease. Each lease is a new
    /// generation, its fencing epoch above any issued before, so a renewal replaces the one it renews.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseScopeV2 CreateCapabilityLeaseScope(
        HybridEdgePosCommandDescriptorV2 descriptor,
        int businessId,
        string nodeId,
        string localDeviceId,
        Guid cloudDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        int roleVersion,
        Guid principalLeaseId,
        DateTimeOffset principalExpiresAtUtc,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 parent,
        DateTimeOffset issuedAtUtc,
        System.Collections.Immutable.ImmutableArray<string> requiredUserPermissions = default)
    {
        var expiresAt = issuedAtUtc + descriptor.MaximumLeaseLifetime < principalExpiresAtUtc
            ? issuedAtUtc + descriptor.MaximumLeaseLifetime
            : principalExpiresAtUtc;
        return new HybridEdgeOfflineCapabilityLeaseScopeV2(
            descriptor.OfflineLeaseScopeKey!, descriptor.RequiredCapability, descriptor.RequiredLeasePermission,
            descriptor.CommandType, descriptor.CommandContractVersion, Guid.NewGuid(), Interlocked.Increment(ref _leaseFencingEpoch), businessId, null,
            nodeId, localDeviceId, cloudDeviceId, bridgeTokenId, userId, EdgeUserScopeV1.ComputeSha256(userId), roleVersion,
            descriptor.EngineVersion, principalLeaseId, parent, issuedAtUtc, issuedAtUtc, expiresAt, requiredUserPermissions);
    }

    /// <summary>The lease token (ES256 over the scope's canonical claims) with its scope.</summary>
    internal static HybridEdgeOfflineCapabilityLeaseResponseV2 SignCapabilityLease(
        ECDsa key, HybridEdgeOfflineCapabilityLeaseScopeV2 scope)
    {
        var header = CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.Serialize(new
        {
            alg = "ES256",
            kid = EdgeBundleSignatureProtocolV1.ComputeKeyId(key),
            typ = CapabilityLeaseTokenType,
        }));
        var signingInput = Base64Url(header) + "." + Base64Url(CapabilityLeaseClaims(scope));
        var signature = P256LowSSignature.Normalize(key.SignData(
            Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return new HybridEdgeOfflineCapabilityLeaseResponseV2(
            HybridEdgeOfflineCapabilityLeaseResponseV2.CurrentContractVersion, signingInput + "." + Base64Url(signature), scope);
    }

    /// <summary>
    /// The parent branch authority a lease names: the writer grant the Bridge holds, with the
    /// digest the Bridge derives from it under the runtime policy revision.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentAuthority(
        HybridEdgeWriterAuthorityPayloadV1 grant, long policyRevision) =>
        new(grant.BusinessId, null, grant.BridgeDeviceId, grant.FencingEpoch,
            HybridEdgeBranchAuthorityStateV1.ComputeBranchOperationalWriterBindingSha256(
                grant.ToWriterIdentity(), policyRevision, "HybridEdgePosBranchOperationsCurrent",
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256, null, 2),
            2, grant.ExpiresAtUtc);

    /// <summary>The canonical claims of a lease scope: the bytes the lease signature covers.</summary>
    internal static byte[] CapabilityLeaseClaims(HybridEdgeOfflineCapabilityLeaseScopeV2 scope)
    {
        var parent = scope.ParentBranchAuthority;
        return CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["branchId"] = scope.BranchId,
            ["bridgeTokenId"] = scope.BridgeTokenId.ToString("D"),
            ["businessId"] = scope.BusinessId,
            ["capability"] = scope.Capability,
            ["cloudBridgeDeviceId"] = scope.CloudBridgeDeviceId.ToString("D"),
            ["commandContractVersion"] = scope.CommandContractVersion,
            ["commandType"] = scope.CommandType,
            ["contractVersion"] = HybridEdgeOfflineCapabilityLeaseResponseV2.CurrentContractVersion,
            ["engineVersion"] = scope.EngineVersion,
            ["expiresAtUtc"] = CanonicalUtcTimestampV1.Format(scope.ExpiresAtUtc),
            ["fencingEpoch"] = scope.FencingEpoch,
            ["issuedAtUtc"] = CanonicalUtcTimestampV1.Format(scope.IssuedAtUtc),
            ["leaseId"] = scope.LeaseId.ToString("D"),
            ["localDeviceId"] = scope.LocalDeviceId,
            ["nodeId"] = scope.NodeId,
            ["notBeforeUtc"] = CanonicalUtcTimestampV1.Format(scope.NotBeforeUtc),
            ["parentBranchAuthority"] = new Dictionary<string, object?>
            {
                ["authorityContractVersion"] = parent.AuthorityContractVersion,
                ["authorityDigestSha256"] = parent.AuthorityDigestSha256,
                ["authorityEpoch"] = parent.AuthorityEpoch,
                ["authorityId"] = parent.AuthorityId.ToString("D"),
                ["branchId"] = parent.BranchId,
                ["businessId"] = parent.BusinessId,
                ["expiresAtUtc"] = CanonicalUtcTimestampV1.Format(parent.ExpiresAtUtc),
            },
            ["parentPrincipalLeaseId"] = scope.ParentPrincipalLeaseId.ToString("D"),
            ["permission"] = scope.Permission,
            ["requiredUserPermissions"] = scope.RequiredUserPermissions,
            ["requiredUserPermissionsSha256"] = scope.RequiredUserPermissionsSha256,
            ["roleVersion"] = scope.RoleVersion,
            ["scopeKey"] = scope.ScopeKey,
            ["userId"] = scope.UserId.ToString("D"),
            ["userScopeSha256"] = scope.UserScopeSha256,
        }));
    }

    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
