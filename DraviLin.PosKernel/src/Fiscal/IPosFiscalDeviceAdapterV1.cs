/*
 * Immutable records for fiscal payment input, tax-department mapping, and per-device limits on
 * receipt lines, item names and department numbers.
 */
namespace DraviLin.PosKernel.Fiscal;

public sealed record PosFiscalBasketPaymentInputV1(
    string PaymentId,
    string Kind,
    string Brand,
    string Label,
    decimal Amount);

public sealed record PosFiscalDepartmentV1(
    decimal TaxPercentage,
    int DepartmentNo,
    string DepartmentName);

public sealed record PosFiscalDeviceProfileV1(
    string ProfileId,
    int MaxLines,
    int MaxItemNameLength,
    int MaxDepartmentNo);
