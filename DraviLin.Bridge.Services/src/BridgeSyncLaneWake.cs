namespace DraviLin.Bridge.Services;

/// <summary>
/// Wakes the Bridge's sync lanes (signed commands, local-current payments and the other dispatch
/// workers) when work for them appears, instead of each waiting out its own delay.
/// </summary>
internal sealed class BridgeSyncLaneWake
{
    private readonly IHybridEdgeCommandDispatchWakeSignal _signedCommands;
    private readonly IHybridEdgeCommandDispatchWakeSignal _localCurrentPayments;
    private readonly IHybridEdgeCommandDispatchWakeSignal[] _lanes;

    internal BridgeSyncLaneWake(
        IHybridEdgeCommandDispatchWakeSignal signedCommands,
        IHybridEdgeCommandDispatchWakeSignal localCurrentPayments,
        params IHybridEdgeCommandDispatchWakeSignal[] otherLanes)
    {
        _signedCommands = signedCommands ?? throw new ArgumentNullException(nameof(signedCommands));
        _localCurrentPayments = localCurrentPayments ?? throw new ArgumentNullException(nameof(localCurrentPayments));
        _lanes = [signedCommands, localCurrentPayments, .. otherLanes ?? []];
    }

    internal void SignedCommandCommitted() => _signedCommands.Signal();

    internal void LocalCurrentPaymentCommitted() => _localCurrentPayments.Signal();

    internal void WakeAll()
    {
        foreach (var lane in _lanes)
        {
            lane.Signal();
        }
    }

    /// <summary>Wakes every lane but <paramref name="self"/>, whose own cycle just produced work for them.</summary>
    internal void WakeOthers(IHybridEdgeCommandDispatchWakeSignal self)
    {
        foreach (var lane in _lanes)
        {
            if (!ReferenceEquals(lane, self))
            {
                lane.Signal();
            }
        }
    }
}
