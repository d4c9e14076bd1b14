/*
 * Whether an order item quantity lease increases, decreases, or mixes both.
 */
namespace DraviLin.Edge.Contracts.Transport;

public enum HybridEdgeOrderItemQuantityLeaseDirectionV2
{
    Increase = 1,
    Decrease = 2,
    Mixed = 3
}
