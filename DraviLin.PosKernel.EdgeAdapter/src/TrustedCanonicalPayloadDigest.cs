/*
 * Checks whether a UTF-8 payload's SHA-256 hash equals an expected hex digest, and reports the
 * outcome as a status value instead of throwing.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;

namespace DraviLin.PosKernel.EdgeAdapter;

internal static class TrustedCanonicalPayloadDigest
{
    internal static TrustedCanonicalPayloadDigestStatus Validate(ReadOnlySpan<byte> canonicalPayloadUtf8, string expectedPayloadSha256)
    {
        // The expected digest must be exactly 64 lowercase hex characters. Null or uppercase input
        // returns InvalidExpectedDigest before any hashing happens.
        if (expectedPayloadSha256 is not { Length: 64 } || expectedPayloadSha256.Any(static character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            return TrustedCanonicalPayloadDigestStatus.InvalidExpectedDigest;
        }

        byte[] payloadDigest = Convert.FromHexString(expectedPayloadSha256);
        Span<byte> suppliedDigest = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(canonicalPayloadUtf8, suppliedDigest);
        // FixedTimeEquals takes the same time wherever the bytes first differ, and a mismatch
        // returns PayloadMismatch.
        if (!CryptographicOperations.FixedTimeEquals(payloadDigest, suppliedDigest))
        {
            return TrustedCanonicalPayloadDigestStatus.PayloadMismatch;
        }

        return TrustedCanonicalPayloadDigestStatus.Valid;
    }
}
