/*
 * Derives a deterministic operation key for closing an order with one to twenty tenders. Create
 * serializes the order id, the tender count and each tender's fields into a length-prefixed string
 * under a fixed namespace. It then hashes that string with SHA-256 and embeds the lowercase hex
 * digest in the key. Inputs that are equal after trimming and upper-casing produce the same key,
 * whatever the current culture.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Shared.Determinism;

/// <summary>Stable client-supplied identity for one payment inside a full close operation.</summary>
public sealed record OrderCloseClientTenderIdentity(
    int Ordinal,
    decimal Amount,
    string? PaymentMethod,
    int? PaymentTypeId,
    string? TransactionId,
    string? Currency);

/// <summary>
/// Computes the public operation scope for the combined order-close/payment transaction.
/// </summary>
public static class OrderCloseClientOperationKey
{
    private const string MaterialNamespace = "DraviLin.OrderCloseClientOperationKey/V2";

    /// <summary>
    /// Builds a v2 <c>order-close-client</c> key that binds every material tender field
    /// into a SHA-256 digest.
    /// </summary>
    public static string Create(int orderId, IReadOnlyList<OrderCloseClientTenderIdentity> tenders)
    {
        if (orderId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(orderId));
        }
        ArgumentNullException.ThrowIfNull(tenders);
        // An empty list or more than 20 tenders throws; null entries throw inside the loop.
        if (tenders.Count is 0 or > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(tenders), "An order close operation must contain between 1 and 20 tenders.");
        }

        var material = new StringBuilder(MaterialNamespace);
        Append(material, orderId.ToString(CultureInfo.InvariantCulture));
        Append(material, tenders.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var tender in tenders)
        {
            ArgumentNullException.ThrowIfNull(tender);
            Append(material, tender.Ordinal.ToString(CultureInfo.InvariantCulture));
            // G29 drops trailing zeros, so 10.50m and 10.5m produce the same material.
            Append(material, tender.Amount.ToString("G29", CultureInfo.InvariantCulture));
            Append(material, NormalizeCaseInsensitive(tender.PaymentMethod));
            Append(material, tender.PaymentTypeId?.ToString(CultureInfo.InvariantCulture));
            Append(material, NormalizeReference(tender.TransactionId));
            Append(material, NormalizeCaseInsensitive(tender.Currency));
        }

        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()));
        return $"order-close-client:v2:o{orderId}:h:{Convert.ToHexString(digest).ToLowerInvariant()}";
    }

    private static void Append(StringBuilder target, string? value)
    {
        if (value is null)
        {
            // Null is written as length -1, so it never collides with an empty value, which is
            // written as "|0:".
            target.Append("|-1:");
        }
        else
        {
            // Length prefixing keeps field boundaries unambiguous: "a|b" followed by "c" encodes
            // as "|3:a|b|1:c", which differs from "a" followed by "b|c".
            target.Append('|').Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(value);
        }
    }

    private static string? NormalizeReference(string? value)
    {
        string normalized = value?.Trim() ?? string.Empty;
        // Null, empty or whitespace-only references all become null, so a blank value and a
        // missing one hash the same.
        return normalized.Length is 0 ? null : normalized;
    }

    private static string? NormalizeCaseInsensitive(string? value) =>
        NormalizeReference(value)?.ToUpperInvariant();
}
