using DraviLin.Shared.Enums;

namespace DraviLin.Shared.Authorization;

/// <summary>
/// Single source of truth for every surface whose commerce READ model must be
/// authorized for the same open-table capability as its checkout mutation.
/// Keeping the sets together prevents a live /api/orders grant and an offline
/// bundle from disagreeing about the authority they expose.
/// </summary>
public static class PermissionReadAccess
{
    /// <summary>
    /// Any single one of these allows reading orders; each is an open-table action or the
    /// open-table view itself.
    /// </summary>
    public static readonly string[] OrderReadPermissions =
    [
        "CanViewOpenTables",
        "CanCreateNewOrder",
        "CanTakePayments",
        "CanIssueRefund",
        "CanCancelOrder",
        "CanMoveTable",
        "Permissions.Printers.TriggerReceipts",
    ];

    /// <summary>
    /// Keep in sync with GET /api/business/payment-types. Products, categories,
    /// floor and catalog modifiers are separate policies and must never make
    /// formatting or rate-label data public. Payment settings remain admin-only.
    /// </summary>
    public static readonly string[] PaymentTypeReadPermissions =
    [
        "CanTakePayments",
        "CanIssueRefund",
        "CanViewDelivery",
        "CanManagePaymentTypes",
    ];

    /// <summary>
    /// Keep in sync with POST /api/receipts/print. A local console may read the
    /// receipt/KDS grammar required to serialize an already-authorized outcome.
    /// This is a strict subset of OrderReadPermissions, not a new public posture.
    /// </summary>
    public static readonly string[] OrderReceiptReadPermissions =
    [
        "CanCreateNewOrder",
        "CanTakePayments",
        "Permissions.Printers.TriggerReceipts",
    ];
}
