/*
 * Checks a signed, canonical UTF-8 envelope that grants authority to open a register in
 * full-offline mode, against a caller's expected scope and a trusted clock. The caller builds an
 * expectation record and passes it to Verify. Verify parses the envelope, compares the payload
 * scope with the expectation, resolves the signing key from a trust provider or one pinned P-256
 * key, checks the signature, and then tests the validity window. Every outcome is returned as a
 * verification record carrying a fixed reason string rather than thrown. ToString overrides redact
 * scope, envelope and key material.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Values the caller requires the envelope payload to match exactly.
/// </summary>
internal sealed record HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1(
    int BusinessId,
    Guid UserId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    int RoleVersion,
    Guid SourceLifecycleLeaseId,
    Guid RegisterStableSyncId,
    long ReservedRegisterEpoch,
    long DeviceSessionRevision,
    long RuntimePolicyRevision,
    string FullOfflineProfileId,
    string FullOfflineProfileTupleSha256)
{
    /// <summary>
    /// Builds a fresh scope from the fields in declared order. Verify calls it once for matching
    /// and once for the result, so a verified result's Scope comes from the expectation, which has
    /// already matched the payload.
    /// </summary>
    internal FullOfflineRegisterOpenAuthorityScopeV1 ToScope() => new(
        BusinessId,
        UserId,
        NodeId,
        LocalDeviceId,
        CloudBridgeDeviceId,
        BridgeTokenId,
        ParentPrincipalLeaseId,
        RoleVersion,
        SourceLifecycleLeaseId,
        RegisterStableSyncId,
        ReservedRegisterEpoch,
        DeviceSessionRevision,
        RuntimePolicyRevision,
        FullOfflineProfileId,
        FullOfflineProfileTupleSha256);

    public override string ToString() => $"{nameof(HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1)} " +
                                         "{ Scope = [REDACTED] }";
}

/// <summary>
/// Verify builds this only after the scope, key, signature and time checks have all passed.
/// </summary>
internal sealed class HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1
{
    private readonly byte[] _canonicalEnvelopeUtf8;

    internal HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1(
        Guid authorityId,
        FullOfflineRegisterOpenAuthorityScopeV1 scope,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        string payloadSha256,
        string signingKeyId,
        byte[] canonicalEnvelopeUtf8)
    {
        // In Verify, these argument exceptions are caught as ArgumentException and reported as a
        // malformed envelope.
        if (authorityId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(authorityId));
        AuthorityId = authorityId;
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        PayloadSha256 = payloadSha256 ?? throw new ArgumentNullException(nameof(payloadSha256));
        SigningKeyId = signingKeyId ?? throw new ArgumentNullException(nameof(signingKeyId));
        // Keeps a private copy, because Verify zeroes its own buffer in its finally block after
        // building this object.
        _canonicalEnvelopeUtf8 = canonicalEnvelopeUtf8?.ToArray()
                                  ?? throw new ArgumentNullException(nameof(canonicalEnvelopeUtf8));
    }

    internal Guid AuthorityId { get; }

    internal FullOfflineRegisterOpenAuthorityScopeV1 Scope { get; }

    internal DateTimeOffset IssuedAtUtc { get; }

    internal DateTimeOffset ExpiresAtUtc { get; }

    internal string PayloadSha256 { get; }

    internal string SigningKeyId { get; }

    /// <summary>
    /// Verify never sets these two properties, so they stay null unless an object initializer
    /// supplies them.
    /// </summary>
    internal FullOfflineRegisterOpenPermitV2? ConditionalPermit { get; init; }

    internal FullOfflineRegisterOpenAuthorityScopeV1? ConditionalAdmissionScope { get; init; }

    /// <summary>
    /// Returns a new copy on each call, so callers cannot change the stored envelope.
    /// </summary>
    internal byte[] GetCanonicalEnvelopeUtf8() => _canonicalEnvelopeUtf8.ToArray();

    internal string GetCanonicalEnvelopeBase64() => Convert.ToBase64String(_canonicalEnvelopeUtf8);

    public override string ToString() =>
        $"{nameof(HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1)} " +
        "{ Scope = [REDACTED], Envelope = [PROTECTED], Signature = [REDACTED] }";
}

/// <summary>
/// VerifiedTimeFloorUtc is set only by NotYetCurrent. Verified and Rejected leave it null.
/// </summary>
internal sealed record HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1(
    bool IsValid,
    string Reason,
    HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? Authority,
    DateTimeOffset? VerifiedTimeFloorUtc)
{
    internal const string VerifiedReason = "full_offline_register_open_authority_verified";
    internal const string InvalidInputReason = "full_offline_register_open_authority_invalid_input";
    internal const string MalformedEnvelopeReason = "full_offline_register_open_authority_malformed_envelope";
    internal const string ScopeMismatchReason = "full_offline_register_open_authority_scope_mismatch";
    internal const string UnknownSigningKeyReason = "full_offline_register_open_authority_unknown_signing_key";
    internal const string InvalidSignatureReason = "full_offline_register_open_authority_invalid_signature";
    internal const string NotYetCurrentReason = "full_offline_register_open_authority_not_yet_current";
    internal const string ExpiredReason = "full_offline_register_open_authority_expired";

    internal static HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1 Verified(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority) =>
        new(true, VerifiedReason, authority, null);

    /// <summary>
    /// Example: if NotBefore is 10:00Z and trusted now is 09:58Z, this returns IsValid false with a
    /// floor of 10:00Z.
    /// </summary>
    internal static HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1 NotYetCurrent(
        DateTimeOffset verifiedTimeFloorUtc) =>
        new(false, NotYetCurrentReason, null, verifiedTimeFloorUtc);

    internal static HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1 Rejected(string reason) =>
        new(false, reason, null, null);

    public override string ToString() =>
        $"{nameof(HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1)} " +
        $"{{ IsValid = {IsValid}, Reason = {Reason}, " +
        "Authority = [PROTECTED] }";
}

/// <summary>
/// Has two key modes. One constructor sets the trust provider, and the other sets a single pinned
/// key plus its id.
/// </summary>
internal sealed class HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1 : IDisposable
{
    private readonly HybridEdgeBundleTrustProvider? _trustProvider;
    /// <summary>
    /// Stores the pinned key as SubjectPublicKeyInfo bytes. Each verification imports a new ECDsa
    /// from them and disposes it afterward.
    /// </summary>
    private readonly byte[]? _singlePublicKey;
    private readonly string? _singleKeyId;
    private bool _disposed;

    internal HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1(
        HybridEdgeBundleTrustProvider trustProvider)
    {
        _trustProvider = trustProvider ?? throw new ArgumentNullException(nameof(trustProvider));
    }

    internal HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1(ECDsa publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        // Refuses any key that is not P-256 when the verifier is built, not later when an envelope
        // is verified.
        if (!EdgeBundleSignatureProtocolV1.IsP256(publicKey))
            throw new ArgumentException("A P-256 authority verification key is required.", nameof(publicKey));
        _singlePublicKey = publicKey.ExportSubjectPublicKeyInfo();
        // An envelope's SigningKeyId must equal this id exactly, with an ordinal comparison.
        _singleKeyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(publicKey);
    }

    internal HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1 Verify(
        ReadOnlySpan<byte> canonicalEnvelopeUtf8,
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        DateTimeOffset trustedNowUtc)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The clock must be non-default and must carry a zero offset. For example, the same
        // instant expressed with a +02:00 offset is rejected as invalid input.
        if (expectation is null ||
            trustedNowUtc == default ||
            trustedNowUtc.Offset != TimeSpan.Zero)
            return Reject(HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.InvalidInputReason);

        // Copies the span so the bytes can be parsed, stored in the result and zeroed afterward.
        byte[]? canonicalUtf8 = canonicalEnvelopeUtf8.ToArray();
        byte[] signature = [];
        byte[] signatureInput = [];
        ECDsa? verificationKey = null;
        try
        {
            FullOfflineRegisterOpenAuthorityEnvelopeV1 envelope =
                FullOfflineRegisterOpenAuthorityEnvelopeV1.Parse(canonicalUtf8);

            // The scope is compared before any key is created or signature checked, so a mismatch
            // costs no cryptographic work.
            if (!envelope.Payload.MatchesScope(expectation.ToScope()))
                return Reject(HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.ScopeMismatchReason);

            if (!TryCreateVerificationKey(envelope.SigningKeyId, out verificationKey))
                return Reject(HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.UnknownSigningKeyReason);

            signature = P256LowSSignature.DecodeBase64Url(envelope.SignatureBase64Url);
            signatureInput = envelope.Payload.GetSignatureInput();
            // VerifyHash treats signatureInput as an already computed digest. The signature must
            // be r‖s in fixed-width IEEE P1363 form.
            if (!verificationKey!.VerifyHash(
                    signatureInput,
                    signature,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return Reject(HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.InvalidSignatureReason);

            // The time checks run only after the signature passes. An authority that is not yet
            // current reports its NotBefore, so the caller learns the time floor.
            if (trustedNowUtc < envelope.Payload.NotBeforeUtc)
                return HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.NotYetCurrent(
                    envelope.Payload.NotBeforeUtc);
            // Any instant at or after NotBefore that IsActiveAt rejects is reported as expired.
            if (!envelope.Payload.IsActiveAt(trustedNowUtc))
                return Reject(HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.ExpiredReason);

            return HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.Verified(
                new HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1(
                    envelope.Payload.AuthorityId,
                    expectation.ToScope(),
                    envelope.Payload.IssuedAtUtc,
                    envelope.Payload.ExpiresAtUtc,
                    envelope.PayloadSha256,
                    envelope.SigningKeyId,
                    canonicalUtf8));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException
                                       or CryptographicException or FormatException or OverflowException)
        {
            // Failures from parsing, signature decoding, key import or the result constructor all
            // become the malformed reason. Exceptions of any other type still propagate.
            return Reject(HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.MalformedEnvelopeReason);
        }
        finally
        {
            // Runs on every path, early rejections included. It disposes the per-call key and
            // zeroes the scratch buffers.
            verificationKey?.Dispose();
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(signatureInput);
            CryptographicOperations.ZeroMemory(canonicalUtf8);
        }
    }

    /// <summary>
    /// In trust-provider mode, the key lookup is left entirely to the provider. Otherwise only the
    /// pinned key id is accepted.
    /// </summary>
    private bool TryCreateVerificationKey(string keyId, out ECDsa? key)
    {
        key = null;
        if (_trustProvider is not null)
            return _trustProvider.TryCreateVerificationKey(keyId, out key);
        // After Dispose, _singlePublicKey is zeroed, but Verify throws ObjectDisposedException
        // before this point is reached.
        if (!string.Equals(keyId, _singleKeyId, StringComparison.Ordinal) || _singlePublicKey is null)
            return false;
        try
        {
            key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(_singlePublicKey, out int bytesRead);
            // Requiring bytesRead to equal the full length rejects key bytes with trailing data.
            // The curve is also checked again after import.
            if (bytesRead == _singlePublicKey.Length && EdgeBundleSignatureProtocolV1.IsP256(key))
                return true;
            key.Dispose();
            key = null;
            return false;
        }
        catch (CryptographicException)
        {
            // The key may already exist if the import threw, so it is disposed before returning
            // false.
            key?.Dispose();
            key = null;
            return false;
        }
    }

    private static HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1 Reject(string reason) =>
        HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1.Rejected(reason);

    public override string ToString() => $"{nameof(HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1)} " +
                                        "{ Trust = [PROTECTED] }";

    /// <summary>
    /// Dispose can be called more than once. It zeroes only the pinned key bytes and does not
    /// dispose the trust provider. Later Verify calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_singlePublicKey is not null)
            CryptographicOperations.ZeroMemory(_singlePublicKey);
    }
}
