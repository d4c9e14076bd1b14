/*
 * Turns an order refund into validated canonical UTF-8 JSON bytes and reads such bytes back.
 * CreateCanonicalPayload validates the record, serializes it with web JSON defaults, passes the
 * bytes through CanonicalJsonV1, and wipes the intermediate buffer. Parse bounds the input,
 * requires it to match its own canonicalized form byte for byte, deserializes with unknown members
 * disallowed, and then runs the same Validate, so writing and reading enforce identical rules.
 * WithReturnToStockFrom copies per-item return-to-stock choices from another payload, matching
 * items by id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Immutable order-scoped refund evidence. It names customer-return payment sources
/// only and deliberately carries no display totals, prices, or side effects.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HybridEdgePosOrderRefundPayloadV1(
    string AuthorizationProofSha256,
    decimal ChangeAmount,
    string CurrencyCode,
    long ExpectedOrderVersion,
    ImmutableArray<HybridEdgePosOrderRefundItemV1> Items,
    decimal LedgerTotalCaptured,
    decimal LedgerTotalReturned,
    string OrderStableSyncId,
    string Reason,
    decimal RequestedAmount,
    string SelectionKind,
    ImmutableArray<HybridEdgePosOrderRefundTenderV1> Tenders)
{
    /// <summary>
    /// Parse checks the byte limit before any parsing; Validate enforces the item and tender
    /// counts.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 65_536;
    public const int MaximumItems = 128;
    public const int MaximumTenders = 32;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>Returns a copy whose items carry the return-to-stock choices of the source.</summary>
    public HybridEdgePosOrderRefundPayloadV1 WithReturnToStockFrom(HybridEdgePosOrderRefundPayloadV1 source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A default (uninitialized) array on either side leaves this instance unchanged.
        if (Items.IsDefault || source.Items.IsDefault)
        {
            return this;
        }
        // If the source repeats an item id, the first item with a non-null choice wins.
        var choices = source.Items.Where(item => item.ReturnToStock is not null)
            .GroupBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().ReturnToStock, StringComparer.Ordinal);
        // Every item is rebuilt, so an item with no choice in the source ends up with a null
        // choice, even if it had one before.
        return this with
        {
            Items = ImmutableArray.ToImmutableArray(Items.Select(item => item with
            {
                ReturnToStock = choices.GetValueOrDefault(item.OrderItemStableSyncId),
            })),
        };
    }
    /// <summary>Creates exact UTF-8 #payload# bytes using the shared canonicalizer.</summary>
    public byte[] CreateCanonicalPayload()
    {
        // Validate throws before anything is serialized, and its returned copy carries the
        // normalized reason, so "  late   return " is written as "late return".
        var plain = JsonSerializer.SerializeToUtf8Bytes(Validate(this), Json);
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Parses only exact canonical #payload# bytes and rejects unknown fields.</summary>
    public static HybridEdgePosOrderRefundPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // Empty input, or input over 65,536 bytes, is rejected before any parsing work.
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
        {
            throw new InvalidDataException("The order-refund payload is outside its durable bound.");
        }
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(canonicalPayloadJsonUtf8);
            // FixedTimeEquals is false for differing lengths, so any byte that differs from the
            // canonicalizer's output causes rejection.
            if (!CryptographicOperations.FixedTimeEquals(canonicalPayloadJsonUtf8, canonical))
            {
                throw new InvalidDataException("The order-refund payload must be canonical JSON.");
            }
            // A JSON literal null deserializes to null and is reported as missing.
            var value = JsonSerializer.Deserialize<HybridEdgePosOrderRefundPayloadV1>(canonical, Json)
                ?? throw new InvalidDataException("The order-refund payload is missing.");
            return Validate(value);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or ArgumentException or OverflowException or FormatException)
        {
            // Parser and canonicalizer failures are wrapped, so callers only see
            // InvalidDataException; the InvalidDataExceptions thrown inside are outside this
            // filter and pass through unwrapped.
            throw new InvalidDataException("The order-refund payload is invalid.", exception);
        }
        finally
        {
            // canonical starts as an empty array, so this wipe is harmless when the canonicalizer
            // throws first.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgePosOrderRefundPayloadV1 Validate(HybridEdgePosOrderRefundPayloadV1 value)
    {
        // The requested amount cannot exceed what remains captured: captured 100.00 and returned
        // 30.00 allow at most 70.00. The order version must lie between 1 and long.MaxValue − 1,
        // and tenders must not be empty.
        if (!IsSha256(value.AuthorizationProofSha256) || !IsCanonicalGuid(value.OrderStableSyncId)
            || value.CurrencyCode != "TRY" || value.ExpectedOrderVersion is <= 0 or long.MaxValue
            || value.Items.IsDefault || value.Items.Length > MaximumItems || value.Tenders.IsDefaultOrEmpty
            || value.Tenders.Length > MaximumTenders || !IsMoney(value.ChangeAmount, true)
            || !IsMoney(value.LedgerTotalCaptured, false) || !IsMoney(value.LedgerTotalReturned, true)
            || !IsMoney(value.RequestedAmount, false) || value.LedgerTotalReturned > value.LedgerTotalCaptured
            || value.RequestedAmount > RoundMoney((value.LedgerTotalCaptured - value.LedgerTotalReturned))
            || !TryNormalizeReason(value.Reason, out var reason) || value.SelectionKind is not ("full" or "items" or "cancellation-excess"))
        {
            throw new InvalidDataException("The order-refund evidence is invalid.");
        }
        // Because && binds tighter than ||, "cancellation-excess" requires no items, while "full"
        // and "items" require at least one. Tender allocations must add up to the request: 40.00 +
        // 30.00 matches 70.00.
        if (value.SelectionKind == "cancellation-excess" && !value.Items.IsEmpty || value.SelectionKind != "cancellation-excess" && value.Items.IsEmpty
            || !HasValidItems(value.Items) || !HasValidTenders(value.Tenders)
            || RoundMoney(value.Tenders.Sum(item => item.AllocationAmount)) != value.RequestedAmount)
        {
            throw new InvalidDataException("The order-refund evidence is invalid.");
        }
        return value with { Reason = reason };
    }

    private static bool HasValidItems(ImmutableArray<HybridEdgePosOrderRefundItemV1> items)
    {
        // The sorted check plus the distinct count together force item ids into strictly ascending
        // ordinal order.
        return items.All(item => item.ExpectedItemVersion > 0 && item.ExpectedItemVersion < long.MaxValue
            && IsCanonicalGuid(item.OrderItemStableSyncId) && IsQuantity(item.Quantity)) &&
            items.Select(item => item.OrderItemStableSyncId).SequenceEqual(items.Select(item => item.OrderItemStableSyncId).Order(StringComparer.Ordinal), StringComparer.Ordinal) &&
            items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() == items.Length;
    }

    private static bool HasValidTenders(ImmutableArray<HybridEdgePosOrderRefundTenderV1> tenders)
    {
        // Remaining capacity must equal captured minus returned exactly (50.00 − 20.00 = 30.00).
        // An allocation may be zero but may not exceed that capacity, and tender ids follow the
        // same strictly ascending rule as item ids.
        return tenders.All(item => item.CollectionMode is >= 1 and <= 3 && item.CurrencyCode == "TRY"
            && item.ExpectedPaymentRevision is > 0 and <= uint.MaxValue
            && HybridEdgeOperationalReceiptIdV1.IsSupported(item.OriginalPaymentReceiptId)
            && IsSha256(item.OriginalPaymentResultSha256) && IsCanonicalGuid(item.PaymentSourceOperationId)
            && IsCanonicalGuid(item.PaymentTypeStableSyncId) && IsMoney(item.PaymentAmount, false)
            && IsMoney(item.CapturedAmount, false) && IsMoney(item.AlreadyReturnedAmount, true)
            && IsMoney(item.RemainingReturnCapacity, true) && IsMoney(item.AllocationAmount, true)
            && item.CapturedAmount <= item.PaymentAmount && item.AlreadyReturnedAmount <= item.CapturedAmount
            && item.RemainingReturnCapacity == RoundMoney((item.CapturedAmount - item.AlreadyReturnedAmount))
            && item.AllocationAmount <= item.RemainingReturnCapacity) &&
            tenders.Select(item => item.PaymentSourceOperationId).SequenceEqual(tenders.Select(item => item.PaymentSourceOperationId).Order(StringComparer.Ordinal), StringComparer.Ordinal) &&
            tenders.Select(item => item.PaymentSourceOperationId).Distinct(StringComparer.Ordinal).Count() == tenders.Length;
    }

    /// <summary>
    /// ToString("D") emits lowercase, so only lowercase hyphenated form passes; uppercase and the
    /// all-zero Guid fail.
    /// </summary>
    private static bool IsCanonicalGuid(string value) =>
        Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && value == guid.ToString("D");

    /// <summary>
    /// Requires exactly 64 lowercase hex characters; null or uppercase input fails.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    /// <summary>
    /// A value must equal its two-place rounding, so 1.005 (rounding to 1.01) fails while 1.5
    /// passes.
    /// </summary>
    private static bool IsMoney(decimal value, bool allowZero) => value <= 999_999_999.99m && value == RoundMoney(value)
        && (allowZero ? value >= 0m : value > 0m);
    /// <summary>
    /// Bits 16 and up of the fourth element hold the decimal scale, so 1.5000 (scale 4) fails even
    /// though 1.500 passes.
    /// </summary>
    private static bool IsQuantity(decimal value) => value is > 0m and <= 100_000m && ((decimal.GetBits(value)[3] >> 16) & 0x7F) <= 3;
    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    private static bool TryNormalizeReason(string? value, out string reason)
    {
        // A null separator array splits on whitespace; empty pieces are dropped and the rest are
        // joined with single spaces, so " a \t b " becomes "a b".
        reason = string.Join(' ', (value ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        // Whitespace control characters such as tabs were already removed by the split, so this
        // rejects the remaining control characters, such as NUL.
        return reason is { Length: > 0 and <= 500 } && !reason.Any(char.IsControl);
    }
}
