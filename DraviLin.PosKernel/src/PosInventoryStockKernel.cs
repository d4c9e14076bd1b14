/*
 * Declares inventory stock vocabularies: item kinds, manual stock actions, the rule for shortfalls
 * below zero, and the outcome of a stock action.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosInventoryItemKind
{
    Product = 0,
    ProductVariant = 1,
    Ingredient = 2,
}

public enum PosInventoryStockAction
{
    ManualAdjustment = 0,
    RecordWaste = 1,
    PhysicalCount = 2,
}

public enum PosInventoryNegativeStockPolicy
{
    Reject = 0,
    ClampToZero = 1,
}

public enum PosInventoryStockDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}
