/*
 * Represents the card section of a customer command as a record of optional birth date parts, a
 * marketing flag, and invoice and tax number fields. TryParse requires exactly the eleven listed
 * keys and accepts JSON null for each nullable integer or text field. It also demands a boolean
 * marketing flag and a non-null tax number action. It then passes the built record to
 * HybridEdgeCustomerCardRulesV1.Validate, which must return null. ToCanonicalModel rebuilds the
 * same key set as an ordinal-sorted dictionary.
 */
using System.Buffers;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

public sealed record HybridEdgePosCustomerCardV1(
    int? BirthDay,
    int? BirthMonth,
    int? BirthYear,
    bool MarketingConsent,
    string InvoiceType,
    string TaxNumberAction,
    string? TaxNumberMasked,
    string? TaxNumberSealed,
    string? TaxOffice,
    string? InvoiceTitle,
    string? InvoiceAddress)
{
    public const string PropertyName = "card";
    public const string KeepTaxNumber = "keep";
    public const string ClearTaxNumber = "clear";
    public const string SetTaxNumber = "set";
    private static readonly string[] ExactPropertyNames =
    [
        "birthDay", "birthMonth", "birthYear", "invoiceAddress", "invoiceTitle",
        "invoiceType", "marketingConsent", "taxNumberAction", "taxNumberMasked",
        "taxNumberSealed", "taxOffice"
    ];

    /// <summary>
    /// Keys match the JSON names that TryParse accepts, and the ordinal comparer keeps them in a
    /// culture-independent order; null fields remain as null entries rather than being dropped.
    /// </summary>
    internal SortedDictionary<string, object?> ToCanonicalModel() =>
        new(StringComparer.Ordinal)
        {
            ["birthDay"] = BirthDay,
            ["birthMonth"] = BirthMonth,
            ["birthYear"] = BirthYear,
            ["invoiceAddress"] = InvoiceAddress,
            ["invoiceTitle"] = InvoiceTitle,
            ["invoiceType"] = InvoiceType,
            ["marketingConsent"] = MarketingConsent,
            ["taxNumberAction"] = TaxNumberAction,
            ["taxNumberMasked"] = TaxNumberMasked,
            ["taxNumberSealed"] = TaxNumberSealed,
            ["taxOffice"] = TaxOffice
        };

    /// <summary>
    /// Exact key set, each value in its canonical form, and the card rules satisfied; anything
    /// else returns false.
    /// </summary>
    internal static bool TryParse(JsonElement element, out HybridEdgePosCustomerCardV1? card)
    {
        card = null;
        if (element.ValueKind != JsonValueKind.Object) return false;
        // Names are collected once, so duplicate keys, which EnumerateObject reports separately,
        // fail the Distinct count below.
        var names = element.EnumerateObject().Select(static property => property.Name).ToArray();
        try
        {
            if (names.Length != ExactPropertyNames.Length ||
                names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
                !names.All(name => ExactPropertyNames.Contains(name, StringComparer.Ordinal)) ||
                !TryInt(element, "birthDay", out var birthDay) ||
                !TryInt(element, "birthMonth", out var birthMonth) ||
                !TryInt(element, "birthYear", out var birthYear) ||
                element.GetProperty("marketingConsent").ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                !TryText(element, "invoiceType", 16, out var invoiceType) ||
                !TryText(element, "taxNumberAction", 8, out var taxNumberAction) || taxNumberAction is null ||
                !TryText(element, "taxNumberMasked", 16, out var taxNumberMasked) ||
                !TryText(element, "taxNumberSealed", HybridEdgeCustomerTaxSealV1.MaximumSealedLength, out var taxNumberSealed) ||
                !TryText(element, "taxOffice", HybridEdgeCustomerCardRulesV1.MaximumTaxOfficeLength, out var taxOffice) ||
                !TryText(element, "invoiceTitle", HybridEdgeCustomerCardRulesV1.MaximumInvoiceTitleLength, out var invoiceTitle) ||
                !TryText(element, "invoiceAddress", HybridEdgeCustomerCardRulesV1.MaximumInvoiceAddressLength, out var invoiceAddress))
            {
                return false;
            }

            var parsed = new HybridEdgePosCustomerCardV1(
                birthDay, birthMonth, birthYear,
                element.GetProperty("marketingConsent").GetBoolean(),
                invoiceType!, taxNumberAction, taxNumberMasked, taxNumberSealed,
                taxOffice, invoiceTitle, invoiceAddress);
            // Cross-field rules run on the fully built record; any non-null result from Validate
            // rejects the card, and an ArgumentException raised while normalizing or validating
            // also maps to false.
            if (HybridEdgeCustomerCardRulesV1.Validate(parsed) is not null) return false;
            card = parsed;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool TryInt(JsonElement element, string name, out int? value)
    {
        value = null;
        if (!element.TryGetProperty(name, out var property))
        {
            return false;
        }
        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // The number must fit Int32 with no fractional part: 1990 passes, while 1990.5 or
        // 3000000000 fail. A missing key fails, while JSON null yields a null value.
        if (property.ValueKind != JsonValueKind.Number || !property.TryGetInt32(out var integer))
        {
            return false;
        }
        value = integer;
        return true;
    }

    private static bool TryText(JsonElement element, string name, int maximumLength, out string? value)
    {
        value = null;
        if (!element.TryGetProperty(name, out var property))
        {
            return false;
        }
        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (property.ValueKind != JsonValueKind.String || property.GetString() is not { } raw)
        {
            return false;
        }
        // The string must already be canonical: if normalization returns null or changes it, the
        // field is rejected, so an absent value has to be written as JSON null.
        value = PosCustomerContactV1.NormalizeOptionalText(raw, maximumLength, name);
        return value is not null && string.Equals(value, raw, StringComparison.Ordinal);
    }
};
