/*
 * Positional records group one cash shift lifecycle snapshot: a register, an authorization lease,
 * the active and target shifts, and flags with a threshold.
 */
using System;

namespace DraviLin.PosKernel;

/// <summary>
/// Holds the SnapshotSha256 string alongside its parts, and nothing here computes or verifies it.
/// </summary>
public sealed record PosCashShiftLifecycleSnapshot(
    string SnapshotSha256,
    PosCashShiftRegisterSnapshot Register,
    PosCashShiftAuthorizationLeaseSnapshot AuthorizationLease,
    PosCashShiftStateSnapshot ActiveShift,
    PosCashShiftStateSnapshot TargetShift,
    bool HasMultipleActiveShifts,
    bool HasUntrustedCashMovementHistory,
    bool RequiresSecondApproval,
    decimal SecondApprovalThreshold);

/// <summary>
/// Issue and expiry times are DateTimeOffset values, so comparisons between them account for their
/// offsets.
/// </summary>
public sealed record PosCashShiftRegisterSnapshot(
    string RegisterStableSyncId,
    int BusinessId,
    string BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string CurrencyCode,
    bool IsActive,
    long RegisterEpoch,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);
