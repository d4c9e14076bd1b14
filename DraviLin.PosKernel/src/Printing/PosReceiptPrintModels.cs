/*
 * Immutable records describe one receipt for printing: an order header with its amounts and
 * optional table and area names, item records that each hold option records, and payment records.
 * ImmutableArray keeps the collections from being changed in place.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Printing;

/// <summary>
/// Money fields are decimal, so amounts keep exact base-ten values without binary rounding.
/// </summary>
public sealed record PosReceiptPrintSnapshotV1(
    string SnapshotSha256,
    string OrderStableSyncId,
    long Version,
    string OrderNumber,
    string OrderType,
    string CurrencyCode,
    decimal TotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal ChangeAmount,
    DateTimeOffset CreatedAtUtc,
    string? TableName,
    string? AreaName,
    ImmutableArray<PosReceiptPrintItemSnapshotV1> Items,
    ImmutableArray<PosReceiptPrintPaymentSnapshotV1> Payments);

/// <summary>
/// TaxPercentage is the only optional parameter, so callers may omit it. When it is null,
/// System.Text.Json leaves it out of the written JSON rather than writing null.
/// </summary>
public sealed record PosReceiptPrintItemSnapshotV1(
    string StableSyncId,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal TotalPrice,
    decimal ExtraCharge,
    string Status,
    string? Notes,
    ImmutableArray<PosReceiptPrintItemOptionSnapshotV1> Options,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TaxPercentage = null);

/// <summary>
/// Each option belongs to one item's Options array.
/// </summary>
public sealed record PosReceiptPrintItemOptionSnapshotV1(
    string Name,
    decimal ExtraPrice);

public sealed record PosReceiptPrintPaymentSnapshotV1(
    string StableReadKey,
    decimal Amount,
    string Method);
