using System;
using System.Collections.Frozen;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Decides how a verified cloud conflict for one committed command type is settled. Commands that
/// move money, stock or customer balances cannot be closed without a person looking at them, so
/// their conflicts become an owner task; every other known command is terminalized automatically.
/// </summary>
internal static class HybridEdgeConflictResolverRegistryV1
{
    private const int MaximumReasonCodeLength = 128;

    /// <summary>
    /// Every wire command type, read from the constants of the shared command type catalogue so a
    /// new type is known here as soon as it is declared there.
    /// </summary>
    private static readonly FrozenSet<string> KnownCommandTypes = typeof(HybridEdgePosCommandTypesV2)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(static field => field.IsLiteral && field.FieldType == typeof(string))
        .Select(static field => (string)field.GetRawConstantValue()!)
        .ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Command types whose conflict is left for manual review by the owner.
    /// </summary>
    private static readonly FrozenSet<string> OwnerTaskCommandTypes = new[]
    {
        HybridEdgePosCommandTypesV2.PaymentManualCreated,
        HybridEdgePosCommandTypesV2.PaymentCashCreated,
        HybridEdgePosCommandTypesV2.PaymentReversed,
        HybridEdgePosCommandTypesV2.PaymentRefunded,
        HybridEdgePosCommandTypesV2.PaymentChangeConfirmed,
        HybridEdgePosCommandTypesV2.OrderRefunded,
        HybridEdgePosCommandTypesV2.CashShiftLifecycle,
        HybridEdgePosCommandTypesV2.CashMovementCreated,
        HybridEdgePosCommandTypesV2.InventoryStockMutation,
        HybridEdgePosCommandTypesV2.InventoryOrderStockLifecycle,
        HybridEdgePosCommandTypesV2.PurchaseDocumentPost,
        HybridEdgePosCommandTypesV2.CustomerBalanceAdjusted,
        HybridEdgePosCommandTypesV2.CustomerBalanceTransferred,
        HybridEdgePosCommandTypesV2.OrderCustomerAccountTransferred,
        HybridEdgePosCommandTypesV2.OrderCustomerAccountTransferReversed,
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Returns the resolution for a conflict on <paramref name="commandType"/>. An unknown command
    /// type or a malformed reason code throws, so an unexpected conflict is never settled silently.
    /// </summary>
    internal static HybridEdgeConflictResolutionKindV1 Require(string commandType, string reasonCode)
    {
        if (string.IsNullOrEmpty(commandType) || !KnownCommandTypes.Contains(commandType))
        {
            throw new InvalidDataException(
                "The Hybrid Edge conflict has no resolver for its command type.");
        }

        if (!IsReasonCode(reasonCode))
        {
            throw new InvalidDataException(
                "The Hybrid Edge conflict reason code is not a reason code token.");
        }

        return OwnerTaskCommandTypes.Contains(commandType)
            ? HybridEdgeConflictResolutionKindV1.OwnerTask
            : HybridEdgeConflictResolutionKindV1.AutomaticallyTerminalize;
    }

    /// <summary>
    /// A reason code is a short token of visible ASCII characters without spaces.
    /// </summary>
    private static bool IsReasonCode(string? reasonCode)
    {
        if (string.IsNullOrEmpty(reasonCode) || reasonCode.Length > MaximumReasonCodeLength)
        {
            return false;
        }

        foreach (char character in reasonCode)
        {
            if (character is < '!' or > '~')
            {
                return false;
            }
        }

        return true;
    }
}
