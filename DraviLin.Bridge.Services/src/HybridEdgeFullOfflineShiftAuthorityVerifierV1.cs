/*
 * Verifies a signed shift authority envelope against an expected scope and a caller-supplied
 * trusted UTC instant, returning a reason string for bad material instead of throwing for it.
 * Checks run in a fixed order: contract version, scope, signing key, signature, then the validity
 * window. The key comes either from a trust provider or from one P-256 key kept as exported public
 * key bytes, and a fresh ECDsa is built and disposed on each call. The print adapter runs the
 * strict verifier, parses the carried canonical bytes again, and adds command-contract, open-shift
 * and lifetime checks before it builds a print authority. Disposing the verifier zeroes the
 * single-key bytes, and any later verification throws ObjectDisposedException.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Verifies the exact signed Cloud shift authority envelope. Missing, expired,
/// malformed, unsigned, wrong-key, scope-drifted, and structurally unsafe
/// material is treated as no authority. The successful result still carries
/// the exact canonical UTF-8 envelope bytes with their allowed read bundle
/// contracts so local side-effect callers can commit immutable authority
/// material without reinterpreting the wire format.
/// It does not consume jti, invoke an adapter, print bytes, or mutate POS state.
/// </summary>
internal sealed class HybridEdgeFullOfflineShiftAuthorityVerifierV1 : IDisposable
{
    /// <summary>
    /// Set only by the provider constructor. When it is non-null, key lookup goes entirely through
    /// it and the single-key fields stay null.
    /// </summary>
    private readonly HybridEdgeBundleTrustProvider? _trustProvider;
    /// <summary>
    /// SubjectPublicKeyInfo bytes from the single-key constructor. They are imported again into a
    /// new ECDsa on each verification, so no live key object is held between calls.
    /// </summary>
    private readonly byte[]? _singlePublicKey;
    /// <summary>
    /// Key id computed from the same key. The envelope's SigningKeyId must equal it under ordinal
    /// comparison.
    /// </summary>
    private readonly string? _singleKeyId;
    private bool _disposed;

    internal HybridEdgeFullOfflineShiftAuthorityVerifierV1(
        HybridEdgeBundleTrustProvider trustProvider)
    {
        _trustProvider = trustProvider
            ?? throw new ArgumentNullException(nameof(trustProvider));
    }

    internal HybridEdgeFullOfflineShiftAuthorityVerifierV1(ECDsa publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        // A non-P-256 key throws here, at construction. The ECDsa passed in is neither stored nor
        // disposed by this class.
        if (!EdgeBundleSignatureProtocolV1.IsP256(publicKey))
        {
            throw new ArgumentException(
                "A P-256 authority verification key is required.",
                nameof(publicKey));
        }

        _singlePublicKey = publicKey.ExportSubjectPublicKeyInfo();
        _singleKeyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(publicKey);
    }

    /// <summary>
    /// Per-print verification using an already authenticated trusted-clock
    /// instant. Callers should read that time once and use it for both
    /// authority validity and same-transaction remaining print runway. The
    /// verifier does not otherwise read wall-clock time and deliberately
    /// takes no cancellation parameter.
    /// </summary>
    internal HybridEdgeFullOfflineShiftAuthorityVerificationV1 Verify(
        ReadOnlySpan<byte> canonicalEnvelopeUtf8,
        HybridEdgeFullOfflineShiftAuthorityExpectationV1 expectation,
        DateTimeOffset trustedNowUtc)
    {
        // Strict path: only payload contract version 2 passes the version gate.
        return VerifyCore(
            canonicalEnvelopeUtf8,
            expectation,
            trustedNowUtc,
            allowLegacyTransitionRead: false);
    }

    /// <summary>
    /// Read-only transition verifier that also accepts legacy contract
    /// versions.
    /// </summary>
    internal HybridEdgeFullOfflineShiftAuthorityVerificationV1
        VerifyForTransitionRead(
            ReadOnlySpan<byte> canonicalEnvelopeUtf8,
            HybridEdgeFullOfflineShiftAuthorityExpectationV1 expectation,
            DateTimeOffset trustedNowUtc)
    {
        // Same checks as Verify, except that a payload whose ContractVersion is not 2 is not
        // rejected for its version.
        return VerifyCore(
            canonicalEnvelopeUtf8,
            expectation,
            trustedNowUtc,
            allowLegacyTransitionRead: true);
    }

    private HybridEdgeFullOfflineShiftAuthorityVerificationV1 VerifyCore(
        ReadOnlySpan<byte> canonicalEnvelopeUtf8,
        HybridEdgeFullOfflineShiftAuthorityExpectationV1 expectation,
        DateTimeOffset trustedNowUtc,
        bool allowLegacyTransitionRead)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Requires a real UTC instant. For example, a time carrying a +02:00 offset is rejected
        // even though it denotes a valid moment.
        if (expectation is null
            || trustedNowUtc == default
            || trustedNowUtc.Offset != TimeSpan.Zero)
        {
            return Reject("full_offline_shift_authority_invalid_input");
        }

        // Owned copy, so the finally block can zero it whatever path is taken.
        var canonical = canonicalEnvelopeUtf8.ToArray();
        // Starts empty so the finally block can zero it even when parsing fails before a signature
        // is decoded.
        var signature = Array.Empty<byte>();
        var signatureInput = Array.Empty<byte>();
        ECDsa? verificationKey = null;
        try
        {
            var envelope = FullOfflineShiftAuthorityEnvelopeV1.Parse(
                canonical);
            if (envelope.Payload.ContractVersion != 2 && !allowLegacyTransitionRead)
            {
                return Reject(
                    "full_offline_shift_authority_legacy_transition_read_only");
            }

            // Scope is compared before any key lookup or signature work, so a mismatched envelope
            // costs no cryptography.
            if (!envelope.Payload.MatchesScope(expectation.ToScope()))
            {
                return Reject("full_offline_shift_authority_scope_mismatch");
            }

            if (!TryCreateVerificationKey(
                envelope.SigningKeyId,
                out verificationKey))
            {
                return Reject("full_offline_shift_authority_unknown_signing_key");
            }

            // The decoded signature is handed to VerifyHash in the IEEE P1363 fixed-field form
            // named below.
            signature = P256LowSSignature.DecodeBase64Url(
                envelope.SignatureBase64Url);
            signatureInput = envelope.GetSignatureInput();
            // VerifyHash treats signatureInput as an already computed hash, so nothing is hashed
            // here.
            if (!verificationKey!.VerifyHash(
                signatureInput,
                signature,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return Reject("full_offline_shift_authority_invalid_signature");
            }

            // Not-yet-valid is a separate outcome that carries NotBeforeUtc rather than a
            // rejection reason. It is checked only after the signature holds, so unverified times
            // are never reported.
            if (trustedNowUtc < envelope.Payload.NotBeforeUtc)
            {
                return HybridEdgeFullOfflineShiftAuthorityVerificationV1
                    .NotYetCurrent(envelope.Payload.NotBeforeUtc);
            }

            // Any failure of IsActiveAt at this point is reported as expired.
            if (!envelope.Payload.IsActiveAt(trustedNowUtc))
            {
                return Reject("full_offline_shift_authority_expired");
            }

            // The scope is rebuilt from the expectation, which the payload has already been shown
            // to match.
            var verified = new HybridEdgeVerifiedFullOfflineShiftAuthorityV1(
                expectation.ToScope(),
                envelope.Payload.IssuedAtUtc,
                envelope.Payload.ExpiresAtUtc,
                envelope.Payload.DeviceSessionRevision,
                envelope.Payload.RuntimePolicyRevision,
                envelope.PayloadSha256,
                envelope.SigningKeyId,
                envelope.Payload.ContractVersion,
                envelope.Payload.AllowedReadBundleContracts,
                canonical);
            return HybridEdgeFullOfflineShiftAuthorityVerificationV1
                .Verified(verified);
        }
        catch (Exception ex) when (
            ex is ArgumentException or FormatException
                or InvalidDataException or InvalidOperationException
                or OverflowException or CryptographicException)
        {
            return Reject("full_offline_shift_authority_malformed_envelope");
        }
        finally
        {
            // Disposes the per-call key and zeroes the decoded signature, the signature input and
            // the copied envelope on every exit path.
            verificationKey?.Dispose();
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(signatureInput);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private bool TryCreateVerificationKey(string keyId, out ECDsa? key)
    {
        key = null;
        // In provider mode the provider alone decides whether the key id is known.
        if (_trustProvider is not null)
        {
            return _trustProvider.TryCreateVerificationKey(keyId, out key);
        }

        // A key id that differs from the single key's id fails as an unknown key, with no import
        // attempted.
        if (!string.Equals(keyId, _singleKeyId, StringComparison.Ordinal)
            || _singlePublicKey is null)
        {
            return false;
        }

        try
        {
            key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(
                _singlePublicKey,
                out var bytesRead);
            // A byte count shorter than the stored array means trailing data, and that is
            // rejected. The curve is checked again on the imported key.
            if (bytesRead == _singlePublicKey.Length
                && EdgeBundleSignatureProtocolV1.IsP256(key))
            {
                return true;
            }
            key.Dispose();
            key = null;
            return false;
        }
        catch (CryptographicException)
        {
            key?.Dispose();
            key = null;
            return false;
        }
    }

    private static HybridEdgeFullOfflineShiftAuthorityVerificationV1 Reject(
        string reason) => HybridEdgeFullOfflineShiftAuthorityVerificationV1
            .Rejected(reason);

    /// <summary>
    /// Keeps key material out of logs and debugger displays.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeFullOfflineShiftAuthorityVerifierV1 { Trust = [PROTECTED] }";

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Only the single-key bytes are zeroed. The trust provider is not disposed here.
        if (_singlePublicKey is not null)
        {
            CryptographicOperations.ZeroMemory(_singlePublicKey);
        }
    }
}

/// <summary>
/// Result of print-authority verification; carries the verified print
/// authority on success.
/// </summary>
internal sealed record HybridEdgeFullOfflineShiftPrintAuthorityVerificationV1(
    bool IsValid,
    string Reason,
    HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1? Authority)
{
    /// <summary>
    /// Uses a fixed reason string. The print result never carries the detailed reason from the
    /// shift verifier.
    /// </summary>
    internal static HybridEdgeFullOfflineShiftPrintAuthorityVerificationV1
        Verified(HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1 authority)
        => new(
            true,
            "full_offline_shift_print_authority_verified",
            authority);

    /// <summary>
    /// A single reason covers every print rejection, so callers cannot tell which check failed.
    /// </summary>
    internal static HybridEdgeFullOfflineShiftPrintAuthorityVerificationV1
        Rejected() => new(
            false,
            "full_offline_shift_print_authority_rejected",
            null);
}

/// <summary>
/// Narrows a verified shift authority to a print authority for one command type, command contract
/// version and engine version at one trusted instant.
/// </summary>
internal sealed class HybridEdgeFullOfflineShiftPrintAuthorityAdapterV1
{
    private readonly HybridEdgeFullOfflineShiftAuthorityVerifierV1 _verifier;

    public HybridEdgeFullOfflineShiftPrintAuthorityAdapterV1(
        HybridEdgeFullOfflineShiftAuthorityVerifierV1 verifier)
    {
        _verifier = verifier
            ?? throw new ArgumentNullException(nameof(verifier));
    }

    internal HybridEdgeFullOfflineShiftPrintAuthorityVerificationV1 Verify(
        ReadOnlySpan<byte> canonicalEnvelopeUtf8,
        HybridEdgeFullOfflineShiftAuthorityExpectationV1 expectation,
        string commandType,
        int commandContractVersion,
        string engineVersion,
        DateTimeOffset trustedNowUtc)
    {
        // A null expectation or a contract version of zero or less is rejected before any parsing.
        if (expectation is null || commandContractVersion <= 0)
        {
            return Reject();
        }
        try
        {
            // Identity and time guard failures surface as ArgumentException, and the catch below
            // turns them into rejections.
            HybridEdgeLocalOperationBoundPrintGuardV1.RequireIdentity(
                commandType,
                128,
                nameof(commandType));
            HybridEdgeLocalOperationBoundPrintGuardV1.RequireIdentity(
                engineVersion,
                128,
                nameof(engineVersion));
            HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
                trustedNowUtc,
                nameof(trustedNowUtc));
        }
        catch (ArgumentException)
        {
            return Reject();
        }

        // Uses the strict Verify, so envelopes whose contract version is not 2 can never yield a
        // print authority.
        var verification = _verifier.Verify(
            canonicalEnvelopeUtf8,
            expectation,
            trustedNowUtc);
        // A not-yet-current result also ends here as a plain rejection.
        if (!verification.IsValid || verification.Authority is null)
        {
            return Reject();
        }

        var canonical = Array.Empty<byte>();
        try
        {
            var authority = verification.Authority;
            // The canonical bytes are parsed again because NotBeforeUtc and the allowed command
            // contracts are read from the payload, not from the verified authority.
            canonical = authority.GetCanonicalEnvelopeUtf8();
            var payload = FullOfflineShiftAuthorityEnvelopeV1
                .Parse(canonical)
                .Payload;
            var scope = authority.Scope;
            // Time checks are repeated against the caller's instant. For example, trustedNowUtc
            // equal to ExpiresAtUtc is rejected because of the >= comparison, and an IssuedAtUtc
            // later than NotBeforeUtc is rejected.
            if (!payload.AllowsCommandContract(
                commandType,
                commandContractVersion,
                engineVersion)
                // Only a currently open, revisioned shift may print.
                || !scope.CashShiftIsOpen
                || scope.CashShiftId <= 0
                || scope.CashShiftSyncId == Guid.Empty
                || scope.CashShiftVersion <= 0
                || scope.DeviceSessionRevision <= 0
                || scope.RuntimePolicyRevision <= 0
                // Keep the caller's trusted time authoritative: the authority
                // must be active at that instant and within its maximum
                // lifetime.
                || payload.NotBeforeUtc > trustedNowUtc
                || trustedNowUtc >= authority.ExpiresAtUtc
                || authority.IssuedAtUtc > payload.NotBeforeUtc
                || authority.ExpiresAtUtc - authority.IssuedAtUtc
                    > FullOfflineShiftAuthorityV1.MaximumLifetime)
            {
                return Reject();
            }
            // Records the trusted instant used for this decision together with the full scope,
            // command identity and validity window.
            return HybridEdgeFullOfflineShiftPrintAuthorityVerificationV1
                .Verified(new HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1(
                    scope.BusinessId,
                    scope.UserId,
                    scope.NodeId,
                    scope.LocalDeviceId,
                    scope.CloudBridgeDeviceId,
                    scope.BridgeTokenId,
                    scope.ParentPrincipalLeaseId,
                    scope.RoleVersion,
                    scope.CashShiftId,
                    scope.CashShiftSyncId,
                    scope.CashShiftVersion,
                    scope.CashShiftIsOpen,
                    scope.DeviceSessionRevision,
                    scope.RuntimePolicyRevision,
                    scope.FullOfflineProfileId,
                    scope.FullOfflineProfileTupleSha256,
                    commandType,
                    commandContractVersion,
                    engineVersion,
                    trustedNowUtc,
                    authority.IssuedAtUtc,
                    payload.NotBeforeUtc,
                    authority.ExpiresAtUtc,
                    authority.PayloadSha256,
                    authority.SigningKeyId));
        }
        catch (Exception ex) when (
            ex is ArgumentException or FormatException or InvalidDataException
                or InvalidOperationException or OverflowException
                or CryptographicException)
        {
            return Reject();
        }
        finally
        {
            // Zeroes the bytes returned for the second parse. The array starts empty, so this is
            // safe to run when the failure comes first.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgeFullOfflineShiftPrintAuthorityVerificationV1
        Reject() => HybridEdgeFullOfflineShiftPrintAuthorityVerificationV1
            .Rejected();
}
