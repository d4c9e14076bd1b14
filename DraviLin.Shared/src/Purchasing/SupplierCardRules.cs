/*
 * Builds a folded name key for matching supplier names, and derives a card sync id that depends
 * only on the business and that key. Tax number checks are handed to the customer card rules.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Commands;
namespace DraviLin.Shared.Purchasing;

public static class SupplierCardRules
{
    public const int MaximumNameLength = 200;
    public const int MaximumPaymentTermDays = 365;

    public static string? NameKey(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // FormD splits accented letters into a base letter and marks so the marks can be dropped,
        // as in "Ş" becoming "s".
        var decomposed = name.Normalize(NormalizationForm.FormD);
        var key = new StringBuilder(decomposed.Length);
        var pendingSpace = false;
        foreach (var raw in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(raw);
            if (category is UnicodeCategory.NonSpacingMark or
                UnicodeCategory.SpacingCombiningMark or
                UnicodeCategory.EnclosingMark)
            {
                continue;
            }

            // Dotless ı is mapped to i here because ToLowerInvariant leaves it as is, so "IŞIK"
            // and "ışık" both give "isik".
            var folded = raw == '\u0131' ? 'i' : char.ToLowerInvariant(raw);
            if (char.IsLetterOrDigit(folded))
            {
                if (pendingSpace && key.Length > 0)
                {
                    key.Append(' ');
                }

                pendingSpace = false;
                key.Append(folded);
            }
            else
            {
                // Each run of non-letters becomes one space, added only between letters, so "
                // Acme, Ltd. " gives "acme ltd".
                pendingSpace = true;
            }
        }

        // A name with no letters or digits, such as "--", gives null.
        return key.Length == 0 ? null : key.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Otomatik card sync’in deterministik kimliği — aynı işletmede aynı isim anahtarı,
    /// her cihazda aynı UUID.
    /// </summary>
    public static Guid AutomaticCardSyncId(int businessId, string nameKey)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(businessId);
        ArgumentException.ThrowIfNullOrWhiteSpace(nameKey);
        // The key comes from the JSON array [businessId, nameKey] under a fixed namespace string,
        // so changing either one gives a different id.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new object[] { businessId, nameKey });
        return DeterministicUuidV8.Create("supplier.card-from-purchase-document/v1", payload);
    }

    public static string? NormalizeTaxNumber(string? value) =>
        HybridEdgeCustomerCardRulesV1.NormalizeTaxNumber(value);

    public static bool IsValidTaxNumber(string? value) =>
        HybridEdgeCustomerCardRulesV1.IsValidTaxNumber(value);
}
