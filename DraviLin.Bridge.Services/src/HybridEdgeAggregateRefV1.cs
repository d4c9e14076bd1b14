namespace DraviLin.Bridge.Services;

/// <summary>
/// Aggregate type names as overlay rows and commands spell them.
/// </summary>
internal static class HybridEdgeAggregateRefV1
{
    internal const string OrderType = "order";
}
