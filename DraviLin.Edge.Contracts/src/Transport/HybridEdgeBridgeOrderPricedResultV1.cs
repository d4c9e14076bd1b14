/*
 * Defines a versioned JSON contract for a priced order, with its lines and options, and checks it
 * in both directions. ToUtf8Json validates before it serializes. Parse first bounds the byte
 * length, then deserializes with unknown properties rejected, then runs the same Validate, so both
 * paths enforce one rule set. Validate checks the order-level fields and hands each line and
 * option to IsValid; both reuse IsMoney and IsCanonicalId. Every failure surfaces as
 * InvalidDataException.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Immutable order prices for a complete operation. The amounts are validated
/// as cents-rounded, non-negative money both when serializing and parsing.
/// </summary>
public sealed record HybridEdgeBridgeOrderPricedResultV1(
    int ContractVersion,
    string OperationId,
    string CurrencyCode,
    decimal TotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    ImmutableArray<HybridEdgeBridgeOrderPricedLineV1> Lines)
{
    public const int CurrentContractVersion = 1;
    public const int MaximumLines = 200;
    public const int MaximumOptionsPerLine = 64;
    /// <summary>
    /// 256 * 1024 = 262,144 bytes; Parse rejects longer input before deserializing, while
    /// ToUtf8Json does not measure its output.
    /// </summary>
    public const int MaximumCanonicalBytes = 256 * 1024;
    public const string Route = "/api/bridge/edge/order-priced-results/";
    public const string CapabilityHeader = "X-Hybrid-Edge-Order-Prices";
    /// <summary>
    /// Web defaults map camelCase JSON names to the record properties. Disallow makes any unknown
    /// JSON property a JsonException, which Parse rethrows as InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(
        JsonSerializerDefaults.Web) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    public byte[] ToUtf8Json()
    {
        Validate(this);
        return JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions);
    }

    public static HybridEdgeBridgeOrderPricedResultV1 Parse(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.Length > MaximumCanonicalBytes || utf8Json.Length == 0)
            throw new InvalidDataException("The priced order is empty or too large.");
        HybridEdgeBridgeOrderPricedResultV1? value;
        try
        {
            value = JsonSerializer.Deserialize<HybridEdgeBridgeOrderPricedResultV1>(
                utf8Json, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The priced order is not valid JSON.", exception);
        }
        // A JSON literal null deserializes to a null record, which is reported as missing rather
        // than passed to Validate.
        Validate(value ?? throw new InvalidDataException("The priced order is missing."));
        return value;
    }

    private static void Validate(HybridEdgeBridgeOrderPricedResultV1 value)
    {
        // Currency must be exactly three ASCII letters A to Z. Lines must be present and
        // non-empty, which also rejects a default array when Lines is absent from the JSON. Line
        // ids must be unique under ordinal comparison: two lines sharing one id yield 1 distinct
        // id against a length of 2, so the order fails. Every failure gives the same generic
        // message.
        if (value.ContractVersion != CurrentContractVersion ||
            !IsCanonicalId(value.OperationId) ||
            value.CurrencyCode is null || value.CurrencyCode.Length != 3 ||
            !value.CurrencyCode.All(character => character is >= 'A' and <= 'Z') ||
            !IsMoney(value.TotalAmount) || !IsMoney(value.DiscountAmount) ||
            !IsMoney(value.TaxAmount) || !IsMoney(value.FinalAmount) ||
            value.Lines.IsDefaultOrEmpty || value.Lines.Length > MaximumLines ||
            value.Lines.Any(line => !IsValid(line)) ||
            value.Lines.Select(line => line.LineStableSyncId).Distinct(StringComparer.Ordinal).Count()
                != value.Lines.Length)
        {
            throw new InvalidDataException("The priced order is invalid.");
        }
    }

    private const decimal MaximumMoney = 999_999_999_999.99M;

    /// <summary>
    /// Quantity must be above 0 and at most 1000, and may be fractional. Options may be empty but
    /// not default. Names are capped at 512 characters, and optional ids must be canonical when
    /// present.
    /// </summary>
    private static bool IsValid(HybridEdgeBridgeOrderPricedLineV1 line) =>
        line is not null && IsCanonicalId(line.LineStableSyncId) &&
        (line.ProductStableSyncId is null || IsCanonicalId(line.ProductStableSyncId)) &&
        (line.VariantStableSyncId is null || IsCanonicalId(line.VariantStableSyncId)) &&
        line.ProductName is { Length: > 0 and <= 512 } &&
        (line.VariantName is null || line.VariantName.Length <= 512) &&
        line.Quantity > 0M && line.Quantity <= 1000M && IsMoney(line.UnitPrice) &&
        IsMoney(line.OptionsExtraPerUnit) && IsMoney(line.ExtraChargePerUnit) &&
        IsMoney(line.TotalPrice) && !line.Options.IsDefault &&
        line.Options.Length <= MaximumOptionsPerLine &&
        line.Options.All(option => option is not null &&
            (option.OptionGroupStableSyncId is null || IsCanonicalId(option.OptionGroupStableSyncId)) &&
            IsCanonicalId(option.OptionStableSyncId) &&
            option.OptionGroupName is null or { Length: <= 512 } &&
            option.OptionName is null or { Length: <= 512 } && IsMoney(option.PriceDelta));

    /// <summary>
    /// Round uses banker's rounding, so 12.345 rounds to 12.34 and fails, while 1.10 equals 1.1 and
    /// passes.
    /// </summary>
    private static bool IsMoney(decimal value) =>
        value >= 0M && value <= MaximumMoney && decimal.Round(value, 2) == value;

    /// <summary>
    /// ToString("D") yields lowercase, so an uppercase GUID string fails the ordinal comparison,
    /// and the all-zero GUID is refused outright.
    /// </summary>
    private static bool IsCanonicalId(string? value) =>
        value is { Length: 36 } && Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
}

/// <summary>
/// Checked only through IsValid as part of an enclosing order.
/// </summary>
public sealed record HybridEdgeBridgeOrderPricedLineV1(
    string LineStableSyncId, string? ProductStableSyncId, string ProductName,
    string? VariantStableSyncId, string? VariantName, decimal Quantity, decimal UnitPrice,
    decimal OptionsExtraPerUnit, decimal ExtraChargePerUnit, decimal TotalPrice,
    ImmutableArray<HybridEdgeBridgeOrderPricedOptionV1> Options);

/// <summary>
/// Checked only inside IsValid for its line.
/// </summary>
public sealed record HybridEdgeBridgeOrderPricedOptionV1(
    string? OptionGroupStableSyncId, string? OptionGroupName, string OptionStableSyncId,
    string? OptionName, decimal PriceDelta);
