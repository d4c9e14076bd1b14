/*
 * Carries a read outcome: its kind, an optional order list view and an unverified count.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalClosedOrdersReadResult(
    HybridEdgeLocalClosedOrdersReadKind Kind,
    HybridEdgeLocalOperationalOrderList? View,
    int UnverifiedCount)
{
    /// <summary>
    /// Builds a result from the kind alone, with a null view and a zero count.
    /// </summary>
    internal static HybridEdgeLocalClosedOrdersReadResult Of(
        HybridEdgeLocalClosedOrdersReadKind kind)
        => new(kind, null, 0);
}
