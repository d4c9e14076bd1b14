/*
 * Immutable records holding one cash shift's amounts and open or closed flags for a day, and
 * single extra cash operations tied to a person.
 */
namespace DraviLin.Bridge.Services;

internal sealed record LocalDayCashShift(
    string OpenedByUserName,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    decimal OpeningAmount,
    decimal DayOpeningAmount,
    decimal CashInTotal,
    decimal CashOutTotal,
    decimal DayClosingAmount,
    decimal? ActualClosingAmount,
    decimal? Difference,
    bool IsOpen,
    bool OpenedInDay,
    bool ClosedInDay,
    bool IncludesLocalWork);

/// <summary>
/// OrderStableSyncId defaults to null, so callers may omit it.
/// </summary>
internal sealed record LocalCashExtraEntry(
    string OperationId,
    string Kind,
    decimal Amount,
    DateTimeOffset AtUtc,
    string PersonId,
    string? OrderStableSyncId = null);
