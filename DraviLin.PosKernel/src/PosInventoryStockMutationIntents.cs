namespace DraviLin.PosKernel;

/// <summary>Ledger intent describing a stock adjustment of an inventory item.</summary>
public sealed record PosInventoryStockLedgerIntent(
    string LedgerKind,
    string OperationStableSyncId,
    int BusinessId,
    string BranchId,
    PosInventoryItemKind ItemKind,
    string ItemStableSyncId,
    string? ParentProductStableSyncId,
    decimal StockBefore,
    decimal RequestedDelta,
    decimal AppliedDelta,
    decimal StockAfter,
    string Reason,
    string? Note,
    string UserStableSyncId,
    DateTimeOffset OccurredAtUtc,
    string? UnitStableSyncId = null,
    decimal UnitCost = 0m);

/// <summary>Ledger intent describing wasted stock of an inventory item.</summary>
public sealed record PosInventoryWasteLedgerIntent(
    string OperationStableSyncId,
    int BusinessId,
    string BranchId,
    PosInventoryItemKind ItemKind,
    string ItemStableSyncId,
    decimal Quantity,
    string Reason,
    string? Note,
    string UserStableSyncId,
    DateTimeOffset OccurredAtUtc);
