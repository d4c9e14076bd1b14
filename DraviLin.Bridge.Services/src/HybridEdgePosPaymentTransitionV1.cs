using DraviLin.Edge.Contracts.Transitions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Names of the payment transition overlay row: its payload kind, the payment statuses and the
/// cash movement directions it may carry.
/// </summary>
internal static class HybridEdgePosPaymentTransitionV1
{
    internal const string PayloadKind = HybridEdgePosPaymentAggregateTransitionV1.CurrentProjectionKind;
    internal const string CreatedStatus = HybridEdgePosPaymentTransitionStatusesV1.Created;
    internal const string ReversedStatus = HybridEdgePosPaymentTransitionStatusesV1.Reversed;
    internal const string InflowDirection = "Inflow";
    internal const string OutflowDirection = "Outflow";
}
