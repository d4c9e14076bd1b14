/*
 * Immutable records describing a fiscal basket: order identity, its lines, excluded lines,
 * department totals, payments, integer amount totals and a SHA-256 text field.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.PosKernel.Fiscal;

/// <summary>
/// Record equality compares the ImmutableArray members by their wrapped array reference, so two
/// baskets holding equal but separately built lists are not equal.
/// </summary>
public sealed record PosFiscalBasketV1(
    string ContractVersion,
    string UniqueId,
    string OrderStableSyncId,
    string OrderNumber,
    int Attempt,
    string DeviceProfileId,
    string CurrencyCode,
    ImmutableArray<PosFiscalBasketLineV1> Lines,
    ImmutableArray<PosFiscalBasketExcludedLineV1> ExcludedLines,
    ImmutableArray<PosFiscalBasketDepartmentTotalV1> Departments,
    ImmutableArray<PosFiscalBasketPaymentV1> Payments,
    long TotalMinor,
    long GrossMinor,
    long DiscountMinor,
    long TaxMinor,
    long OrderTaxMinor,
    long PaidMinor,
    long CashChangeMinor,
    string BasketSha256);

/// <summary>
/// The tax rate is in basis points, so 2000 means 20 percent, and a QuantityMilli of 1500 means 1.5
/// units.
/// </summary>
public sealed record PosFiscalBasketLineV1(
    int Sequence,
    ImmutableArray<string> SourceLineIds,
    string Name,
    string DeviceName,
    string UnitCode,
    int TaxRateBasisPoints,
    int? DepartmentNo,
    string? DepartmentName,
    long UnitPriceMinor,
    long QuantityMilli,
    long GrossMinor,
    long DiscountMinor,
    long CorrectionMinor,
    long AdjustmentMinor,
    long NetMinor);
