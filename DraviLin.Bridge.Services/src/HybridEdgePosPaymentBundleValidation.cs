/*
 * Validates an acquired payment bundle against the request that fetched it. On success it returns
 * the verified envelope and its decoded canonical payload bytes. TryExtractCanonicalPayload runs
 * the cheap field and scope checks first. It then hashes the raw response body against the
 * envelope's canonical response JSON, and last decodes the payload and checks both its SHA-256 and
 * that it is already canonical JSON. Byte buffers are zeroed after use.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services
{
    internal static class HybridEdgePosPaymentBundleValidation
    {
        /// <summary>
        /// Entries are keyed by envelope instance without keeping the envelope alive, so a proof is
        /// reused for later checks of the same instance and goes away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<
            EdgeBundleEnvelopeV1,
            PayloadProof> PayloadProofs = new();

        private static readonly ConditionalWeakTable<
            EdgeBundleEnvelopeV1,
            ResponseProof> ResponseProofs = new();

        internal static bool TryExtractCanonicalPayload(
            HybridEdgeBundleAcquisitionResult acquired,
            HybridEdgeBundleAcquisitionRequest request,
            string expectedBundleType,
            out EdgeBundleEnvelopeV1 envelope,
            out byte[] canonicalPayload)
        {
            ArgumentNullException.ThrowIfNull(acquired);
            ArgumentNullException.ThrowIfNull(request);
            envelope = null;
            canonicalPayload = Array.Empty<byte>();
            // The || chain stops at the first failed check, so response hashing and payload
            // decoding run only after the identity and scope checks pass. The ETag must be the
            // generation id in double quotes, compared by ordinal. For example, generation id 3f…
            // needs ETag "3f…" with the quotes, so a W/ weak ETag fails.
            if (!acquired.IsAvailable
                || acquired.VerifiedEnvelope is not EdgeBundleEnvelopeV1 verified
                || acquired.Source is null
                || acquired.Freshness is null
                || acquired.GenerationId is not { } generationIdValue
                || !IsLowercaseSha256(generationIdValue)
                || !string.Equals(
                    acquired.ETag,
                    "\"" + generationIdValue + "\"",
                    StringComparison.Ordinal)
                || !MatchesRequestedScope(
                    verified.Manifest,
                    request,
                    expectedBundleType)
                || !ResponseMatchesVerifiedEnvelope(acquired, verified)
                || !TryDecodeCanonicalPayload(verified, out canonicalPayload))
            {
                return false;
            }
            envelope = verified;
            return true;
        }

        internal static bool TryDecodeCanonicalPayload(
            EdgeBundleEnvelopeV1 verified,
            out byte[] canonicalPayload)
        {
            canonicalPayload = Array.Empty<byte>();
            byte[] decoded = null;
            try
            {
                decoded = verified.DecodeCanonicalPayloadUtf8();
                if (!MatchesSha256(decoded, verified.PayloadSha256)
                    || !PayloadProofs.GetValue(
                        verified,
                        static value => new PayloadProof(value)).IsCanonical.Value)
                {
                    return false;
                }
                canonicalPayload = decoded;
                // Clearing the local hands the buffer to the caller, so the finally block does not
                // zero the bytes being returned. On every other path the decoded bytes are wiped.
                decoded = null;
                return true;
            }
            catch (Exception exceptionValue) when (
                exceptionValue is ArgumentException
                or FormatException
                or InvalidOperationException
                or System.Text.Json.JsonException
                or NotSupportedException)
            {
                return false;
            }
            finally
            {
                if (decoded != null)
                {
                    CryptographicOperations.ZeroMemory(decoded);
                }
            }
        }

        /// <summary>
        /// Accepts exactly 64 characters of 0-9 and a-f. Null, uppercase hex or a 63-character
        /// string fail.
        /// </summary>
        internal static bool IsLowercaseSha256(string value) =>
            value is { Length: 64 } && value.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');

        /// <summary>
        /// Only business-wide bundles pass, because the request branch and the manifest branch must
        /// both be null. The business id must also lie in 1..int.MaxValue, so 0 or 2147483648 is
        /// rejected even when the manifest carries the same value.
        /// </summary>
        private static bool MatchesRequestedScope(
            EdgeBundleManifestV1 manifest,
            HybridEdgeBundleAcquisitionRequest request,
            string expectedBundleType) =>
            string.Equals(
                manifest.BundleType,
                expectedBundleType,
                StringComparison.Ordinal)
            && request.BusinessId is > 0L and <= int.MaxValue
            && manifest.BusinessId == request.BusinessId
            && request.BranchId is null
            && manifest.BranchId is null
            && string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            && manifest.RoleVersion == request.RoleVersion;

        private static bool ResponseMatchesVerifiedEnvelope(
            HybridEdgeBundleAcquisitionResult acquired,
            EdgeBundleEnvelopeV1 envelope)
        {
            try
            {
                var expected = ResponseProofs.GetValue(
                    envelope,
                    static value =>
                    {
                        var bytes = value.GetCanonicalResponseJsonUtf8();
                        try
                        {
                            return new ResponseProof(
                                CanonicalJsonV1.ComputeSha256Hex(bytes));
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(bytes);
                        }
                    });
                // The acquired body is compared as raw bytes, so JSON that is equal in meaning but
                // formatted differently does not match.
                return MatchesSha256(
                    acquired.CanonicalResponseBodyUtf8.Span,
                    expected.Sha256);
            }
            catch (Exception exceptionValue) when (
                exceptionValue is ArgumentException
                or InvalidOperationException
                or System.Text.Json.JsonException
                or NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// A malformed hex string returns false through the FormatException, and FixedTimeEquals
        /// returns false when the decoded hash is not 32 bytes. A null expected string throws
        /// ArgumentNullException, which the callers' ArgumentException filters turn into false.
        /// </summary>
        private static bool MatchesSha256(
            ReadOnlySpan<byte> value,
            string expectedSha256)
        {
            var expected = Array.Empty<byte>();
            try
            {
                expected = Convert.FromHexString(expectedSha256);
                return CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(value),
                    expected);
            }
            catch (FormatException)
            {
                return false;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(expected);
            }
        }

        private sealed record ResponseProof(string Sha256);

        private sealed class PayloadProof
        {
            public PayloadProof(EdgeBundleEnvelopeV1 envelope)
            {
                // Decodes its own copy of the payload, canonicalizes it and compares the two byte
                // for byte, so any byte that canonicalization would change makes the result false.
                // ExecutionAndPublication lets only one thread run this factory.
                IsCanonical = new Lazy<bool>(() =>
                {
                    byte[] decoded = envelope.DecodeCanonicalPayloadUtf8();
                    byte[] canonical = Array.Empty<byte>();
                    try
                    {
                        canonical = CanonicalJsonV1.CanonicalizeToUtf8(decoded);
                        return CryptographicOperations.FixedTimeEquals(
                            decoded,
                            canonical);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(decoded);
                        CryptographicOperations.ZeroMemory(canonical);
                    }
                }, LazyThreadSafetyMode.ExecutionAndPublication);
            }

            internal Lazy<bool> IsCanonical { get; }
        }
    }
}
