/*
 * Parses and checks a cashier's list of address changes from JSON, and supplies the limits and
 * normalization used for customer addresses. TryParseList walks the array and calls TryParse for
 * each item. TryParse requires an exact seven-property object and reads every text field through
 * TryText. It then applies the save or remove rules, using KeyOf to require that a saved address
 * line keeps some content once spacing and punctuation are stripped. ToCanonicalModel turns an
 * accepted change back into an ordinally sorted map.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>One cashier-intended address mutation.</summary>
public sealed record HybridEdgePosCustomerAddressChangeV1(
    string Id,
    string Action,
    string? Label,
    string? AddressLine1,
    string? Directions,
    string? District,
    string? City)
{
    public const string PropertyName = "addresses";
    public const string SaveAction = "save";
    public const string RemoveAction = "remove";
    public const int MaximumChanges = 10;
    private static readonly string[] ExactPropertyNames =
        ["action", "addressLine1", "city", "directions", "district", "id", "label"];

    /// <summary>
    /// An array of 0 to 10 changes, each valid, with no address id named twice.
    /// </summary>
    internal static bool TryParseList(
        JsonElement element,
        out IReadOnlyList<HybridEdgePosCustomerAddressChangeV1>? changes)
    {
        changes = null;
        // An empty array is accepted and yields an empty list. More than ten items fails before
        // any item is read.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > MaximumChanges) return false;
        var parsed = new List<HybridEdgePosCustomerAddressChangeV1>();
        foreach (var item in element.EnumerateArray())
        {
            // Each new id is compared with all earlier ones, so two changes to one address fail
            // the whole list. On any failure, changes stays null.
            if (!TryParse(item, out var change) ||
                parsed.Any(existing => string.Equals(existing.Id, change!.Id, StringComparison.Ordinal)))
            {
                return false;
            }
            parsed.Add(change!);
        }
        changes = parsed;
        return true;
    }

    private static bool TryParse(
        JsonElement element,
        out HybridEdgePosCustomerAddressChangeV1? change)
    {
        change = null;
        if (element.ValueKind != JsonValueKind.Object) return false;
        var names = element.EnumerateObject().Select(static property => property.Name).ToArray();
        // The object needs exactly the seven known names, with none repeated. The id must be a
        // non-empty GUID in 36-character lowercase D form. A null action matches neither action
        // and fails. A save needs a label and an address line whose key is non-empty, so "..."
        // fails. A remove must carry null in every field except id and action.
        if (names.Length != ExactPropertyNames.Length ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            !names.All(name => ExactPropertyNames.Contains(name, StringComparer.Ordinal)) ||
            !TryText(element, "id", 36, out var id) || id is null ||
            !Guid.TryParseExact(id, "D", out var identity) ||
            identity == Guid.Empty || !string.Equals(identity.ToString("D"), id, StringComparison.Ordinal) ||
            !TryText(element, "action", 8, out var action) ||
            !TryText(element, "label", HybridEdgeCustomerAddressRulesV1.MaximumLabelLength, out var label) ||
            !TryText(element, "addressLine1", HybridEdgeCustomerAddressRulesV1.MaximumAddressLineLength, out var addressLine1) ||
            !TryText(element, "directions", HybridEdgeCustomerAddressRulesV1.MaximumDirectionsLength, out var directions) ||
            !TryText(element, "district", HybridEdgeCustomerAddressRulesV1.MaximumDistrictLength, out var district) ||
            !TryText(element, "city", HybridEdgeCustomerAddressRulesV1.MaximumCityLength, out var city) ||
            (action !=
             SaveAction && action != RemoveAction) ||
            (action == SaveAction &&
             (label is null || addressLine1 is null || HybridEdgeCustomerAddressRulesV1.KeyOf(addressLine1).Length ==
                 0)) ||
            (action == RemoveAction &&
             (label is not null || addressLine1 is not null || directions is not null || district is not null ||
              city is not null)))
        {
            return false;
        }

        change = new(id, action, label, addressLine1, directions, district, city);
        return true;
    }

    /// <summary>
    /// Ordinal sorting yields the keys in alphabetical order regardless of insertion order. Null
    /// fields stay as null entries.
    /// </summary>
    internal SortedDictionary<string, object?> ToCanonicalModel() => new(StringComparer.Ordinal)
    {
        ["action"] = Action,
        ["addressLine1"] = AddressLine1,
        ["city"] = City,
        ["directions"] = Directions,
        ["district"] = District,
        ["id"] = Id,
        ["label"] = Label
    };

    private static bool TryText(
        JsonElement element,
        string name,
        int maximumLength,
        out string? value)
    {
        value = null;
        if (!element.TryGetProperty(name, out var property)) return false;
        // An explicit JSON null succeeds with a null value, while a missing property fails. This
        // is how optional fields and remove changes are written.
        if (property.ValueKind == JsonValueKind.Null) return true;
        if (property.ValueKind != JsonValueKind.String) return false;
        var text = property.GetString();
        // Text is rejected, not trimmed, if it is empty, over the limit, padded with whitespace,
        // or contains control characters.
        if (text is null || text.Length == 0 || text.Length > maximumLength ||
            !string.Equals(text, text.Trim(), StringComparison.Ordinal) ||
            text.Any(char.IsControl))
        {
            return false;
        }

        value = text;
        return true;
    }
}

/// <summary>Small pure normalization rules for customer addresses.</summary>
public static class HybridEdgeCustomerAddressRulesV1
{
    public const int MaximumLabelLength = 30;
    public const int MaximumAddressLineLength = 200;
    public const int MaximumDirectionsLength = 255;
    public const int MaximumDistrictLength = 100;
    public const int MaximumCityLength = 100;
    public const int MaximumPerCustomer = 10;
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static string KeyOf(string? addressLine1)
    {
        if (string.IsNullOrWhiteSpace(addressLine1)) return string.Empty;
        var normalized = addressLine1.Normalize(NormalizationForm.FormC).ToLower(Turkish);
        var output = new System.Text.StringBuilder(normalized.Length);
        var pendingSpace = false;
        // Runs of whitespace, commas and periods collapse to one space. Leading and trailing runs
        // vanish, because a space is written only before a later character once output exists. For
        // example, " Atatürk Cad., No.5 " becomes "atatürk cad no 5".
        foreach (var character in normalized)
        {
            if (char.IsWhiteSpace(character) || character is ',' or '.')
            {
                pendingSpace = output.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                output.Append(' ');
                pendingSpace = false;
            }

            output.Append(character);
        }

        return output.Length <= MaximumAddressLineLength
            ? output.ToString()
            : output.ToString(0, MaximumAddressLineLength);
    }

    public static string? Bounded(string? value, int maximumLength)
    {
        // Blank input gives null. Otherwise the text is trimmed, cut to the limit, and trimmed
        // again. For example, Bounded("  ab cd ", 3) cuts "ab cd" to "ab " and returns "ab".
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        return trimmed.Length <= maximumLength
            ? trimmed
            : trimmed[..maximumLength].TrimEnd();
    }
}
