/*
 * Derives stable identifiers for purchase documents. A document key is a lowercase hex SHA-256 of
 * a small versioned JSON array, built either from the electronic document id alone or from the
 * supplier, type, number and year. A posting id comes from DeterministicUuidV8.Create over the
 * business, the document and the expected revision, so the same inputs give the same Guid. A
 * payload hash is SHA-256 over canonicalized JSON. The three methods share no state and can be
 * called in any order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.Shared.Purchasing;

/// <summary>Purchase documentlarının telefon, server ve replay üstünde kararlı kimliği.</summary>
public static class PurchaseDocumentIdentity
{
    /// <summary>Supplier kimliği öncelikli; yalnız kopma durumunda normalize isim kullanılır.</summary>
    public static string? GetDocumentKey(
        int businessId,
        Guid supplierId,
        string documentType,
        string? documentNumber,
        int documentYear,
        Guid? electronicDocumentId,
        string? supplierName = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(businessId);
        if (documentType is not ("Invoice" or "DeliveryNote" or "CreditNote"))
        {
            throw new ArgumentException("Unknown purchase document type.", nameof(documentType));
        }
        if (documentYear is < 1900 or > 9999) throw new ArgumentOutOfRangeException(nameof(documentYear));

        // The number is NFC-normalized, trimmed and upper-cased, so " inv-7 " and "INV-7" give the
        // same key. The 100-character limit is checked after that trimming.
        var number = documentNumber?.Normalize(NormalizationForm.FormC).Trim().ToUpperInvariant();
        if (number?.Length > 100) throw new ArgumentException("Document number exceeds 100 characters.", nameof(documentNumber));
        if (electronicDocumentId == Guid.Empty)
        {
            throw new ArgumentException("Electronic document identity must not be empty.", nameof(electronicDocumentId));
        }
        // With no electronic id, a blank number leaves nothing stable to hash, so null is returned
        // instead of throwing.
        if (electronicDocumentId is null && string.IsNullOrWhiteSpace(number)) return null;

        // A non-empty supplierId always wins. The normalized name is used only when supplierId is
        // Guid.Empty.
        var supplier = supplierId != Guid.Empty
            ? supplierId.ToString("D")
            : supplierName?.Normalize(NormalizationForm.FormC).Trim().ToUpperInvariant();
        if (electronicDocumentId is null && string.IsNullOrWhiteSpace(supplier)) return null;

        // When an electronic id exists it alone fixes the key, and supplier, type, number and year
        // are ignored. The "name:" prefix keeps a name-based supplier apart from a Guid string.
        var payload = electronicDocumentId is Guid electronicId
            ? new object[] { "purchase-document/v1", businessId, "electronic", electronicId.ToString("D") }
            : new object[]
            {
                "purchase-document/v1",
                businessId,
                supplierId == Guid.Empty ? "name:" + supplier : supplier!,
                documentType,
                number!,
                documentYear
            };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>Replay aynı revision için aynı posting id'yi üretir.</summary>
    public static Guid GetPostingId(int businessId, Guid documentId, long expectedRevision)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(businessId);
        ArgumentOutOfRangeException.ThrowIfNegative(expectedRevision);
        // Revision 0 is accepted, but long.MaxValue is rejected because it cannot be advanced.
        if (documentId == Guid.Empty || expectedRevision == long.MaxValue)
        {
            throw new ArgumentException("Document identity and an advanceable revision are required.");
        }

        return DeterministicUuidV8.Create("purchase-document.post/v1", JsonSerializer.SerializeToUtf8Bytes(new object[]
        {
            businessId,
            documentId.ToString("D"),
            expectedRevision
        }));
    }

    /// <summary>Rule payload'unun sırasına bağlı olmayan kanonik hash'i.</summary>
    public static string GetPayloadHash<T>(T payload)
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The hash is taken over the canonical bytes from the EdgeBundle profile, not over the raw
        // serializer output.
        var canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw, CanonicalJsonProfileV1.EdgeBundle);
        return Convert.ToHexStringLower(SHA256.HashData(canonical));
    }
}
