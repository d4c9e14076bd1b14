/*
 * Lowercase, hyphenated text keys for the kinds of offline read isolation: shared table, floor
 * head, and purchase stock.
 */
namespace DraviLin.Bridge.Services;

static class HybridEdgeOfflineReadIsolationKindsV1
{
    internal const string SharedTable = "shared-table";
    internal const string FloorHead = "floor-head";
    internal const string PurchaseStock = "purchase-stock";
}
