/*
 * Immutable records for locally stored cash register shifts, their cash movements, and a view that
 * pairs a shift with its movements, expected closing amount and balance version.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record LocalCashShiftRow(
    string ShiftSyncId,
    string RegisterSyncId,
    long RegisterEpoch,
    DateTimeOffset OpenedAtUtc,
    string OpenedByUserId,
    decimal OpeningAmount,
    DateTimeOffset? ClosedAtUtc,
    string? ClosedByUserId,
    decimal? ActualClosingAmount,
    string Source,
    string? CloudShiftSyncId,
    string? CloudReason,
    DateTimeOffset UpdatedAtUtc)
{
    /// <summary>
    /// A shift stays open until ClosedAtUtc is set, whatever the other closing fields hold.
    /// </summary>
    internal bool IsOpen => ClosedAtUtc == null;
}

internal sealed record LocalCashMovementRow(
    string OperationId,
    string ShiftSyncId,
    string MovementType,
    string PaymentMethod,
    decimal Amount,
    string Description,
    string UserId,
    DateTimeOffset OccurredAtUtc)
{
    /// <summary>
    /// Amount is stored unsigned: types the contract reports as increases keep it, and all others
    /// negate it, so 20 becomes -20.
    /// </summary>
    internal decimal SignedAmount => HybridEdgePosCashMovementTypesV1.IsIncrease(MovementType)
        ? Amount
        : -Amount;
}

internal sealed record LocalCashShiftView(
    LocalCashShiftRow Shift,
    decimal ExpectedClosingAmount,
    long BalanceVersion,
    IReadOnlyList<LocalCashMovementRow> Movements);
