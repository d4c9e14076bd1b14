namespace DraviLin.Bridge.Services;

/// <summary>
/// Bridge side of the external sales channel ingress. Its health reports the marketplace
/// disposition last observed; until one is observed the channel counts as not connected.
/// </summary>
internal sealed class HybridEdgeExternalChannelIngressBridgeClient
{
    private readonly TimeProvider _time;
    private HybridEdgeExternalChannelIngressHealth? _lastObserved;

    public HybridEdgeExternalChannelIngressBridgeClient(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Records the disposition the marketplace ingress last reported.
    /// </summary>
    internal void Observe(string marketplaceDisposition, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(marketplaceDisposition);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Volatile.Write(
            ref _lastObserved,
            new HybridEdgeExternalChannelIngressHealth(marketplaceDisposition, reason, _time.GetUtcNow()));
    }

    internal HybridEdgeExternalChannelIngressHealth GetHealth()
        => Volatile.Read(ref _lastObserved)
           ?? new HybridEdgeExternalChannelIngressHealth(
               "not_connected",
               "external_channel_ingress_not_observed",
               _time.GetUtcNow());
}
