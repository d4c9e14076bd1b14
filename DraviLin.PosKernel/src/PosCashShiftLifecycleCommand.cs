/*
 * Immutable positional record carrying one cash shift lifecycle request.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// ActualClosingAmount alone is nullable, and records compare by value across all ten fields.
/// </summary>
public sealed record PosCashShiftLifecycleCommand(
    PosCashShiftLifecycleOperation Operation,
    string CashShiftStableSyncId,
    long ExpectedCashShiftVersion,
    string RegisterStableSyncId,
    long RegisterEpoch,
    decimal OpeningAmount,
    decimal? ActualClosingAmount,
    string CurrencyCode,
    string PermissionLeaseId,
    long AuthorizationFencingEpoch);
