/*
 * Declares immutable records for an order table move: a request bundling tenant, device, user,
 * snapshot-version and idempotency identifiers with the move command, and a result pairing the
 * execution context with the move outcome.
 */
using System;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderTableMoveRuntimeRequest(
    int BusinessId,
    string? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string FloorSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderTableMoveCommand Command);

public sealed record PosOrderTableMoveRuntimeResult(
    PosKernelExecutionContext Context,
    PosOrderTableMoveResult Result);
