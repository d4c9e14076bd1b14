/*
 * Builds and takes apart the "gcs1.keyId.ciphertext" string that carries a customer's encrypted
 * tax number. KeyIdOf derives the 16-hex key id from a public key. Plaintext builds the JSON that
 * gets encrypted. Encryption and decryption happen elsewhere. On the way back, TrySplit checks the
 * shape and decodes the ciphertext. TryReadPlaintext then accepts decrypted bytes only if they
 * name the expected customer and hold 10 or 11 digits.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Vergi numarasının mühürlü (şifreli) hali:
/// "gcs1", anahtar kimliği ve base64url şifreli metin, noktalarla ayrılmış.
/// </summary>
public static class HybridEdgeCustomerTaxSealV1
{
    public const string Prefix = "gcs1";

    public const int MaximumSealedLength = 512;

    /// <summary>
    /// The regex already limits the string to 502 characters (4 + 1 + 16 + 1 + 480), and the length
    /// check runs before it.
    /// </summary>
    public static bool IsSealedShape(string? value)
        => value is not null
            && value.Length <= MaximumSealedLength
            && SealedShape.IsMatch(value);

    /// <summary>
    /// Açık anahtarın SHA-256 özetinin ilk 16 onaltılık hanesi.
    /// </summary>
    public static string KeyIdOf(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(subjectPublicKeyInfo, hash);
        // The first 16 hex characters are the first 8 bytes of the hash, which is exactly the
        // lowercase 16-hex form that SealedShape requires for the key id.
        return Convert.ToHexStringLower(hash)[..16];
    }

    /// <summary>
    /// Şifrelenecek düz metin: müşteri kimliği ("c") ve rakamlar ("t"),
    /// anahtarları sıralı JSON olarak.
    /// </summary>
    public static byte[] Plaintext(string customerStableSyncId, string digits)
        => JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["c"] = customerStableSyncId,
            ["t"] = digits,
        });

    /// <summary>
    /// Biçimi sınar ve anahtar kimliğiyle şifreli baytları ayırır; şifreyi çözmez.
    /// </summary>
    public static bool TrySplit(string? value, out string keyId, out byte[] cipher)
    {
        keyId = string.Empty;
        cipher = Array.Empty<byte>();
        if (!IsSealedShape(value))
        {
            return false;
        }

        // The shape check guarantees exactly three dot-separated parts, with the base64url text
        // third.
        var parts = value!.Split('.');
        var content = parts[2].Replace('-', '+').Replace('_', '/');
        // Base64url has no padding, so '=' is added up to a multiple of four: 102 characters get
        // 2. A length of 101 gets 3, which FromBase64String rejects, so TrySplit returns false.
        content = content.PadRight(content.Length + (4 - content.Length % 4) % 4, '=');
        try
        {
            cipher = Convert.FromBase64String(content);
            // keyId is set only after decoding succeeds, so on failure both outputs stay empty.
            keyId = parts[1];
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static bool TryReadPlaintext(ReadOnlySpan<byte> plaintext, string customerStableSyncId, out string digits)
    {
        digits = string.Empty;
        try
        {
            using var document = JsonDocument.Parse(plaintext.ToArray());
            var root = document.RootElement;
            // Exactly two properties are allowed, and "c" must equal the given customer id
            // ordinally, so a seal made for another customer is refused. The digits are not
            // checksum-checked here.
            if (root.ValueKind != JsonValueKind.Object
                || root.EnumerateObject().Count() != 2
                || !root.TryGetProperty("c", out var embeddedCustomer)
                || embeddedCustomer.ValueKind != JsonValueKind.String
                || !string.Equals(embeddedCustomer.GetString(), customerStableSyncId, StringComparison.Ordinal)
                || !root.TryGetProperty("t", out var property)
                || property.ValueKind != JsonValueKind.String
                || property.GetString() is not { Length: 10 or 11 } value
                || !value.All(char.IsAsciiDigit))
            {
                return false;
            }

            digits = value;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static readonly Regex SealedShape = new(
        @"^gcs1\.[0-9a-f]{16}\.[A-Za-z0-9_-]{100,480}$",
        RegexOptions.CultureInvariant);
}
