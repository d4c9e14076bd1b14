namespace DraviLin.PosKernel;

/// <summary>
/// NegativeStockPolicy defaults to Reject, so callers that omit it cannot drive stock below zero by
/// accident.
/// </summary>
public sealed record PosInventoryStockMutationCommand(
    string ItemStableSyncId,
    PosInventoryItemKind ItemKind,
    long ExpectedItemVersion,
    string ExpectedInventorySnapshotSha256,
    PosInventoryStockAction Action,
    decimal QuantityDelta,
    string Reason,
    string Note,
    PosInventoryNegativeStockPolicy NegativeStockPolicy = PosInventoryNegativeStockPolicy.Reject,
    string? ParentProductStableSyncId = null);

/// <summary>
/// CanAdjustInventory and CanRecordWaste are separate flags, so one permission never implies the
/// other.
/// </summary>
public sealed record PosInventoryAuthoritySnapshot(
    string AuthoritySha256,
    int BusinessId,
    string BranchId,
    string UserStableSyncId,
    string UserScopeSha256,
    long RoleVersion,
    bool CanAdjustInventory,
    bool CanRecordWaste);

/// <summary>
/// ExistingOperation is null unless a prior operation was captured.
/// </summary>
public sealed record PosInventoryStockMutationSnapshot(
    string SnapshotHash,
    PosInventoryAuthoritySnapshot Authority,
    PosInventoryItemSnapshot Item,
    PosInventoryExistingOperationSnapshot? ExistingOperation = null);
