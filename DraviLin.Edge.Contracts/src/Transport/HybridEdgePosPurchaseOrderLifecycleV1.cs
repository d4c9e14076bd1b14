/*
 * Values for purchase order lifecycle commands: the two item kinds Product and Ingredient, the
 * five PascalCase actions from Create through Send and Receive to Cancel, and the contract's
 * command type, aggregate type, version numbers and engine version name.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosPurchaseOrderItemKindsV1
{
    public const string Product = "Product";
    public const string Ingredient = "Ingredient";
}

public static class HybridEdgePosPurchaseOrderLifecycleActionsV1
{
    public const string Create = "Create";
    public const string Update = "Update";
    public const string Send = "Send";
    public const string Receive = "Receive";
    public const string Cancel = "Cancel";
}

public static class HybridEdgePosPurchaseOrderLifecycleContractV1
{
    public const string CommandType = "purchase-order.lifecycle";
    public const string AggregateType = "purchase-order";
    public const int CommandContractVersion = 1;
    public const int PayloadSchemaVersion = 1;
    public const string EngineVersion = "purchase-order-lifecycle-kernel-v1";
}
