/*
 * Contract identifiers for marking a product sold out: command, aggregate and engine names, both
 * version numbers, and the permission name that is required.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosProductSoldOutContractV1
{
    public const string CommandType = "catalog.product-sold-out-set";
    public const string AggregateType = "product";
    public const int CommandContractVersion = 1;
    public const int PayloadSchemaVersion = 1;
    public const string EngineVersion = "product-sold-out-kernel-v1";
    public const string RequiredPermission = "CanTakePayments";
}
