/*
 * Declares two immutable positional records that carry inventory data: one item's stock, cost and
 * flags alongside its parent product's flags, and one earlier operation's stock before and after
 * with its applied delta.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// As a record, two snapshots with equal field values compare equal.
/// </summary>
public sealed record PosInventoryItemSnapshot(
    string SnapshotHash,
    int BusinessId,
    string BranchId,
    PosInventoryItemKind ItemKind,
    string ItemStableSyncId,
    long Version,
    bool IsActive,
    bool StockTrackingEnabled,
    bool HasRecipe,
    bool HasVariants,
    string ParentProductStableSyncId,
    bool ParentStockTrackingEnabled,
    bool ParentHasRecipe,
    bool ParentHasVariants,
    decimal StockQuantity,
    string UnitStableSyncId,
    decimal UnitCost);

public sealed record PosInventoryExistingOperationSnapshot(
    string OperationStableSyncId,
    string CommandSha256,
    decimal StockBefore,
    decimal StockAfter,
    decimal AppliedDelta,
    string LedgerKind);
