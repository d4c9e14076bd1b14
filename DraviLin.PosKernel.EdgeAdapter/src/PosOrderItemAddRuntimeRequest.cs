/*
 * Immutable record that bundles business, branch, node, device and user identity, role and
 * snapshot versions, operation and idempotency keys, creation time and an item-add command.
 */
namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderItemAddRuntimeRequest(
    int BusinessId,
    string BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string BootstrapSnapshotVersion,
    string CatalogSnapshotVersion,
    string FloorSnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemAddCommand Command);
