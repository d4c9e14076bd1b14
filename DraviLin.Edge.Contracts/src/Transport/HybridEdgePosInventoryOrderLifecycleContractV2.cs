/*
 * Identifiers for version 2 of the inventory order stock lifecycle command: its command and
 * aggregate types and contract version. Also its PascalCase actions, covering reservation
 * reconciliation, consumption, release, authorized waste and restoring refunded stock.
 */
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosInventoryOrderLifecycleContractV2
{
    public const string CommandType = "inventory.order-stock-lifecycle";
    public const string AggregateType = "order-item-inventory";
    public const int CommandContractVersion = 2;
}

public static class HybridEdgePosInventoryOrderLifecycleActionsV2
{
    public const string ReconcileReservation = "ReconcileReservation";
    public const string Consume = "Consume";
    public const string Release = "Release";
    public const string RecordAuthorizedWaste = "RecordAuthorizedWaste";
    public const string RestoreRefunded = "RestoreRefunded";
}
