namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>The operation kind of a local order refund, as its overlay entries carry it.</summary>
internal static class HybridEdgePosOrderRefundOperationV2
{
    internal const string OperationKind = "order.refunded";
}
