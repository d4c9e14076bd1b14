/*
 * Checks 64-byte r||s P-256 signatures and requires both scalars to lie in [1, order-1].
 * IsCanonical also requires s to be at most half the order. Normalize rewrites a high s as order
 * minus s and leaves r as it is. The base64url encoder and decoder accept only canonical
 * signatures, and decoding rejects any string that does not re-encode to exactly the same text.
 */
using System.Security.Cryptography;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Validates and normalizes an ECDSA P-256 signature in the fixed-width IEEE P1363 form used by
/// WebCrypto. Every accepted scalar is in the interval [1, order-1]; s above L/2 maps to L-s.
/// </summary>
public static partial class P256LowSSignature
{
    /// <summary>
    /// Two 32-byte big-endian scalars, r followed by s.
    /// </summary>
    public const int SignatureLength = 64;
    private const int ScalarLength = 32;
    /// <summary>
    /// 64 bytes encode to 88 base64 characters, the last two of them "=" padding, so the unpadded
    /// base64url form is always 86 characters.
    /// </summary>
    private const int EncodedSignatureLength = 86;

    // P-256 group order in big-endian bytes.
    private static ReadOnlySpan<byte> P256Order => new byte[]
    {
        0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x00,
        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
        0xBC, 0xE6, 0xFA, 0xAD, 0xA7, 0x17, 0x9E, 0x84,
        0xF3, 0xB9, 0xCA, 0xC2, 0xFC, 0x63, 0x25, 0x51
    };

    /// <summary>
    /// The order ends in 0x51 and is odd, so this floor of order/2 counts as low: s equal to it
    /// passes, and s one above it fails.
    /// </summary>
    private static ReadOnlySpan<byte> P256HalfOrder => new byte[]
    {
        0x7F, 0xFF, 0xFF, 0xFF, 0x80, 0x00, 0x00, 0x00,
        0x7F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
        0xDE, 0x73, 0x7D, 0x56, 0xD3, 0x8B, 0xCF, 0x42,
        0x79, 0xDC, 0xE5, 0x61, 0x7E, 0x31, 0x92, 0xA8
    };

    public static bool IsCanonical(ReadOnlySpan<byte> signature)
    {
        if (!HasValidP1363Scalars(signature)) return false;
        // Only s is held to the low half; r just has to pass the range check above.
        return CompareUnsigned(signature[ScalarLength..], P256HalfOrder) <= 0;
    }

    public static byte[] Normalize(ReadOnlySpan<byte> signature)
    {
        if (!HasValidP1363Scalars(signature))
            throw new ArgumentException("A P-256 P1363 signature must contain valid r and s scalars.", nameof(signature));

        var normalized = signature.ToArray();
        // Only the s half of the copy is overwritten. For example, s = order-1 becomes 1, and s =
        // half order plus 1 becomes half order.
        if (CompareUnsigned(signature[ScalarLength..], P256HalfOrder) > 0)
            SubtractFromOrder(signature[ScalarLength..], normalized.AsSpan(ScalarLength));
        return normalized;
    }

    public static string EncodeBase64Url(ReadOnlySpan<byte> signature)
    {
        // Standard base64 is changed to base64url by dropping "=" padding and mapping '+' to '-'
        // and '/' to '_'.
        if (!IsCanonical(signature)) throw new ArgumentException("A canonical low-S P-256 P1363 signature is required.", nameof(signature));
        return Convert.ToBase64String(signature)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static byte[] DecodeBase64Url(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Length and alphabet are checked before any decoding, so padded or wrong-sized input is
        // rejected early.
        if (value.Length != EncodedSignatureLength ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
            throw new ArgumentException("The P-256 signature is not canonical base64url.", nameof(value));
        // An 86-character value always needs exactly two padding characters to become valid
        // standard base64.
        var padded = value.Replace('-', '+').Replace('_', '/') + "==";
        var decoded = Array.Empty<byte>();
        var transferred = false;
        try
        {
            decoded = Convert.FromBase64String(padded);
            // 86 characters carry 516 bits for 512 bits of data. Re-encoding and comparing rejects
            // strings whose spare bits are set, and any string that decodes to the same bytes in
            // more than one way. A high-S signature is rejected here rather than normalized.
            if (!IsCanonical(decoded) || !string.Equals(EncodeBase64Url(decoded), value, StringComparison.Ordinal))
                throw new ArgumentException("The P-256 signature is not canonical low-S.", nameof(value));
            transferred = true;
            return decoded;
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("The P-256 signature is not valid base64url.", nameof(value), exception);
        }
        finally
        {
            // The decoded bytes are zeroed on every failure path, including a format exception. On
            // success the array goes to the caller unzeroed.
            if (!transferred) CryptographicOperations.ZeroMemory(decoded);
        }
    }

    private static bool HasValidP1363Scalars(ReadOnlySpan<byte> signature)
    {
        if (signature.Length != SignatureLength) return false;
        var r = signature[..ScalarLength];
        var s = signature[ScalarLength..];
        return !IsZero(r) && CompareUnsigned(r, P256Order) < 0 &&
               !IsZero(s) && CompareUnsigned(s, P256Order) < 0;
    }

    /// <summary>
    /// All bytes are ORed without exiting early, so the loop always runs over the full scalar.
    /// </summary>
    private static bool IsZero(ReadOnlySpan<byte> value)
    {
        var difference = 0;
        foreach (var octet in value) difference |= octet;
        return difference == 0;
    }

    /// <summary>
    /// Big-endian compare of two equal-length scalars: -1, 0 or 1. Every byte is read; the first
    /// differing byte decides.
    /// </summary>
    private static int CompareUnsigned(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        var result = 0;
        for (var index = 0; index < ScalarLength; index++)
        {
            var difference = left[index] - right[index];
            if (result == 0) result = Math.Sign(difference);
        }
        return result;
    }

    /// <summary>
    /// Schoolbook subtraction from the least significant byte upward. For example, order byte 0x51
    /// minus value byte 0x60 gives -15, which becomes 241 (0xF1) and carries a borrow of 1 into the
    /// next byte. Callers only pass s below the order, so no borrow is left over at the end.
    /// </summary>
    private static void SubtractFromOrder(ReadOnlySpan<byte> value, Span<byte> destination)
    {
        var borrow = 0;
        for (var index = ScalarLength - 1; index >= 0; index--)
        {
            var result = P256Order[index] - value[index] - borrow;
            if (result < 0)
            {
                result += 256;
                borrow = 1;
            }
            else borrow = 0;
            destination[index] = (byte)result;
        }
    }
}
