/*
 * Request and result records for running an order-item move, carrying caller identity, snapshot
 * versions and idempotency data with the command.
 */
namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderItemMoveRuntimeRequest(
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
    PosOrderItemMoveCommand Command);

/// <summary>
/// Pairs the execution context used for the move with the move's outcome.
/// </summary>
public sealed record PosOrderItemMoveRuntimeResult(
    PosKernelExecutionContext Context,
    PosOrderItemMoveResult Result);
