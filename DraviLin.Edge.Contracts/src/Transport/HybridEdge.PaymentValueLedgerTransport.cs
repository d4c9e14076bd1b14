/*
 * Defines a gift card balance snapshot plus the request and response records that carry it. The
 * snapshot's SnapshotSha256 is meant to come from ComputeSha256, which hashes the business id and
 * card state together with a separate SHA-256 of the card code rather than the code itself.
 * IsLowercaseSha256 checks that a value has the shape of these hex digests.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Gift card balance snapshot whose fingerprint covers the business, card state and the hashed card code.</summary>
public sealed record HybridEdgePosPaymentValueLedgerSnapshotV1(
    int CardId,
    string CardCode,
    long Revision,
    decimal CurrentBalance,
    bool IsActive,
    long? ExpiryUtcTicks,
    string SnapshotSha256)
{
    public static string ComputeSha256(
        int businessId,
        int cardId,
        string? cardCode,
        long revision,
        decimal currentBalance,
        bool isActive,
        long? expiryUtcTicks)
    {
        var codeSha256 = ComputeCodeSha256(cardCode);
        // Fields are joined with "|" using invariant culture. The balance always has two decimals,
        // so 12.5 becomes "12.50". A null expiry becomes an empty field, and the digest is hashed
        // as lowercase hex.
        var material = string.Join(
            "|",
            "hybrid-edge-payment-value-ledger-gift-card-v1",
            businessId.ToString(CultureInfo.InvariantCulture),
            cardId.ToString(CultureInfo.InvariantCulture),
            revision.ToString(CultureInfo.InvariantCulture),
            currentBalance.ToString("0.00", CultureInfo.InvariantCulture),
            isActive ? "1" : "0",
            expiryUtcTicks?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            codeSha256);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// The code is trimmed before hashing, so " ABC " and "ABC" give the same digest. A null code
    /// hashes the same as an empty one.
    /// </summary>
    public static string ComputeCodeSha256(string? cardCode) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cardCode?.Trim() ?? string.Empty))).ToLowerInvariant();

    /// <summary>
    /// Requires exactly 64 characters drawn from 0-9 and a-f, so an uppercase hex digest is
    /// rejected.
    /// </summary>
    public static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

public sealed record HybridEdgePosPaymentValueLedgerSnapshotRequestV1(
    string CardCode,
    string[]? ObservedOperationIds = null);

public sealed record HybridEdgePosPaymentValueLedgerSnapshotResponseV1(
    HybridEdgePosPaymentValueLedgerSnapshotV1 Snapshot,
    string[] ConfirmedOperationIds);
