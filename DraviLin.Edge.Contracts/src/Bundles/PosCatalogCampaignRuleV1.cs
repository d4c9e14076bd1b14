/*
 * Validates and normalizes one campaign-rule row at construction, so an instance exists only once
 * every check has passed. The constructor first runs the identifiers, kind, operator and raw
 * operands through the shared guard helpers. It then switches on the kind to decide which of the
 * three operands (entity id, number, text) must be present, and rewrites list-valued text into a
 * sorted, duplicate-free form. The operand properties are assigned only after that switch, so they
 * hold the rewritten values.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// A campaign-rule row of the catalog bundle.
/// Product and category rules carry an entity sync id; every other rule type carries none.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogCampaignRuleV1
{
    /// <summary>
    /// Byte limit shared by the optional-text check and both list normalizers, so a list is bounded
    /// by its whole joined text rather than per item.
    /// </summary>
    private const int MaximumTextValueUtf8Bytes = 500;

    /// <summary>
    /// Upper bound for numeric operands. The non-negative check sets the floor at zero, and the
    /// switch raises it to strictly positive for amount, quantity and table-area rules.
    /// </summary>
    private static readonly decimal MaximumRuleValue = 999999999.99m;

    /// <summary>
    /// All of these sets compare ordinally, so matching is case-sensitive and "product" is not
    /// accepted as "Product".
    /// </summary>
    private static readonly IReadOnlySet<string> RuleKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "Product", "Category", "MinimumQuantity", "MinimumAmount", "OrderType", "PaymentMethod", "CustomerType", "TableArea"
    };

    private static readonly IReadOnlySet<string> RuleOperators = new HashSet<string>(StringComparer.Ordinal)
        { "Include", "Exclude" };

    /// <summary>
    /// Allowed items inside an order-type list; one rule may name several, for example
    /// "Delivery,DineIn".
    /// </summary>
    private static readonly IReadOnlySet<string> OrderTypeValues = new HashSet<string>(StringComparer.Ordinal)
        { "DineIn", "TakeAway", "Delivery" };

    private static readonly IReadOnlySet<string> CustomerTypeValues = new HashSet<string>(StringComparer.Ordinal)
        { "New", "Existing" };

    public PosCatalogCampaignRuleV1(
        string syncId,
        string stableDomainKey,
        string kind,
        string operatorName,
        string? entitySyncId,
        decimal? value,
        string? textValue)
    {
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        StableDomainKey = PosBundleContractGuardV1.NormalizeStableReadKey(
            stableDomainKey, nameof(stableDomainKey));
        Kind = PosBundleContractGuardV1.ValidateAllowlistedValue(kind, RuleKinds, 32, nameof(kind));
        OperatorName = PosBundleContractGuardV1.ValidateAllowlistedValue(
            operatorName, RuleOperators, 16, nameof(operatorName));
        var normalizedEntity = PosBundleContractGuardV1.NormalizeOptionalSyncId(
            entitySyncId, nameof(entitySyncId));
        // A null value stays null, so the kind checks below can tell an absent operand apart from
        // zero.
        var normalizedValue = value is null
            ? (decimal?)null
            : PosBundleContractGuardV1.ValidateNonNegative(
                value.Value, MaximumRuleValue, nameof(value));
        var normalizedText = PosBundleContractGuardV1.ValidateOptionalText(
            textValue, MaximumTextValueUtf8Bytes, nameof(textValue));
        // Each case fixes which operands its kind carries; any operand the kind does not use must
        // be null, otherwise an ArgumentException is thrown.
        switch (Kind)
        {
            case "Product":
            case "Category":
                // Product and Category rules need the entity sync id, and both the value and the
                // text must be absent.
                if (normalizedEntity is null || normalizedValue is not null || normalizedText is not null)
                    throw new ArgumentException(
                        "Entity-backed campaign rules require only a sync id.", nameof(entitySyncId));
                break;
            case "PaymentMethod":
                EnsureNoEntityOrNumericOperand(normalizedEntity, normalizedValue);
                // Payment-method lists accept any non-empty items, unlike order and customer
                // types, which are checked against fixed sets.
                normalizedText = NormalizeCanonicalTextList(normalizedText, nameof(textValue));
                break;
            case "TableArea":
                // The Truncate comparison rejects fractions: 4.0m passes because decimal equality
                // ignores scale, while 4.5m truncates to 4 and fails. Zero and negatives fail on
                // the <= 0 test.
                if (normalizedEntity is not null || normalizedValue is null || normalizedValue <= 0m ||
                    decimal.Truncate(normalizedValue.Value) != normalizedValue || normalizedText is not null)
                    throw new ArgumentException(
                        "Table-area campaign rules require only a positive integer area id.", nameof(value));
                break;
            case "MinimumAmount" or "MinimumQuantity":
                if (normalizedEntity is not null || normalizedValue is null || normalizedValue <= 0m ||
                    normalizedText is not null)
                    throw new ArgumentException("Numeric campaign rules require only a positive value.", nameof(value));
                break;
            case "OrderType":
                EnsureNoEntityOrNumericOperand(normalizedEntity, normalizedValue);
                normalizedText = NormalizeAllowlistedList(normalizedText, OrderTypeValues, nameof(textValue));
                break;
            case "CustomerType":
                EnsureNoEntityOrNumericOperand(normalizedEntity, normalizedValue);
                normalizedText = NormalizeAllowlistedList(normalizedText, CustomerTypeValues, nameof(textValue));
                break;
        }
        // Assigned last so the stored text is the normalized list, not the raw input.
        EntitySyncId = normalizedEntity;
        Value = normalizedValue;
        TextValue = normalizedText;
    }

    public string SyncId { get; }
    public string StableDomainKey { get; }
    public string Kind { get; }
    public string OperatorName { get; }
    public string? EntitySyncId { get; }
    public decimal? Value { get; }
    public string? TextValue { get; }

    /// <summary>
    /// Shared by the three text-list kinds, which must carry neither an entity id nor a number.
    /// </summary>
    private static void EnsureNoEntityOrNumericOperand(string? entitySyncId, decimal? value)
    {
        if (entitySyncId is not null || value is not null)
            throw new ArgumentException("Text campaign rules cannot carry entity or numeric operands.");
    }

    private static string NormalizeAllowlistedList(
        string? textValue, IReadOnlySet<string> allowedValues, string parameterName)
    {
        // Re-checks the text as required, because the earlier optional check lets null through.
        // Each comma-separated item is trimmed, so " DineIn , Delivery" yields DineIn and
        // Delivery.
        var items = PosBundleContractGuardV1.ValidateRequiredText(
                textValue, MaximumTextValueUtf8Bytes, parameterName)
            .Split(',')
            .Select(item => item.Trim())
            .ToArray();
        // Rejects unknown items and duplicates; "TakeAway,DineIn,TakeAway" fails because it has 3
        // items but only 2 distinct ones.
        if (items.Length == 0 || items.Any(item => !allowedValues.Contains(item)) ||
            items.Distinct(StringComparer.Ordinal).Count() != items.Length)
            throw new ArgumentException("The campaign rule text contains a non-canonical value.", parameterName);
        // The ordinal sort gives one canonical order: "TakeAway,DineIn" becomes "DineIn,TakeAway",
        // so equivalent lists compare equal as strings.
        return string.Join(',', items.OrderBy(item => item, StringComparer.Ordinal));
    }

    private static string NormalizeCanonicalTextList(string? textValue, string parameterName)
    {
        var items = PosBundleContractGuardV1.ValidateRequiredText(
                textValue, MaximumTextValueUtf8Bytes, parameterName)
            .Split(',')
            .Select(item => item.Trim())
            .ToArray();
        // With no allowlist here, empty items such as the middle of "Cash,,Card" must be rejected
        // explicitly.
        if (items.Length == 0 || items.Any(string.IsNullOrEmpty) ||
            items.Distinct(StringComparer.Ordinal).Count() != items.Length)
            throw new ArgumentException("The campaign rule text list is not canonical.", parameterName);
        return string.Join(',', items.OrderBy(item => item, StringComparer.Ordinal));
    }
}
