using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Operation types whose cloud command results map to receipts the node reports. A purchase-order
/// create and update are journaled under the one lifecycle command type (the action is in the
/// payload), which is the operation type a command status carries.
/// </summary>
internal static class CloudCommandResultReceiptMapV2
{
    internal const string PosPurchaseOrderCreateOperationType = HybridEdgePosPurchaseOrderLifecycleContractV1.CommandType;
    internal const string PosPurchaseOrderUpdateOperationType = HybridEdgePosPurchaseOrderLifecycleContractV1.CommandType;
}
