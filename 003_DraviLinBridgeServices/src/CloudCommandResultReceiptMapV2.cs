namespace DraviLin.Bridge.Services;

/// <summary>
/// Operation types whose cloud command results map to receipts the node reports.
/// </summary>
internal static class CloudCommandResultReceiptMapV2
{
    internal const string PosPurchaseOrderCreateOperationType = "purchase-order.created";
    internal const string PosPurchaseOrderUpdateOperationType = "purchase-order.updated";
}
