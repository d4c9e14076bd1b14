/*
 * Two immutable records carry offline cash-shift data, an authorization lease and a shift state,
 * with no validation or logic; being records, they compare by value.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Carries the lease's scope and its validity window and fencing epochs; nothing here checks them.
/// </summary>
public sealed record PosCashShiftAuthorizationLeaseSnapshot(
    string SnapshotSha256,
    string LeaseId,
    int BusinessId,
    string BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string RequiredPermission,
    string Capability,
    string CommandType,
    string EngineVersion,
    bool IsRevoked,
    long FencingEpoch,
    long MinimumValidFencingEpoch,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// ClosedAtUtc is nullable, so a snapshot of an open shift can hold no close time.
/// </summary>
public sealed record PosCashShiftStateSnapshot(
    string CashShiftStableSyncId,
    string RegisterStableSyncId,
    long Version,
    string UserId,
    string CurrencyCode,
    bool IsOpen,
    decimal OpeningAmount,
    decimal ExpectedClosingAmount,
    decimal ActualClosingAmount,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc);
