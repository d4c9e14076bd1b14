/*
 * Immutable positional records that describe a cash movement: the register and shift state it was
 * checked against, the row to persist, and the event to emit. They hold data only and enforce no
 * rules.
 */
using System;
using System.Text.Json;

namespace DraviLin.PosKernel;

public sealed record PosCashMovementSnapshot(
	string SnapshotSha256,
	PosCashShiftRegisterSnapshot Register,
	PosCashShiftAuthorizationLeaseSnapshot AuthorizationLease,
	PosCashShiftStateSnapshot ActiveShift,
	bool HasMultipleActiveShifts,
	bool HasUntrustedCashMovementHistory);

/// <summary>
/// Previous and resulting closing amount and version form a before/after pair; nothing here checks
/// them against Amount.
/// </summary>
public sealed record PosCashMovementPersistIntent(
	string CashShiftStableSyncId,
	string RegisterStableSyncId,
	string UserId,
	string CurrencyCode,
	decimal Amount,
	string MovementType,
	string PaymentMethod,
	string Description,
	bool AffectsCashDrawer,
	decimal PreviousExpectedClosingAmount,
	decimal ResultingExpectedClosingAmount,
	long PreviousVersion,
	long ResultingVersion,
	string SourceOperationId,
	string IdempotencyKey,
	DateTimeOffset OccurredAtUtc);

/// <summary>
/// Holds a subset of the persist intent's fields.
/// </summary>
public sealed record PosCashMovementEventIntent(
	string EventType,
	string CashShiftStableSyncId,
	string UserId,
	decimal Amount,
	string MovementType,
	bool AffectsCashDrawer,
	long ResultingVersion,
	DateTimeOffset OccurredAtUtc);
