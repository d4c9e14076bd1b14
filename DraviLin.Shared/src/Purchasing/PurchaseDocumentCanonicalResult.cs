/*
 * Binds a purchase document's posting outcome into canonical JSON together with the SHA-256 hex of
 * those bytes.
 */
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentCanonicalResult(string Json, string Sha256)
{
    public static PurchaseDocumentCanonicalResult Create(
        Guid documentId,
        Guid postingId,
        long resultingRevision,
        string status,
        string effectsSha256)
    {
        // Accepts only non-empty ids, a positive revision, one of three statuses and a
        // 64-character lowercase hex effects hash; anything else throws.
        if (documentId == Guid.Empty || postingId == Guid.Empty || resultingRevision <= 0L ||
            status is not ("Posted" or "PartiallyPosted" or "Corrected") ||
            effectsSha256 is null || effectsSha256.Length != 64 || effectsSha256.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new InvalidDataException("The purchase document result binding is invalid.");
        // The returned Json and Sha256 both come from the same canonical bytes.
        var canonical = CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.SerializeToUtf8Bytes(
            new { documentId, postingId, resultingRevision, status, effectsSha256 }));
        return new(Encoding.UTF8.GetString(canonical), CanonicalJsonV1.ComputeSha256Hex(canonical));
    }
}
