namespace DraviLin.Bridge.Services;

/// <summary>
/// Transport state of an overlay row once the cloud has acknowledged its command.
/// </summary>
internal static class HybridEdgeAggregateOverlayTransportStateV2
{
    internal const string Acknowledged = "acked";
}
