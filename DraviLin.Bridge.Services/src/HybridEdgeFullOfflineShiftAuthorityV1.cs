/*
 * Holds the data that surrounds checking a full-offline shift authority. The caller builds an
 * expectation record of every scope value and turns it into a scope with ToScope. A successful
 * check is kept in a holder that snapshots its contract list and envelope bytes and only hands out
 * copies. A result record wraps each outcome, and its factory methods fix which fields are set:
 * Verified has an authority and no time floor, NotYetCurrent has only a time floor, and Rejected
 * has only a reason. Each ToString override hides scope and envelope contents.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Expected V1 full-offline shift authority scope.
/// </summary>
internal sealed record HybridEdgeFullOfflineShiftAuthorityExpectationV1(
    int BusinessId,
    Guid UserId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    int RoleVersion,
    int CashShiftId,
    Guid CashShiftSyncId,
    long CashShiftVersion,
    bool CashShiftIsOpen,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    string FullOfflineProfileId,
    string FullOfflineProfileTupleSha256,
    int? BranchId = null)
{
    /// <summary>
    /// Passes every positional field to the scope constructor in declaration order, including the
    /// optional BranchId. A field added to the record reaches the scope only if it is also added
    /// here.
    /// </summary>
    internal FullOfflineShiftAuthorityScopeV1 ToScope() => new(
        BusinessId,
        UserId,
        NodeId,
        LocalDeviceId,
        CloudBridgeDeviceId,
        BridgeTokenId,
        ParentPrincipalLeaseId,
        RoleVersion,
        CashShiftId,
        CashShiftSyncId,
        CashShiftVersion,
        CashShiftIsOpen,
        DeviceSessionRevision,
        RuntimePolicyRevision,
        FullOfflineProfileId,
        FullOfflineProfileTupleSha256,
        BranchId);

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member, with a fixed
    /// string so scope values stay out of logs and exception text.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeFullOfflineShiftAuthorityExpectationV1)} " +
        "{ Scope = [REDACTED] }";
}

/// <summary>
/// Bridge-internal output of the authority verifier. It keeps its own copy of
/// the canonical envelope bytes.
/// </summary>
internal sealed class HybridEdgeVerifiedFullOfflineShiftAuthorityV1
{
    /// <summary>
    /// Private buffer that no caller can reach directly. GetCanonicalEnvelopeUtf8 hands out a copy
    /// and the Base64 form is built from it, so the stored bytes cannot be changed after
    /// construction.
    /// </summary>
    private readonly byte[] _canonicalEnvelopeUtf8;

    internal HybridEdgeVerifiedFullOfflineShiftAuthorityV1(
        FullOfflineShiftAuthorityScopeV1 scope,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        long deviceSessionRevision,
        long runtimePolicyRevision,
        string payloadSha256,
        string signingKeyId,
        int payloadContractVersion,
        IReadOnlyList<FullOfflineReadBundleContractV1> allowedReadBundleContracts,
        byte[] canonicalEnvelopeUtf8)
    {
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        DeviceSessionRevision = deviceSessionRevision;
        RuntimePolicyRevision = runtimePolicyRevision;
        PayloadSha256 = payloadSha256;
        SigningKeyId = signingKeyId;
        PayloadContractVersion = payloadContractVersion;
        // ToImmutableArray snapshots the list, so later edits to the caller's list do not change
        // what this authority allows. A null list throws.
        AllowedReadBundleContracts = allowedReadBundleContracts?.ToImmutableArray()
            ?? throw new ArgumentNullException(nameof(allowedReadBundleContracts));
        // ToArray copies the caller's bytes for the same reason. A null array throws instead of
        // becoming an empty envelope.
        _canonicalEnvelopeUtf8 = canonicalEnvelopeUtf8?.ToArray()
            ?? throw new ArgumentNullException(nameof(canonicalEnvelopeUtf8));
    }

    internal FullOfflineShiftAuthorityScopeV1 Scope { get; }
    internal DateTimeOffset IssuedAtUtc { get; }
    internal DateTimeOffset ExpiresAtUtc { get; }
    internal long DeviceSessionRevision { get; }
    internal long RuntimePolicyRevision { get; }
    internal string PayloadSha256 { get; }
    internal string SigningKeyId { get; }
    internal int PayloadContractVersion { get; }
    internal ImmutableArray<FullOfflineReadBundleContractV1> AllowedReadBundleContracts { get; }

    /// <summary>
    /// True only when all three checks pass. The profile must know the bundle type, its expected
    /// version must equal the requested one, and the allowed list must hold an entry with the same
    /// type (ordinal, case-sensitive) and version. For example, if the profile maps the type to
    /// version 2, a request for version 3 is refused even when the allowed list contains that type
    /// at version 3.
    /// </summary>
    internal bool AllowsShiftReadContinuation(string bundleType, int semanticContractVersion)
    {
        return FullOfflineShiftAuthorityProfileV1.TryGetShiftContinuationContractVersion(
                   bundleType,
                   out var expectedContractVersion)
               && expectedContractVersion == semanticContractVersion
               && AllowedReadBundleContracts.Any(
                   contract => string.Equals(
                                   contract.BundleType,
                                   bundleType,
                                   StringComparison.Ordinal)
                               && contract.ContractVersion == semanticContractVersion);
    }

    /// <summary>
    /// Returns a new copy on every call, so a caller that changes the result does not affect the
    /// stored envelope or later callers.
    /// </summary>
    internal byte[] GetCanonicalEnvelopeUtf8() => _canonicalEnvelopeUtf8.ToArray();

    internal string GetCanonicalEnvelopeBase64() => Convert.ToBase64String(_canonicalEnvelopeUtf8);

    public override string ToString() =>
        $"{nameof(HybridEdgeVerifiedFullOfflineShiftAuthorityV1)} " +
        "{ Scope = [REDACTED], Envelope = [PROTECTED], Signature = [REDACTED] }";
}

/// <summary>
/// Outcome of verifying a full-offline shift authority request.
/// </summary>
internal sealed record HybridEdgeFullOfflineShiftAuthorityVerificationV1(
    bool IsValid,
    string Reason,
    HybridEdgeVerifiedFullOfflineShiftAuthorityV1? Authority,
    DateTimeOffset? VerifiedTimeFloorUtc)
{
    /// <summary>
    /// Stable reason codes stored in Reason. Only VerifiedReason comes with IsValid set to true.
    /// </summary>
    internal const string VerifiedReason = "full_offline_shift_authority_verified";
    internal const string InvalidInputReason = "full_offline_shift_authority_invalid_input";
    internal const string MalformedEnvelopeReason = "full_offline_shift_authority_malformed_envelope";
    internal const string ScopeMismatchReason = "full_offline_shift_authority_scope_mismatch";
    internal const string UnknownSigningKeyReason = "full_offline_shift_authority_unknown_signing_key";
    internal const string InvalidSignatureReason = "full_offline_shift_authority_invalid_signature";
    internal const string NotYetCurrentReason = "full_offline_shift_authority_not_yet_current";
    internal const string ExpiredReason = "full_offline_shift_authority_expired";
    internal const string LegacyTransitionReadOnlyReason =
        "full_offline_shift_authority_legacy_transition_read_only";

    internal static HybridEdgeFullOfflineShiftAuthorityVerificationV1 Verified(
        HybridEdgeVerifiedFullOfflineShiftAuthorityV1 authority) => new(
            true,
            VerifiedReason,
            authority,
            null);

    /// <summary>
    /// The only outcome that carries VerifiedTimeFloorUtc. The authority stays null, so callers
    /// must not dereference it here.
    /// </summary>
    internal static HybridEdgeFullOfflineShiftAuthorityVerificationV1 NotYetCurrent(
        DateTimeOffset verifiedTimeFloorUtc) => new(
            false,
            NotYetCurrentReason,
            null,
            verifiedTimeFloorUtc);

    /// <summary>
    /// Takes any reason string as given, with no check that it is one of the constants above.
    /// </summary>
    internal static HybridEdgeFullOfflineShiftAuthorityVerificationV1 Rejected(string reason) => new(
        false,
        reason,
        null,
        null);

    /// <summary>
    /// Only IsValid and Reason are printed. The authority is masked even though its own ToString
    /// already redacts.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeFullOfflineShiftAuthorityVerificationV1)} " +
        $"{{ IsValid = {IsValid}, Reason = {Reason}, " +
        "Authority = [PROTECTED] }";
}
