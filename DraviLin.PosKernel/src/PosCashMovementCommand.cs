/*
 * Immutable cash-movement request tied to a cash shift's expected version, a register epoch, and a
 * permission lease with its fencing epoch.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed record PosCashMovementCommand(
    string CashShiftStableSyncId,
    long ExpectedCashShiftVersion,
    string RegisterStableSyncId,
    long RegisterEpoch,
    decimal Amount,
    string MovementType,
    string PaymentMethod,
    string? Description,
    bool AffectsCashDrawer,
    string CurrencyCode,
    string PermissionLeaseId,
    long AuthorizationFencingEpoch);
