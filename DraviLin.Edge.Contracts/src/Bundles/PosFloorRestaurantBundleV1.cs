/*
 * Validates floor-restaurant contract pieces: the list price kept for a complimentary ("ikram")
 * order line, the per-option prices inside it, and a floor area record.
 * PosFloorOrderItemComplimentaryV1 holds the price the line would have had. Its ValidateFor checks
 * that the actual order line charges zero and carries exactly the same option keys. Option records
 * share the complimentary type's extra-price bound through ValidateExtraPrice.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;
using Canonicalizer = DraviLin.Edge.Contracts.Bundles.PosSignedPaymentPayloadCanonicalizerV1;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOrderItemComplimentaryV1
{
    /// <summary>
    /// Money values are limited to this ceiling and to two decimal places.
    /// </summary>
    private const decimal MaximumMoney = 999999999.99M;

    private const decimal MaximumExtraPrice = 99999.99M;

    private readonly decimal unitPrice;

    private readonly decimal extraCharge;

    private readonly ImmutableArray<PosFloorOrderItemComplimentaryOptionV1> options;

    private readonly decimal totalPrice;

    [JsonConstructor]
    public PosFloorOrderItemComplimentaryV1(
        decimal unitPrice,
        decimal extraCharge,
        ImmutableArray<PosFloorOrderItemComplimentaryOptionV1> options,
        decimal totalPrice)
    {
        // All three amounts need two decimals at most and must be no more than 999,999,999.99.
        // Unit price and extra charge may be 0, but total must be positive, since a free line with
        // no list value has nothing to record. Round(12.345, 2) gives 12.34, not 12.345, so 12.345
        // fails. Every violation is reported against totalPrice.
        if (unitPrice < 0 || unitPrice > MaximumMoney || decimal.Round(unitPrice, 2) != unitPrice
            || extraCharge < 0 || extraCharge > MaximumMoney || decimal.Round(extraCharge, 2) != extraCharge
            || totalPrice <= 0 || totalPrice > MaximumMoney || decimal.Round(totalPrice, 2) != totalPrice)
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalPrice),
                "The ikram list price is outside the floor money bounds.");
        }

        // A default (uninitialized) array is rejected, as are more than 100 options or any
        // StableReadKey repeated under ordinal comparison.
        if (options.IsDefault || options.Length > 100
            || options.Select(option => option.StableReadKey).Distinct(StringComparer.Ordinal).Count() != options.Length)
        {
            throw new ArgumentException("The ikram option prices are invalid.", nameof(options));
        }

        this.unitPrice = unitPrice;
        this.extraCharge = extraCharge;
        this.options = options;
        this.totalPrice = totalPrice;
    }

    public decimal UnitPrice => unitPrice;

    public decimal ExtraCharge => extraCharge;

    public ImmutableArray<PosFloorOrderItemComplimentaryOptionV1> Options => options;

    public decimal TotalPrice => totalPrice;

    internal void ValidateFor(PosFloorOrderItemV1 item)
    {
        // The line must pay 0 in unit price, extra charge, total and every option extra price, and
        // its option keys must match this record's. Both key lists are sorted ordinally before
        // comparison, so item keys {b, a} match recorded {a, b}. Since the recorded keys are
        // distinct, equal counts plus equal sorted lists mean the same key set.
        if (item.UnitPrice != 0 || item.ExtraCharge != 0 || item.TotalPrice != 0
            || item.Options.Any(option => option.ExtraPrice != 0)
            || item.Options.Length != Options.Length
            || !item.Options.Select(option => option.StableReadKey).Order(StringComparer.Ordinal)
                .SequenceEqual(Options.Select(option => option.StableReadKey).Order(StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new ArgumentException("An ikram line must pay 0 and keep its own list price.", nameof(item));
        }
    }

    internal static decimal ValidateExtraPrice(decimal extraPrice)
    {
        // Unlike line money, option extra prices may be negative, from -99,999.99 to 99,999.99,
        // still with two decimals at most.
        if (extraPrice < -MaximumExtraPrice || extraPrice > MaximumExtraPrice || decimal.Round(extraPrice, 2) != extraPrice)
        {
            throw new ArgumentOutOfRangeException(
                nameof(extraPrice),
                "The ikram option price is outside the v1 bound.");
        }

        return extraPrice;
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOrderItemComplimentaryOptionV1
{
    private readonly string stableReadKey;

    private readonly decimal extraPrice;

    [JsonConstructor]
    public PosFloorOrderItemComplimentaryOptionV1(string stableReadKey, decimal extraPrice)
    {
        // The key is checked, not trimmed: " a" is rejected rather than stored as "a". It must be
        // non-blank and at most 160 characters.
        this.stableReadKey = string.IsNullOrWhiteSpace(stableReadKey) || stableReadKey.Length > 160 || stableReadKey != stableReadKey.Trim()
            ? throw new ArgumentException("The ikram option key is invalid.", nameof(stableReadKey))
            : stableReadKey;

        this.extraPrice = PosFloorOrderItemComplimentaryV1.ValidateExtraPrice(extraPrice);
    }

    public string StableReadKey => stableReadKey;

    public decimal ExtraPrice => extraPrice;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorAreaV1
{
    private const int MaximumNameUtf8Bytes = 100;

    private readonly string stableReadKey;

    private readonly string name;

    private readonly int columns;

    private readonly int displayOrder;

    public PosFloorAreaV1(string stableReadKey, string name, int columns, int displayOrder)
    {
        // Columns must be 1 to 100; the bound reuses the name-size constant. DisplayOrder is
        // stored as given, with no range check.
        if (columns <= 0 || columns > MaximumNameUtf8Bytes)
        {
            throw new ArgumentOutOfRangeException(nameof(columns), "Area columns must be positive and bounded.");
        }

        // The area key goes through the shared normalizer, while option keys are only checked as
        // given.
        this.stableReadKey = PosBundleContractGuardV1.NormalizeStableReadKey(stableReadKey, nameof(stableReadKey));
        this.name = PosBundleContractGuardV1.ValidateRequiredText(
            name,
            MaximumNameUtf8Bytes,
            nameof(name));

        this.columns = columns;
        this.displayOrder = displayOrder;
    }

    public string StableReadKey => stableReadKey;

    public string Name => name;

    public int Columns => columns;

    public int DisplayOrder => displayOrder;
}
