/*
 * Creates and checks opaque ids made of 32 random bytes in unpadded base64url. A string is
 * accepted only when it decodes to 32 bytes and re-encodes to itself.
 */
using System.Linq;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosPaymentPreparedAuthorityProtocolV2
{
    internal const string HeaderName = "X-Hybrid-Edge-Payment-Prepared-Authority";
    internal const int OpaqueIdBytes = 32;
    /// <summary>
    /// 32 bytes encode to 44 base64 characters with one '=' pad, and dropping the pad leaves 43.
    /// </summary>
    internal const int OpaqueIdLength = 43;

    internal static bool IsCanonicalOpaqueId(string? value)
    {
        if (value is null
            || value.Length != OpaqueIdLength
            || value.Any(static character => character is not
                ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_')))
            return false;
        try
        {
            // The standard alphabet is restored, and the one pad that 43 characters need is added
            // back.
            var restored = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=");
            try
            {
                // The last character holds 4 payload bits, so variants such as a final 'A' or 'B'
                // decode alike. Re-encoding rejects the non-canonical one.
                return restored.Length == OpaqueIdBytes
                    && string.Equals(value, ToBase64Url(restored), StringComparison.Ordinal);
            }
            finally
            {
                // The decoded bytes are wiped once the check ends.
                CryptographicOperations.ZeroMemory(restored);
            }
        }
        catch (FormatException)
        {
            return false;
        }
    }

    internal static string CreateOpaqueId()
    {
        Span<byte> bytes = stackalloc byte[OpaqueIdBytes];
        RandomNumberGenerator.Fill(bytes);
        try
        {
            return ToBase64Url(bytes);
        }
        finally
        {
            // The random bytes are wiped once encoded.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static string ToBase64Url(ReadOnlySpan<byte> value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
