/*
 * Contract identifiers for posting a purchase document: command, aggregate and engine names plus
 * both version numbers.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePurchaseDocumentPostContractV1
{
    public const string CommandType = "purchase-document.post";
    public const string AggregateType = "purchase-document";
    public const string EngineVersion = "purchase-document-posting-v1";
    public const int CommandContractVersion = 1;
    public const int PayloadSchemaVersion = 1;
}
