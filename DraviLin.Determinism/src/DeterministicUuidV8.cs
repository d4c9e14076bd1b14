/*
 * Derives name-based version-8 UUIDs by hashing a fixed prefix, the domain's length, the domain
 * and the payload. The 4-byte length fixes where the domain ends, so one hash input cannot be
 * re-split into a different domain and payload pair.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraviLin.Determinism;

public static class DeterministicUuidV8
{
    public const int MaxDomainUtf8Bytes = 256;

    public const int MaxPayloadBytes = 1_048_576;

    private static readonly byte[] ProtocolPrefix =
        "DraviLin.DeterministicUuidV8/V1\0"u8.ToArray();

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// A name-based UUID of version 8 (RFC 9562): the first 16 bytes of SHA-256 over the protocol
    /// prefix, the domain's UTF-8 length (4 bytes, big-endian), the domain and the payload, with the
    /// version and variant bits set.
    /// </summary>
    public static Guid Create(string domain, ReadOnlySpan<byte> payload)
    {
        ArgumentException.ThrowIfNullOrEmpty(domain);
        // Strict encoding throws on lone surrogates instead of hashing U+FFFD.
        var domainBytes = StrictUtf8.GetBytes(domain);
        if (domainBytes.Length > MaxDomainUtf8Bytes)
        {
            throw new ArgumentException(
                $"The domain may hold at most {MaxDomainUtf8Bytes} UTF-8 bytes.", nameof(domain));
        }

        if (payload.Length > MaxPayloadBytes)
        {
            throw new ArgumentException(
                $"The payload may hold at most {MaxPayloadBytes} bytes.", nameof(payload));
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> domainLength = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(domainLength, domainBytes.Length);
        hash.AppendData(ProtocolPrefix);
        hash.AppendData(domainLength);
        hash.AppendData(domainBytes);
        hash.AppendData(payload);

        Span<byte> digest = stackalloc byte[32];
        hash.GetHashAndReset(digest);
        // Keeps the low nibble of byte 6 and sets the high nibble to 8, the version, so 0x5C
        // becomes 0x8C.
        digest[6] = (byte)((digest[6] & 0x0F) | 0x80);
        // Keeps the low six bits of byte 8 and sets the top two bits to 10, the RFC variant, so
        // 0xFF becomes 0xBF.
        digest[8] = (byte)((digest[8] & 0x3F) | 0x80);
        // Reading the bytes as big-endian keeps digest order in the GUID's text, so digest[6]
        // shows up as the version digit.
        return new Guid(digest[..16], bigEndian: true);
    }
}
