using System.Security.Cryptography;
using System.Text;

namespace DraviLin.PosKernel.Customers;

// Pure derivations for customer collections (customer balance debit = tahsilat): the cash
// movement operation id, the cash/non-cash split rule, the cash movement description and
// the closed-shift reason. This file has no IO.
public static class PosCustomerCollection
{
    public const string CashPaymentMethod = "Cash";
    public const string CashMovementType = "CashIn";
    public const string CashShiftRequiredReason = "customer_collection_cash_shift_required";

    public static bool IsCollection(string? adjustmentType) =>
        string.Equals(adjustmentType, "Debit", StringComparison.Ordinal);

    // Derived from the payment method: only a cash collection takes physical cash.
    public static bool TakesCash(string? adjustmentType, string? paymentMethod) =>
        IsCollection(adjustmentType)
        && string.Equals(paymentMethod?.Trim(), CashPaymentMethod, StringComparison.OrdinalIgnoreCase);

    // Version-5-style UUID over the collection operation id: deterministic on retry and
    // distinct from the collection operation id.
    public static string CashMovementOperationId(string collectionOperationId)
    {
        // Only the hyphenated "D" form is accepted and the empty GUID is refused, so the hashed
        // text is canonical.
        if (!Guid.TryParseExact(collectionOperationId, "D", out var id) || id == Guid.Empty)
            throw new ArgumentException("The collection operation id must be a canonical UUID.", nameof(collectionOperationId));
        // Only the first 16 bytes of the SHA-256 digest are kept, the size of a GUID.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("renbevex:customer-collection-cash:v1:" + id.ToString("D")))
            .AsSpan(0, 16).ToArray();
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50); // version 5
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80); // RFC 4122 variant
        return new Guid(bytes).ToString("D");
    }

    // Capped at 500 characters.
    public static string CashMovementDescription(string? collectionDescription)
    {
        var core = collectionDescription?.Trim();
        // A blank or whitespace-only description gives the fixed text alone, with no trailing
        // colon.
        var line = string.IsNullOrEmpty(core) ? "Müşteri tahsilatı" : "Müşteri tahsilatı: " + core;
        // Longer lines are cut to their first 500 characters.
        return line.Length <= 500 ? line : line[..500];
    }
}
