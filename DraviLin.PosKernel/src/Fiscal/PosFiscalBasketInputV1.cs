using System.Collections.Immutable;

namespace DraviLin.PosKernel.Fiscal;

/// <summary>
/// Complete canonical serialized fiscal basket to be integrated with the exact
/// fiscal payment kernel by a later core contract version.
/// </summary>
public sealed record PosFiscalBasketInputV1(
    int BusinessId,
    string OrderStableSyncId,
    string OrderNumber,
    int Attempt,
    string CurrencyCode,
    bool TaxIncludedInPrices,
    decimal DefaultTaxPercentage,
    decimal TotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal ChangeAmount,
    decimal RefundedAmount,
    ImmutableArray<PosFiscalBasketLineInputV1> Lines,
    ImmutableArray<PosFiscalBasketPaymentInputV1> Payments,
    ImmutableArray<PosFiscalDepartmentV1> Departments,
    PosFiscalDeviceProfileV1 Device);

/// <summary>
/// One basket line. Lines with IsCancelled or IsComplimentary stay in the basket and are flagged
/// rather than removed. A null TaxPercentage leaves the rate unset on the line, while the basket
/// also carries DefaultTaxPercentage.
/// </summary>
public sealed record PosFiscalBasketLineInputV1(
    string LineId,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal TotalPrice,
    decimal? TaxPercentage,
    bool IsCancelled,
    bool IsComplimentary,
    string UnitOfMeasure);
