/*
 * Immutable records for a table state change: the request, a hashed table snapshot, and an audit
 * entry of the status transition.
 */
using System;

namespace DraviLin.PosKernel;

/// <summary>
/// Pairs the target state with the table version and floor hash the caller expects.
/// </summary>
public sealed record PosTableOperationalStateCommand(string TableStableSyncId, long ExpectedTableVersion, string ExpectedFloorSha256, PosTableOperationalState TargetState);

public sealed record PosTableOperationalStateSnapshot(string SnapshotHash, PosTableOccupancySnapshot Table);

public sealed record PosTableOperationalStateAuditIntent(string TableStableSyncId, string PreviousStatus, string ResultingStatus, string UserStableSyncId, string OperationStableSyncId, DateTimeOffset OccurredAtUtc);
