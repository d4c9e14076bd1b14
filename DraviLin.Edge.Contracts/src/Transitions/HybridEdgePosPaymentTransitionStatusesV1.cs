/*
 * Lowercase payment transition statuses: created or reversed.
 */
namespace DraviLin.Edge.Contracts.Transitions;

public static class HybridEdgePosPaymentTransitionStatusesV1
{
    public const string Created = "created";
    public const string Reversed = "reversed";
}
