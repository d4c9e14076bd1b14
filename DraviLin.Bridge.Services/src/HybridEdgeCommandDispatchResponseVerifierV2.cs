/*
 * Verifies a signed command-dispatch response body, or a retained status-inquiry answer, against
 * the attempt, operation and request hash the caller expects, and wraps a body that passes in a
 * verified-response seal. Each path runs the same sequence: shape checks on the inputs, a
 * fixed-time comparison of the body's SHA-256 with the evidence hash, parsing with an exact
 * canonical round-trip check, a trusted-key lookup, the signature check, and the claim comparison.
 * The first step that fails picks the reason code. Terminal acks go through a cache keyed by body
 * hash, claims and evidence, which serves only trusted keys and keeps only applied or permanently
 * rejected results within entry and byte limits. A VerificationSeal can be built only with the
 * private SealAuthority object, so only code inside this class can issue one.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Verifies one exact Hybrid Edge V2 command-dispatch response body.
///
/// It returns a *Verified* response only after all checks pass:
/// exact SHA-256 of the response body, exact canonical JSON round trip,
/// a trusted signing key, a valid signature over the body, and exact
/// requested claims. The signing key id is a canonical SHA-256 value.
/// </summary>
internal sealed partial class HybridEdgeCommandDispatchResponseVerifierV2
{
    /// <summary>
    /// Maximum accepted response-body UTF-8 octets.
    /// </summary>
    internal const int MaximumCanonicalResponseBytes = 98304;
    /// <summary>
    /// Key ring used both to ask whether a key id is trusted and to create the disposable
    /// verification key for a signature check.
    /// </summary>
    private readonly HybridEdgeBundleTrustKeyRing _trustedKeys;

    /// <summary>
    /// A null key ring is rejected here, so every later lookup can use it without a check.
    /// </summary>
    internal HybridEdgeCommandDispatchResponseVerifierV2(
        HybridEdgeBundleTrustKeyRing trustedKeys)
    {
        _trustedKeys = trustedKeys ??
            throw new ArgumentNullException(nameof(trustedKeys));
    }

    /// <summary>
    /// Returns on the first failing step with that step's reason code. Only the pre-checks and the
    /// body-hash comparison run before parsing, so a body that doesn't match the evidence hash is
    /// never parsed. Claims are compared last, after the signature, so a claim mismatch is reported
    /// only for a body signed by a trusted key. Exceptions of types outside the catch filter reach
    /// the caller.
    /// </summary>
    internal HybridEdgeCommandDispatchResponseVerificationV2 Verify(
        ReadOnlySpan<byte> responseBodyUtf8,
        HybridEdgeCommandDispatchResponseExpectedClaimsV2 expectedClaims,
        HybridEdgeCommandDispatchResponseSignatureEvidenceV2 signatureEvidence)
    {
        // Rejects empty bodies, bodies over 98304 bytes, and claims or evidence whose fields fail
        // the guard's format checks. All of these get the same generic reason.
        if (responseBodyUtf8.IsEmpty || responseBodyUtf8.Length > MaximumCanonicalResponseBytes
            || !TryValidateClaims(expectedClaims)
            || !TryValidateSignatureEvidence(signatureEvidence))
        {
            return Invalid("edge_v2_response_invalid");
        }

        // The hash computed from the received bytes must equal the hash named in the evidence; the
        // comparison is fixed-time.
        if (!HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(
            HybridEdgeCommandDispatchGuard.ComputeSha256(responseBodyUtf8),
            signatureEvidence.ResponseSha256))
        {
            return Invalid("edge_v2_response_hash_mismatch");
        }

        // Starts as an empty array so the finally block can always zero it, even when Parse throws
        // before any canonical bytes exist.
        var canonicalBytes = Array.Empty<byte>();
        try
        {
            var body = HybridEdgeCommandDispatchResponseV2.Parse(responseBodyUtf8);
            // Re-serializing the parsed body must reproduce the received bytes exactly.
            // FixedTimeEquals is false for any length or byte difference, so a body whose key
            // order, spacing or escaping differs from the canonical form fails as invalid.
            canonicalBytes = body.GetCanonicalJsonUtf8();

            // Defence in depth for a future caller-visible constructor/parser.
            if (!CryptographicOperations.FixedTimeEquals(
                responseBodyUtf8,
                canonicalBytes))
            {
                return Invalid("edge_v2_response_invalid");
            }

            // An unknown key id and a null key from the ring both count as untrusted.
            if (!_trustedKeys.TryCreateVerificationKey(
                signatureEvidence.SigningKeyId,
                out var verificationKey) || verificationKey is null)
            {
                return Invalid("edge_v2_response_key_untrusted");
            }

            // The key is disposed as soon as the signature check ends, whatever its result. The
            // dispatch protocol receives the signing key id as well as the signature.
            using (verificationKey)
            {
                if (!HybridEdgeCommandDispatchResponseSignatureProtocolV2.Verify(
                    verificationKey,
                    responseBodyUtf8,
                    signatureEvidence.SigningKeyId,
                    signatureEvidence.Signature))
                {
                    return Invalid("edge_v2_response_signature_invalid");
                }
            }

            if (!ClaimsEqual(body, expectedClaims))
            {
                return Invalid("edge_v2_response_claim_mismatch");
            }

            // ToArray copies the caller's span into a new array, so the seal owns its bytes after
            // return. DirectDispatch is recorded as the evidence kind.
            return HybridEdgeCommandDispatchResponseVerificationV2.Valid(
                HybridEdgeVerifiedCommandDispatchResponseV2.CreateFromVerificationSeal(
                    new VerificationSeal(
                        body.AttemptId,
                        body.OperationId,
                        body.RequestSha256,
                        body.Disposition,
                        body.CloudReceiptId,
                        body.CanonicalResultJson,
                        body.ResultSha256,
                        body.ServerWatermark,
                        body.ResultingAggregateVersion,
                        body.ReasonCode,
                        ImmutableArray.CreateRange(responseBodyUtf8.ToArray()),
                        signatureEvidence.ResponseSha256,
                        signatureEvidence.SigningKeyId,
                        signatureEvidence.Signature,
                        HybridEdgeCommandTerminalAckEvidenceKindV2.DirectDispatch,
                        SealAuthority)));
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            CryptographicException or
            FormatException or
            InvalidDataException or
            InvalidOperationException or
            OverflowException or
            System.Text.Json.JsonException)
        {
            // Exceptions of the listed types, whether from the parser, the canonicalizer, the key
            // or the signature check, collapse into the generic invalid reason.
            return Invalid("edge_v2_response_invalid");
        }
        finally
        {
            // Clears the canonical copy on every exit. The seal holds its own copy of the received
            // body, so this doesn't affect a returned result.
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    private static HybridEdgeCommandDispatchResponseVerificationV2 Invalid(
        string reason)
    {
        return HybridEdgeCommandDispatchResponseVerificationV2.Invalid(reason);
    }

    /// <summary>
    /// Returns false instead of throwing, for a null claims object or for any guard check that
    /// throws ArgumentException; other exception types are not caught. Both ids must pass the
    /// canonical UUID check and the request hash the SHA-256 check.
    /// </summary>
    private static bool TryValidateClaims(
        HybridEdgeCommandDispatchResponseExpectedClaimsV2 claims)
    {
        if (claims is null)
        {
            return false;
        }

        try
        {
            HybridEdgeCommandDispatchGuard.ValidateCanonicalUuid(
                claims.AttemptId, nameof(claims.AttemptId));
            HybridEdgeCommandDispatchGuard.ValidateCanonicalUuid(
                claims.OperationId, nameof(claims.OperationId));
            HybridEdgeCommandDispatchGuard.ValidateSha256(
                claims.RequestSha256, nameof(claims.RequestSha256));
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Works like TryValidateClaims. The response hash and the signing key id must both pass the
    /// SHA-256 format check, and the signature must pass the base64url check.
    /// </summary>
    private static bool TryValidateSignatureEvidence(
        HybridEdgeCommandDispatchResponseSignatureEvidenceV2 evidence)
    {
        if (evidence is null)
        {
            return false;
        }

        try
        {
            HybridEdgeCommandDispatchGuard.ValidateSha256(
                evidence.ResponseSha256, nameof(evidence.ResponseSha256));
            HybridEdgeCommandDispatchGuard.ValidateSha256(
                evidence.SigningKeyId, nameof(evidence.SigningKeyId));
            HybridEdgeCommandDispatchGuard.ValidateBase64Url(
                evidence.Signature, nameof(evidence.Signature));
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The attempt and operation ids must match ordinally, which is case-sensitive and ignores
    /// culture. The request hash goes through the guard's fixed-time SHA-256 comparison.
    /// </summary>
    private static bool ClaimsEqual(
        HybridEdgeCommandDispatchResponseV2 response,
        HybridEdgeCommandDispatchResponseExpectedClaimsV2 claims)
    {
        return string.Equals(
                response.AttemptId,
                claims.AttemptId,
                StringComparison.Ordinal)
            && string.Equals(
                response.OperationId,
                claims.OperationId,
                StringComparison.Ordinal)
            && HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(
                response.RequestSha256,
                claims.RequestSha256);
    }

    /// <summary>
    /// Runs the same three checks as ClaimsEqual, but a status-inquiry answer carries the original
    /// attempt id and original request hash, and those are what must equal the claims.
    /// </summary>
    private static bool StatusInquiryClaimsEqual(
        HybridEdgeCommandStatusInquiryResponseV2 response,
        HybridEdgeCommandDispatchResponseExpectedClaimsV2 claims)
        => string.Equals(
               response.OriginalAttemptId,
               claims.AttemptId,
               StringComparison.Ordinal)
            && string.Equals(
                response.OperationId,
                claims.OperationId,
                StringComparison.Ordinal)
            && HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(
                response.OriginalRequestSha256,
                claims.RequestSha256);

    /// <summary>
    /// Inputs that fail the pre-checks, or whose signing key IsTrustedKey rejects at this moment,
    /// bypass the cache and go straight to the uncached path, which reports its own reason. The
    /// trust check runs on every call, so cached results for a key stop being served once the ring
    /// no longer trusts it.
    /// </summary>
    private HybridEdgeCommandDispatchResponseVerificationV2 VerifyCachedTerminalAck(
        ReadOnlySpan<byte> body, HybridEdgeCommandDispatchResponseExpectedClaimsV2 claims,
        HybridEdgeCommandDispatchResponseSignatureEvidenceV2 signature)
    {
        if (body.IsEmpty || body.Length > MaximumCanonicalResponseBytes
            || !TryValidateClaims(claims)
            || !TryValidateSignatureEvidence(signature))
            return VerifyTerminalAckCore(body, claims, signature);
        // The key combines the hash of the actual body with the claims and evidence objects.
        // Record equality compares all three through their own Equals, so the same body with
        // different claims or evidence is a separate entry.
        var key = new TerminalCacheKey(
            HybridEdgeCommandDispatchGuard.ComputeSha256(body),
            claims, signature);
        if (!_trustedKeys.IsTrustedKey(signature.SigningKeyId))
            return VerifyTerminalAckCore(body, claims, signature);
        lock (_terminalCacheGate)
        {
            if (_terminalCache.TryGetValue(key, out var cached)) return cached;
        }
        // Verification runs outside the lock, so two callers with the same key can both verify.
        // The second to reach the insert block finds the entry already there and returns the
        // stored result.
        var result = VerifyTerminalAckCore(body, claims, signature);
        // Only valid results with an Applied or PermanentlyRejected disposition are cached.
        // Replayed answers and every failure are returned without being stored, so they are
        // verified again on the next call.
        if (!result.IsValid || result.Response is not
            {
                Disposition:
                    HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                    HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected
            } response)
            return result;
        var bytes = response.CanonicalResponseBody.Length;
        // A single response larger than the whole 8,388,608-byte budget is never cached. This also
        // guarantees the eviction loop below can always make room.
        if (bytes > MaximumTerminalCacheBytes) return result;
        lock (_terminalCacheGate)
        {
            if (_terminalCache.ContainsKey(key)) return _terminalCache[key];
            // Evicts in insertion order, since lookups never touch the queue. Example: with 256
            // entries holding 8,300,000 bytes and a new 100,000-byte response, the oldest entries
            // are removed until the count is below 256 and the total plus 100,000 is at most
            // 8,388,608.
            while (_terminalCache.Count >= MaximumTerminalCacheEntries
                || _terminalCacheBytes + bytes > MaximumTerminalCacheBytes)
            {
                var evicted = _terminalCacheOrder.Dequeue();
                _terminalCacheBytes -= _terminalCache[evicted]
                    .Response!.CanonicalResponseBody.Length;
                _terminalCache.Remove(evicted);
            }
            _terminalCache.Add(key, result);
            _terminalCacheOrder.Enqueue(key);
            // The counter holds the sum of CanonicalResponseBody lengths of the cached entries. It
            // changes only under the lock, together with the dictionary and the queue.
            _terminalCacheBytes += bytes;
        }
        return result;
    }

    /// <summary>
    /// Passes the trust question for a retained ack's key id straight to the key ring.
    /// </summary>
    internal bool IsTrustedRetainedTerminalAckKey(string keyId)
        => _trustedKeys.IsTrustedKey(keyId);

    /// <summary>
    /// Entry point for terminal acks; every call goes through the cache path.
    /// </summary>
    internal HybridEdgeCommandDispatchResponseVerificationV2 VerifyTerminalAck(
        ReadOnlySpan<byte> responseBodyUtf8,
        HybridEdgeCommandDispatchResponseExpectedClaimsV2 expectedClaims,
        HybridEdgeCommandDispatchResponseSignatureEvidenceV2 signatureEvidence)
        => VerifyCachedTerminalAck(
            responseBodyUtf8, expectedClaims, signatureEvidence);

    /// <summary>
    /// Tries the body first as a direct dispatch response and, if that fails for any reason, as a
    /// status-inquiry answer. When both fail, the status-inquiry reason is the one returned.
    /// </summary>
    private HybridEdgeCommandDispatchResponseVerificationV2 VerifyTerminalAckCore(
        ReadOnlySpan<byte> responseBodyUtf8,
        HybridEdgeCommandDispatchResponseExpectedClaimsV2 expectedClaims,
        HybridEdgeCommandDispatchResponseSignatureEvidenceV2 signatureEvidence)
    {
        var direct = Verify(
            responseBodyUtf8, expectedClaims, signatureEvidence);
        if (direct.IsValid) return direct;
        return VerifyStatusInquiryAck(
            responseBodyUtf8, expectedClaims, signatureEvidence);
    }

    /// <summary>
    /// Verifies a retained status-inquiry answer as a terminal ack: the same body-hash, canonical,
    /// trusted-key and signature checks as a dispatch response, under the status-inquiry signing
    /// protocol, and the original attempt, operation and request must match the claims. Only a
    /// terminal answer (applied, replayed or permanently rejected) is an ack.
    /// </summary>
    private HybridEdgeCommandDispatchResponseVerificationV2 VerifyStatusInquiryAck(
        ReadOnlySpan<byte> responseBodyUtf8,
        HybridEdgeCommandDispatchResponseExpectedClaimsV2 expectedClaims,
        HybridEdgeCommandDispatchResponseSignatureEvidenceV2 signatureEvidence)
    {
        // The size limit here is the status-inquiry type's own maximum, not this class's dispatch
        // constant.
        if (responseBodyUtf8.IsEmpty
            || responseBodyUtf8.Length > HybridEdgeCommandStatusInquiryResponseV2.MaximumCanonicalResponseBytes
            || !TryValidateClaims(expectedClaims)
            || !TryValidateSignatureEvidence(signatureEvidence))
        {
            return Invalid("edge_v2_response_invalid");
        }

        if (!HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(
            HybridEdgeCommandDispatchGuard.ComputeSha256(responseBodyUtf8),
            signatureEvidence.ResponseSha256))
        {
            return Invalid("edge_v2_response_hash_mismatch");
        }

        var canonicalBytes = Array.Empty<byte>();
        try
        {
            var body = HybridEdgeCommandStatusInquiryResponseV2.Parse(responseBodyUtf8);
            canonicalBytes = body.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(responseBodyUtf8, canonicalBytes))
            {
                return Invalid("edge_v2_response_invalid");
            }

            // The two disposition enums number their members differently, so the mapping is by
            // name; a non-terminal answer is not an ack.
            HybridEdgeCommandDispatchResponseDispositionV2? disposition = body.Disposition switch
            {
                HybridEdgeCommandStatusInquiryDispositionV2.Applied =>
                    HybridEdgeCommandDispatchResponseDispositionV2.Applied,
                HybridEdgeCommandStatusInquiryDispositionV2.Replayed =>
                    HybridEdgeCommandDispatchResponseDispositionV2.Replayed,
                HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected =>
                    HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected,
                _ => null
            };
            // The terminal check runs before the key lookup and the signature check, so a
            // non-terminal answer is reported as not terminal even when its key or signature would
            // fail.
            if (disposition is null)
            {
                return Invalid("edge_v2_response_not_terminal");
            }

            if (!_trustedKeys.TryCreateVerificationKey(
                signatureEvidence.SigningKeyId,
                out var verificationKey) || verificationKey is null)
            {
                return Invalid("edge_v2_response_key_untrusted");
            }

            using (verificationKey)
            {
                // Unlike the dispatch protocol, the status-inquiry protocol gets the key and the
                // signature but not the key id.
                if (!HybridEdgeCommandStatusInquiryResponseSignatureProtocolV2.Verify(
                    verificationKey,
                    responseBodyUtf8,
                    signatureEvidence.Signature))
                {
                    return Invalid("edge_v2_response_signature_invalid");
                }
            }

            if (!StatusInquiryClaimsEqual(body, expectedClaims))
            {
                return Invalid("edge_v2_response_claim_mismatch");
            }

            // The seal carries the original attempt id and request hash, the mapped dispatch
            // disposition, and StatusInquiry as the evidence kind.
            return HybridEdgeCommandDispatchResponseVerificationV2.Valid(
                HybridEdgeVerifiedCommandDispatchResponseV2.CreateFromVerificationSeal(
                    new VerificationSeal(
                        body.OriginalAttemptId,
                        body.OperationId,
                        body.OriginalRequestSha256,
                        disposition.Value,
                        body.CloudReceiptId,
                        body.CanonicalResultJson,
                        body.ResultSha256,
                        body.ServerWatermark,
                        body.ResultingAggregateVersion,
                        body.ReasonCode,
                        ImmutableArray.CreateRange(responseBodyUtf8.ToArray()),
                        signatureEvidence.ResponseSha256,
                        signatureEvidence.SigningKeyId,
                        signatureEvidence.Signature,
                        HybridEdgeCommandTerminalAckEvidenceKindV2.StatusInquiry,
                        SealAuthority)));
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            CryptographicException or
            FormatException or
            InvalidDataException or
            InvalidOperationException or
            OverflowException or
            System.Text.Json.JsonException)
        {
            return Invalid("edge_v2_response_invalid");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    /// <summary>
    /// Token the seal constructor compares by reference. Only code that can read this private field
    /// can create a seal; any other object makes the constructor throw.
    /// </summary>
    private static readonly object SealAuthority = new();
    private sealed record TerminalCacheKey(
        string ActualBodySha256,
        HybridEdgeCommandDispatchResponseExpectedClaimsV2 Claims,
        HybridEdgeCommandDispatchResponseSignatureEvidenceV2 Signature);
    /// <summary>
    /// Cap on the number of cached terminal acks.
    /// </summary>
    private const int MaximumTerminalCacheEntries = 256;
    /// <summary>
    /// Byte cap on cached canonical bodies: 8 × 1024 × 1024 = 8,388,608.
    /// </summary>
    private const int MaximumTerminalCacheBytes = 8 * 1024 * 1024;
    /// <summary>
    /// One lock guards the dictionary, the order queue and the byte counter together, keeping the
    /// three consistent.
    /// </summary>
    private readonly object _terminalCacheGate = new();
    private readonly Dictionary<TerminalCacheKey,
        HybridEdgeCommandDispatchResponseVerificationV2> _terminalCache = new();
    private readonly Queue<TerminalCacheKey> _terminalCacheOrder = new();
    private int _terminalCacheBytes;

    /// <summary>
    /// Immutable carrier of a verified response's fields plus its exact body, hash, key id,
    /// signature and evidence kind. The constructor refuses any authority object other than
    /// SealAuthority.
    /// </summary>
    internal sealed class VerificationSeal
    {
        public VerificationSeal(
            string attemptId,
            string operationId,
            string requestSha256,
            HybridEdgeCommandDispatchResponseDispositionV2 disposition,
            string? cloudReceiptId,
            string? canonicalResultJson,
            string? resultSha256,
            string? serverWatermark,
            long? resultingAggregateVersion,
            string? reasonCode,
            ImmutableArray<byte> canonicalResponseBody,
            string responseSha256,
            string signingKeyId,
            string signature,
            HybridEdgeCommandTerminalAckEvidenceKindV2 evidenceKind,
            object authority)
        {
            if (!object.ReferenceEquals(
                authority,
                HybridEdgeCommandDispatchResponseVerifierV2.SealAuthority))
            {
                throw new InvalidOperationException(
                    "Only the V2 cryptographic verifier may issue a response seal.");
            }

            AttemptId = attemptId;
            OperationId = operationId;
            RequestSha256 = requestSha256;
            Disposition = disposition;
            CloudReceiptId = cloudReceiptId;
            CanonicalResultJson = canonicalResultJson;
            ResultSha256 = resultSha256;
            ServerWatermark = serverWatermark;
            ResultingAggregateVersion = resultingAggregateVersion;
            ReasonCode = reasonCode;
            CanonicalResponseBody = canonicalResponseBody;
            ResponseSha256 = responseSha256;
            SigningKeyId = signingKeyId;
            Signature = signature;
            EvidenceKind = evidenceKind;
        }

        internal string AttemptId { get; }
        internal string OperationId { get; }
        internal string RequestSha256 { get; }
        internal HybridEdgeCommandDispatchResponseDispositionV2 Disposition
        {
            get;
        }
        internal string? CloudReceiptId { get; }
        internal string? CanonicalResultJson { get; }
        internal string? ResultSha256 { get; }
        internal string? ServerWatermark { get; }
        internal long? ResultingAggregateVersion { get; }
        internal string? ReasonCode { get; }
        internal ImmutableArray<byte> CanonicalResponseBody { get; }
        internal string ResponseSha256 { get; }
        internal string SigningKeyId { get; }
        internal string Signature { get; }
        internal HybridEdgeCommandTerminalAckEvidenceKindV2
            EvidenceKind
        { get; }
    }
}
