/*
 * Cash shift lifecycle operations, written as "Open" and "Close".
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosCashShiftLifecycleOperationsV1
{
    public const string Open = "Open";
    public const string Close = "Close";
}
