/*
 * Builds an immutable record of one verified operation and the authority response behind it, from
 * one of two sources: a verification seal, or a canonical inclusion candidate checked against an
 * operation and a bundle verification. Both sources reach private constructors through static
 * factories that reject null arguments first. The seal path copies the seal's values as they are.
 * The inclusion path fills fields only when every verification check passes and throws otherwise.
 * The canonical response bytes are kept privately and handed out only as fresh arrays.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One aggregate claim: the aggregate it targets, the kernel result and ack hashes, and the version
/// it produces. The previous version, ordinal and bundle size are optional and default to null.
/// </summary>
internal sealed record HybridEdgeAggregateOverlayCanonicalizationClaimV2(
    string AggregateType,
    string AggregateId,
    string KernelResultSha256,
    string CanonicalAckSha256,
    long ResultingAggregateVersion,
    long? PreviousAggregateVersion = null,
    int? ClaimOrdinal = null,
    int? BundleSize = null);

internal sealed class HybridEdgeAggregateOverlayVerifiedOperationV2
{
    /// <summary>
    /// Held as an immutable array, so callers of Claims cannot change the claim list.
    /// </summary>
    private readonly ImmutableArray<HybridEdgeAggregateOverlayCanonicalizationClaimV2> _claims;
    /// <summary>
    /// Owned by this instance and never exposed directly; readers get a new array from
    /// CopyCanonicalAuthorityResponseUtf8.
    /// </summary>
    private readonly byte[] _canonicalAuthorityResponseUtf8;
    private HybridEdgeAggregateOverlayVerifiedOperationV2(
        HybridEdgePosInventoryVerifiedAuthorityObserverV2.VerificationSeal seal)
    {
        OperationId = seal.OperationId;
        BusinessId = seal.BusinessId;
        NodeId = seal.NodeId;
        CommandType = seal.CommandType;
        IdempotencyKeySha256 = seal.IdempotencyKeySha256;
        CommandSha256 = seal.CommandSha256;
        CommandPayloadSha256 = seal.CommandPayloadSha256;
        KernelInputSha256 = seal.KernelInputSha256;
        _claims = seal.Claims;
        AuthorityBundleType = seal.AuthorityBundleType;
        AuthorityGenerationId = seal.AuthorityGenerationId;
        AuthorityPayloadSha256 = seal.AuthorityPayloadSha256;
        AuthorityResponseSha256 = seal.AuthorityResponseSha256;
        AuthoritySigningKeyId = seal.AuthoritySigningKeyId;
        AuthorityVerifiedAtUtc = seal.AuthorityVerifiedAtUtc;
        AuthorityBranchId = seal.AuthorityBranchId;
        AuthorityDeviceId = seal.AuthorityDeviceId;
        AuthorityUserId = seal.AuthorityUserId;
        AuthorityUserScopeSha256 = seal.AuthorityUserScopeSha256;
        AuthorityRoleVersion = seal.AuthorityRoleVersion;
        AuthorityContractVersion = seal.AuthorityContractVersion;
        AuthoritySnapshotVersion = seal.AuthoritySnapshotVersion;
        AuthorityIssuedAtUtc = seal.AuthorityIssuedAtUtc;
        AuthorityFreshUntilUtc = seal.AuthorityFreshUntilUtc;
        AuthorityStaleUntilUtc = seal.AuthorityStaleUntilUtc;
        AuthorityETag = seal.AuthorityETag;
        // On this path the single-claim requirement comes from the seal; the inclusion constructor
        // always sets it to false.
        RequireSingleClaimBundle = seal.RequireSingleClaimBundle;
        // Takes its own array from the seal's bytes instead of keeping the seal's storage.
        _canonicalAuthorityResponseUtf8 = seal.CanonicalAuthorityResponseUtf8.ToArray();
    }
    private HybridEdgeAggregateOverlayVerifiedOperationV2(
        HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate,
        PosAggregateOverlayCanonicalInclusionOperationV1 operation,
        HybridEdgeBundleVerification verification)
    {
        // All six conditions must hold. Each `is { } x` pattern both rejects null and binds the
        // value used below, so envelope, body, ETag and verification time are non-null inside the
        // block. If any check fails, control falls through to the throw.
        if (verification.IsValid
            && HybridEdgeAggregateOverlayCanonicalInclusionProcessorV1.IsIncludedOperation(candidate, operation)
            && verification.Envelope is { } envelope
            && verification.ResponseBody is { } responseBody
            && verification.ETag is { } eTag
            && verification.VerifiedAtUtc is { } verifiedAtUtc)
        {
            OperationId = candidate.OperationId;
            BusinessId = candidate.BusinessId;
            NodeId = candidate.NodeId;
            CommandType = candidate.CommandType;
            IdempotencyKeySha256 = candidate.IdempotencyKeySha256;
            CommandSha256 = candidate.CommandSha256;
            CommandPayloadSha256 = candidate.CommandPayloadSha256;
            KernelInputSha256 = candidate.KernelInputSha256;
            // Converts each candidate claim field by field into a V2 claim, keeping the
            // candidate's order.
            _claims = candidate.Claims.Select(claim => new HybridEdgeAggregateOverlayCanonicalizationClaimV2(
                claim.AggregateType,
                claim.AggregateId,
                claim.KernelResultSha256,
                claim.CanonicalAckSha256,
                claim.ResultingAggregateVersion,
                claim.PreviousAggregateVersion,
                claim.ClaimOrdinal,
                claim.BundleSize)).ToImmutableArray();
            AuthorityBundleType = envelope.Manifest.BundleType;
            // The generation id is the SHA-256 hex of the raw response body. The next assignments
            // reuse it as the response hash, so the two values are always equal on this path.
            AuthorityGenerationId = CanonicalJsonV1.ComputeSha256Hex(responseBody.Memory.Span);
            AuthorityPayloadSha256 = envelope.Manifest.PayloadSha256;
            AuthorityResponseSha256 = AuthorityGenerationId;
            AuthoritySigningKeyId = envelope.Manifest.SigningKeyId;
            AuthorityVerifiedAtUtc = verifiedAtUtc;
            AuthorityBranchId = envelope.Manifest.BranchId;
            // Device, user and user scope come from the local candidate, not from the signed
            // manifest.
            AuthorityDeviceId = candidate.LocalDeviceId;
            AuthorityUserId = candidate.UserId;
            AuthorityUserScopeSha256 = candidate.UserScopeSha256;
            AuthorityRoleVersion = envelope.Manifest.RoleVersion;
            AuthorityContractVersion = envelope.Manifest.ContractVersion;
            AuthoritySnapshotVersion = envelope.Manifest.SnapshotVersion;
            AuthorityIssuedAtUtc = envelope.Manifest.IssuedAtUtc;
            AuthorityFreshUntilUtc = envelope.Manifest.FreshUntilUtc;
            AuthorityStaleUntilUtc = envelope.Manifest.StaleUntilUtc;
            AuthorityETag = eTag;
            // Set to false here whatever the number of claims.
            RequireSingleClaimBundle = false;
            // Stores the same body bytes that the generation id was hashed from.
            _canonicalAuthorityResponseUtf8 = responseBody.Copy();
            // Returning here keeps the throw below for the failure case only.
            return;
        }

        throw new ArgumentException("The canonical inclusion verification is invalid.", nameof(verification));
    }
    internal string OperationId { get; }
    internal int BusinessId { get; }
    internal string NodeId { get; }
    internal string CommandType { get; }
    internal string IdempotencyKeySha256 { get; }
    internal string CommandSha256 { get; }
    internal string CommandPayloadSha256 { get; }
    internal string KernelInputSha256 { get; }
    internal IReadOnlyList<HybridEdgeAggregateOverlayCanonicalizationClaimV2> Claims => _claims;
    internal string AuthorityBundleType { get; }
    internal string AuthorityGenerationId { get; }
    internal string AuthorityPayloadSha256 { get; }
    internal string AuthorityResponseSha256 { get; }
    internal string AuthoritySigningKeyId { get; }
    internal DateTimeOffset AuthorityVerifiedAtUtc { get; }
    internal long? AuthorityBranchId { get; }
    internal string AuthorityDeviceId { get; }
    internal string AuthorityUserId { get; }
    internal string AuthorityUserScopeSha256 { get; }
    internal int AuthorityRoleVersion { get; }
    internal int AuthorityContractVersion { get; }
    internal string AuthoritySnapshotVersion { get; }
    internal DateTimeOffset AuthorityIssuedAtUtc { get; }
    internal DateTimeOffset AuthorityFreshUntilUtc { get; }
    internal DateTimeOffset AuthorityStaleUntilUtc { get; }
    internal string AuthorityETag { get; }
    internal bool RequireSingleClaimBundle { get; }

    /// <summary>
    /// Returns a new array on each call, so changes a caller makes never reach the stored response.
    /// </summary>
    internal byte[] CopyCanonicalAuthorityResponseUtf8() => _canonicalAuthorityResponseUtf8.ToArray();

    /// <summary>
    /// A null seal throws ArgumentNullException before the private constructor runs.
    /// </summary>
    internal static HybridEdgeAggregateOverlayVerifiedOperationV2 CreateFromVerificationSeal(
        HybridEdgePosInventoryVerifiedAuthorityObserverV2.VerificationSeal seal) =>
        new(seal ?? throw new ArgumentNullException(nameof(seal)));

    /// <summary>
    /// Arguments are checked in order, and the first null one throws. Non-null but invalid input is
    /// rejected later by the constructor with ArgumentException.
    /// </summary>
    internal static HybridEdgeAggregateOverlayVerifiedOperationV2 CreateFromCanonicalInclusion(
        HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate,
        PosAggregateOverlayCanonicalInclusionOperationV1 operation,
        HybridEdgeBundleVerification verification) =>
        new(
            candidate ?? throw new ArgumentNullException(nameof(candidate)),
            operation ?? throw new ArgumentNullException(nameof(operation)),
            verification ?? throw new ArgumentNullException(nameof(verification)));

    /// <summary>
    /// Prints only placeholders, so operation ids, hashes and authority details stay out of logs
    /// and debug output.
    /// </summary>
    public override string ToString()
    {
        return "HybridEdgeAggregateOverlayVerifiedOperationV2 { Operation = [REDACTED], Authority = [PROTECTED] }}";
    }
}
