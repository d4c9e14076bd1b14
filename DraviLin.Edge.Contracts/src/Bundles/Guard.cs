/*
 * Validation helpers that either return their input unchanged or throw ArgumentException, so a
 * caller can check and assign in one expression. They cover canonical lowercase GUID text,
 * lowercase hex SHA-256 digests, bounded trimmed identities, a fixed set of aggregate types, the
 * read-base bundle type each aggregate type requires, and UTC timestamps; one helper reads a
 * decimal's scale.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

internal static class Guard
{
    internal static string Guid(string value, string name)
    {
        // Re-formatting the parsed value with "D" and comparing ordinally rejects uppercase,
        // braces or other layouts that TryParseExact would still accept; the all-zero GUID is also
        // refused.
        if (!System.Guid.TryParseExact(value, "D", out var parsed) || parsed == System.Guid.Empty ||
            !string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal))
            throw new ArgumentException("The stable identity is invalid.", name);
        return value;
    }
    internal static string Sha(string value, string name)
    {
        // Exactly 64 characters from 0-9 and a-f, the hex length of a SHA-256 digest; uppercase
        // hex fails.
        if (value is null || value.Length != 64 || !value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new ArgumentException("The digest is invalid.", name);
        return value;
    }
    internal static string Identity(string value, int maximum, string name)
    {
        // Rejects empty or over-long values, any leading or trailing whitespace (Trim would change
        // the string), and any control character.
        if (value is null || value.Length <= 0 || value.Length > maximum ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl))
            throw new ArgumentException("The identity is invalid.", name);
        return value;
    }
    internal static string AggregateType(string value) =>
        value is "customer" or "order" or "table" or "cash-shift" or "order-item-inventory" or
        "purchase-document"
            ? value
            : throw new ArgumentException("The aggregate type is unsupported.");
    internal static string ReadBaseBundleType(string aggregateType, string value)
    {
        // Each aggregate type allows exactly one bundle type, with "order" and "table" sharing
        // one; an unknown type throws before the comparison.
        var expected = aggregateType switch
        {
            "customer" => "pos-customer-read-v1",
            "order" or "table" => "pos-floor-v3",
            "cash-shift" => "pos-cash-read-v1",
            "purchase-document" => "pos-stock-recipe-read-v1",
            "order-item-inventory" => "pos-inventory-order-lifecycle-catalog-v2",
            _ => throw new ArgumentException("The aggregate type is unsupported.")
        };
        if (!string.Equals(value, expected, StringComparison.Ordinal))
            throw new ArgumentException("The read-base requirement is invalid.");
        return value;
    }
    internal static DateTimeOffset Utc(DateTimeOffset value, string name)
    {
        // The default value is refused as well as any non-zero offset, so a time must already
        // carry offset zero.
        if (value == default || value.Offset != TimeSpan.Zero)
            throw new ArgumentException("The timestamp must be UTC.", name);
        return value;
    }
    /// <summary>
    /// The scale sits in bits 16-23 of the fourth GetBits element; the mask keeps seven bits, so
    /// 1.250m gives 3.
    /// </summary>
    internal static int Scale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0x7f;
}
