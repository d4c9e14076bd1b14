/*
 * Command type strings for version 2 POS commands in area.action form, such as "order.item-added".
 * They cover orders and their items, tables, discounts and campaigns, payments and refunds, cash
 * shifts and movements, kitchen, delivery, inventory, purchasing, low stock, customers and the
 * catalog. Each value is compared as text, so changing a string changes the command type itself,
 * while renaming a constant does not. Several values are repeated as the CommandType of a
 * per-command contract class, and each pair must keep the same text.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosCommandTypesV2
{
    public const string OrderCreated = "order.created";
    public const string OrderItemAdded = "order.item-added";
    public const string OrderItemCancelled = "order.item-cancelled";
    public const string OrderItemQuantityUpdated = "order.item-quantity-updated";
    public const string OrderItemOptionsReplaced = "order.item-options-replaced";
    public const string OrderItemNoteUpdated = "order.item-note-updated";
    public const string OrderNoteUpdated = "order.note-updated";
    public const string OrderStatusChanged = "order.status-changed";
    public const string OrderCompleted = "order.completed";
    public const string OrderOperationsFinalized = "order.operations-finalized";
    public const string OrderItemStatusChanged = "order.item-status-changed";
    /// <summary>
    /// Refunds exist at two levels: per payment as payment.refunded and per order as
    /// order.refunded.
    /// </summary>
    public const string PaymentChangeConfirmed = "payment.change-confirmed";
    public const string ReceiptPrintRequested = "receipt.print-requested";
    public const string OrderTableMoveRequested = "order.table-move-requested";
    public const string OrderTableMergeRequested = "order.table-merge-requested";
    public const string TableOperationalStateChanged = "table.operational-state-changed";
    public const string OrderDiscountApplied = "order.discount-applied";
    public const string OrderDiscountReversed = "order.discount-reversed";
    public const string OrderCampaignApplied = "order.campaign-applied";
    public const string OrderCampaignReversed = "order.campaign-reversed";
    public const string PaymentManualCreated = "payment.manual-created";
    public const string PaymentCashCreated = "payment.cash-created";
    public const string PaymentReversed = "payment.reversed";
    public const string PaymentRefunded = "payment.refunded";
    public const string OrderRefunded = "order.refunded";
    public const string CashShiftLifecycle = "cash-shift.lifecycle";
    public const string CashMovementCreated = "cash-movement.created";
    public const string KitchenItemWorkflow = "kitchen.item-workflow";
    public const string DeliveryLifecycle = "delivery.lifecycle";
    public const string InventoryStockMutation = "inventory.stock-mutation";
    /// <summary>
    /// Same text as HybridEdgePosInventoryOrderLifecycleContractV2.CommandType; change both
    /// together.
    /// </summary>
    public const string InventoryOrderStockLifecycle = "inventory.order-stock-lifecycle";
    /// <summary>
    /// Same text as HybridEdgePosPurchaseOrderLifecycleContractV1.CommandType.
    /// </summary>
    public const string PurchaseOrderLifecycle = "purchase-order.lifecycle";
    /// <summary>
    /// Same text as HybridEdgePurchaseDocumentPostContractV1.CommandType.
    /// </summary>
    public const string PurchaseDocumentPost = "purchase-document.post";
    /// <summary>
    /// Same text as HybridEdgePosLowStockAcknowledgementContractV1.CommandType.
    /// </summary>
    public const string LowStockAcknowledgement = "low-stock.acknowledgement";
    public const string CustomerCreated = "customer.created";
    public const string CustomerUpdated = "customer.updated";
    public const string CustomerBalanceAdjusted = "customer.balance-adjusted";
    public const string CustomerBalanceTransferred = "customer.balance-transferred";
    /// <summary>
    /// An order can be linked to a customer in three ways: bound, rebound, or transferred to the
    /// customer's account. That transfer has its own reversal type,
    /// order.customer-account-transfer-reversed.
    /// </summary>
    public const string OrderCustomerBound = "order.customer-bound";
    public const string OrderCustomerRebound = "order.customer-rebound";
    public const string OrderCustomerAccountTransferred = "order.customer-account-transferred";
    public const string OrderMenuAmended = "order.menu-amended";
    public const string OrderItemComplimentary = "order.item-complimentary";
    public const string OrderCustomerAccountTransferReversed = "order.customer-account-transfer-reversed";
    /// <summary>
    /// Uses the catalog prefix, not order, and equals
    /// HybridEdgePosProductSoldOutContractV1.CommandType.
    /// </summary>
    public const string ProductSoldOutSet = "catalog.product-sold-out-set";
    public const string OrderItemsMoved = "order.items-moved";
    public const string OrderGuestCountSet = "order.guest-count-set";
    public const string OrderItemsFired = "order.items-fired";
}
