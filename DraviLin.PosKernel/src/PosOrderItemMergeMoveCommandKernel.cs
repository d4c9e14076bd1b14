/*
 * Holds the item-move command's identifiers and an item cap of 100, and declares the outcomes for
 * merging orders and moving items, both with online deferral.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosOrderItemMoveContract
{
    public const string CommandType = "order.items-moved";
    public const int CommandContractVersion = 1;
    public const string ContractVersion = "pos-order-item-move-v1";
    public const string EngineVersion = "pos-order-item-move-kernel-v1";
    public const int MaximumItems = 100;
}

public enum PosOrderMergeDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

public enum PosOrderItemMoveDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}
