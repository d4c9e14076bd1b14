namespace DraviLin.Bridge.Services;

/// <summary>
/// One event per recovery edge, with a latch: each raise completes the current task and
/// replaces it, so a wait that took the task before the edge is still woken. This is the
/// reconnect edge any long phase of nothing to do must honour, not a polling loop.
/// </summary>
internal sealed class BridgeCloudRecoverySignal
{
    private readonly BridgeSyncLaneWake? _lanes;
    private long _raised;
    private TaskCompletionSource _current = NewSource();

    internal BridgeCloudRecoverySignal(BridgeSyncLaneWake? lanes = null,
        HybridEdgeCloudConnectivityState? connectivity = null)
    {
        _lanes = lanes;
        // One producer for the whole Bridge, not one per consumer.
        connectivity?.AttachAnswersAgain(Raise);
    }

    internal Task Current => Volatile.Read(ref _current).Task;

    internal long RaisedCount => Interlocked.Read(ref _raised);

    internal event Action? Raised;

    internal void Raise()
    {
        // Counted first, so a consumer that sees the new task also sees the raised count already
        // advanced.
        Interlocked.Increment(ref _raised);
        // The swap comes before completion, so a waiter taking Current after this point gets the
        // fresh task and waits for the next edge.
        Interlocked.Exchange(ref _current, NewSource()).TrySetResult();
        _lanes?.WakeAll();
        try
        {
            Raised?.Invoke();
        }
        catch (Exception signalFault) when (signalFault is not (OutOfMemoryException
                         or StackOverflowException or AccessViolationException))
        {
            // A subscriber fault must not fault the caller that raised the edge.
        }
    }

    /// <summary>
    /// Continuations run asynchronously so waiters never resume inside Raise on the raising thread.
    /// </summary>
    private static TaskCompletionSource NewSource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
