/*
 * Holds the item-fire command's type name, contract and engine version strings, the kitchen
 * side-effect kind it names, and its accept-or-reject outcome.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosOrderItemFireContract
{
    public const string CommandType = "order.items-fired";
    public const int CommandContractVersion = 1;
    public const string ContractVersion = "pos-order-item-fire-v1";
    public const string EngineVersion = "pos-order-item-fire-kernel-v1";
    public const string KitchenSideEffectKind = "kitchen.items-fired";
}

public enum PosOrderItemFireDisposition
{
    Accepted = 0,
    Rejected = 1,
}
