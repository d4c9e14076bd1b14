/*
 * Low stock acknowledgement values: four PascalCase actions that mark as seen or resolve either
 * one entry or all entries. Also the contract's command and aggregate types, both version numbers
 * and the engine version name.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosLowStockAcknowledgementActionsV1
{
    public const string Seen = "Seen";
    public const string MarkAllSeen = "MarkAllSeen";
    public const string Resolve = "Resolve";
    public const string ResolveAll = "ResolveAll";
}

public static class HybridEdgePosLowStockAcknowledgementContractV1
{
    public const string CommandType = "low-stock.acknowledgement";
    public const string AggregateType = "low-stock-acknowledgement";
    public const int CommandContractVersion = 1;
    public const int PayloadSchemaVersion = 1;
    public const string EngineVersion = "low-stock-acknowledgement-kernel-v1";
}
