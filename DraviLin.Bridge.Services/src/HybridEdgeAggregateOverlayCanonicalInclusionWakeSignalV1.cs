/*
 * Coordinates wake-ups for background workers through two coalescing one-slot latches, one general
 * and one for head refreshes, plus a lock-guarded queue of head-refresh targets and recovery
 * scopes. Producers add an item under the gate and then release the head-refresh latch. A worker
 * awaits that latch, drains both sets, and may put back items it could not finish. Interface
 * defaults route head-refresh calls to the general latch and report no queued work. After
 * disposal, signals and enqueues are silently ignored.
 */
namespace DraviLin.Bridge.Services;

internal interface IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1
{
    void Signal();

    Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken);

    /// <summary>
    /// By default, head-refresh wakes reuse the general latch, so an implementer with only Signal
    /// and WaitAsync still wakes its waiter.
    /// </summary>
    void SignalHeadRefresh() => Signal();

    /// <summary>
    /// The default discards the target and only wakes.
    /// </summary>
    void SignalHeadRefresh(HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1 target)
        => SignalHeadRefresh();

    /// <summary>
    /// The default drops recovery scopes without issuing any wake.
    /// </summary>
    void SignalHeadRefreshRecovery(
        HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1 scope)
    {
    }

    /// <summary>
    /// Each call to the default returns a new empty set, so a draining worker finds nothing.
    /// </summary>
    IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>
        TakeHeadRefreshTargets()
        => new HashSet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>();

    bool HasPendingHeadRefreshTargets => false;

    void RequeueHeadRefreshTargets(
        IEnumerable<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets)
    {
    }

    IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1>
        TakeHeadRefreshRecoveryScopes()
        => new HashSet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1>();

    void RequeueHeadRefreshRecoveryScopes(
        IEnumerable<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1> scopes)
    {
    }

    Task WaitForHeadRefreshAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => WaitAsync(timeout, cancellationToken);
}

internal sealed class HybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1 :
    IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1, IDisposable
{
    // The signal is intentionally a one-slot binary latch.
    private readonly SemaphoreSlim _signal = new(initialCount: 0, maxCount: 1);
    /// <summary>
    /// This latch is separate from the general one, so one kind of wake cannot consume the other.
    /// </summary>
    private readonly SemaphoreSlim _headRefreshSignal = new(initialCount: 0, maxCount: 1);
    /// <summary>
    /// This gate guards both sets and the disposed recheck made inside it.
    /// </summary>
    private readonly object _headRefreshTargetsGate = new();
    private readonly HashSet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>
        _headRefreshTargets = [];
    private readonly HashSet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1>
        _headRefreshRecoveryScopes = [];
    /// <summary>
    /// Holds 0 while live and 1 once disposed. Only Dispose writes it, through
    /// Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    public void Signal()
        => SignalCore(_signal);

    public void SignalHeadRefresh()
        => SignalCore(_headRefreshSignal);

    public void SignalHeadRefresh(
        HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1 target)
    {
        // Invalid targets are dropped with no wake. This unlocked check is a cheap early exit.
        if (!target.IsValid || Volatile.Read(ref _disposed) != 0)
            return;

        lock (_headRefreshTargetsGate)
        {
            // Dispose clears the sets under this same lock. Rechecking here stops a target from
            // landing after that clear.
            if (Volatile.Read(ref _disposed) != 0)
                return;
            _headRefreshTargets.Add(target);
        }

        // The release happens after the add, so the woken worker finds the target when it drains.
        SignalCore(_headRefreshSignal);
    }

    public void SignalHeadRefreshRecovery(
        HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1 scope)
    {
        if (!scope.IsValid || Volatile.Read(ref _disposed) != 0)
            return;

        lock (_headRefreshTargetsGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;
            _headRefreshRecoveryScopes.Add(scope);
        }

        SignalCore(_headRefreshSignal);
    }

    public IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>
        TakeHeadRefreshTargets()
    {
        lock (_headRefreshTargetsGate)
        {
            // Copying and clearing under one lock puts a concurrent add in this batch or the next,
            // never neither. The caller owns the returned copy.
            var drained = _headRefreshTargets.ToHashSet();
            _headRefreshTargets.Clear();
            return drained;
        }
    }

    /// <summary>
    /// Only targets are counted here, not recovery scopes.
    /// </summary>
    public bool HasPendingHeadRefreshTargets
    {
        get
        {
            lock (_headRefreshTargetsGate)
            {
                return _headRefreshTargets.Count != 0;
            }
        }
    }

    /// <summary>
    /// Duplicates merge in the set. No wake is issued, so requeued items wait for the next signal.
    /// </summary>
    public void RequeueHeadRefreshTargets(
        IEnumerable<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);

        lock (_headRefreshTargetsGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;
            foreach (var target in targets.Where(static value => value.IsValid))
                _headRefreshTargets.Add(target);
        }
    }

    public IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1>
        TakeHeadRefreshRecoveryScopes()
    {
        lock (_headRefreshTargetsGate)
        {
            var drained = _headRefreshRecoveryScopes.ToHashSet();
            _headRefreshRecoveryScopes.Clear();
            return drained;
        }
    }

    public void RequeueHeadRefreshRecoveryScopes(
        IEnumerable<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1> scopes)
    {
        ArgumentNullException.ThrowIfNull(scopes);

        lock (_headRefreshTargetsGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;
            foreach (var scope in scopes.Where(static value => value.IsValid))
                _headRefreshRecoveryScopes.Add(scope);
        }
    }

    public Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => WaitCoreAsync(_signal, timeout, cancellationToken);

    public Task WaitForHeadRefreshAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
        => WaitCoreAsync(_headRefreshSignal, timeout, cancellationToken);

    /// <summary>
    /// Skipping Release while a wake is pending keeps the latch at one. Signalling three times
    /// before a wait yields a single wake.
    /// </summary>
    private void SignalCore(SemaphoreSlim signal)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        try
        {
            // Two callers can both see 0 before either releases. The loser's
            // SemaphoreFullException is caught below.
            if (signal.CurrentCount != 0)
                return;
            signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // The single worker already has a pending wake.
        }
        catch (ObjectDisposedException)
        {
            // Runtime disposal races with best-effort wake signalling.
        }
    }

    private static async Task WaitCoreAsync(
        SemaphoreSlim signal,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Zero polls, and -1 ms equals InfiniteTimeSpan, so both pass. A value of -2 ms throws.
        if (timeout < TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(nameof(timeout));

        try
        {
            // The true/false result is discarded, so a timeout returns like a wake. Callers must
            // inspect the queues themselves.
            await signal
                .WaitAsync(timeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first call proceed, which makes Dispose idempotent.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Clearing under the gate pairs with the rechecks in the enqueue methods.
        lock (_headRefreshTargetsGate)
        {
            _headRefreshTargets.Clear();
            _headRefreshRecoveryScopes.Clear();
        }
        _signal.Dispose();
        _headRefreshSignal.Dispose();
    }
}
