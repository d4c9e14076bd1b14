/*
 * Limits concurrent bundle production with one slot counter, and runs a bounded queue of
 * background refreshes on that same counter. Foreground callers take a slot through TryAcquire or
 * AcquireAsync. A caller whose shared flight key matches an active flight joins it without taking
 * a slot. The owning lease holds its slot until its request, its joiners and every producer task
 * bound through BindToProducerCompletion have finished. QueueForcedBackgroundRefresh coalesces
 * work by key into a pending list, which a dispatcher task drains by taking background-producer
 * slots and running each item detached. Counter, queue and owning-lease state share one lock, and
 * PauseAndDrainBackgroundRefreshesAsync must finish successfully before ResumeBackgroundRefreshes
 * is called.
 */
namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeBundleRequestAdmission : IDisposable
{
    /// <summary>
    /// Cap on leases that hold a slot. Callers that join an existing shared flight are not counted
    /// against it.
    /// </summary>
    internal const int MaximumGlobalConcurrency = 8;

    // One slot remains available for interactive manifest reads even if every
    // retained background dependency begins to refresh at once.
    internal const int MaximumBackgroundProducerConcurrency = MaximumGlobalConcurrency - 1;

    /// <summary>
    /// Upper bound on the pending list. When it is full, an item without a work kind may displace a
    /// listed warmup. Anything else is rejected as Overflow.
    /// </summary>
    internal const int MaximumPendingForcedBackgroundRefreshes = 16;

    /// <summary>
    /// Work kinds that FindNewestPendingWarmupLocked may evict to make room for a refresh that has
    /// no work kind. Matching is ordinal, so case must match exactly.
    /// </summary>
    internal static readonly IReadOnlySet<string> ReadTriggeredWarmupKinds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "kitchen-capability",
            "delivery-capability",
            "order-item-cancel-capability",
            "purchasing-capabilities",
            "saved-order-edit-preparation",
        };

    /// <summary>
    /// Longest a pending item may wait after it was enqueued or last replaced. The dispatcher drops
    /// older items with QueueWaitExpired.
    /// </summary>
    private static readonly TimeSpan MaximumQueuedBackgroundRefreshAge =
        HybridEdgeBundleRequestExecutionPolicy.TotalRequestTimeout;

    /// <summary>
    /// Guards the slot counter, both queue structures, the pause state and the fields inside every
    /// AdmissionLease. The nested classes lock this same object.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Maps each open shared flight to the lease that owns its slot. An entry stays until that
    /// lease is finally released in ReleaseLocked, so a key found here always belongs to an
    /// unreleased lease.
    /// </summary>
    private readonly Dictionary<SharedBundleFlightKey, AdmissionLease> _activeSharedFlights = [];
    /// <summary>
    /// Dispatch order, scanned front to back. The dictionary below indexes the same nodes by key,
    /// and the two are always changed together.
    /// </summary>
    private readonly LinkedList<PendingForcedBackgroundRefresh> _pendingForcedBackgroundRefreshes = [];
    private readonly Dictionary<BackgroundRefreshKey, LinkedListNode<PendingForcedBackgroundRefresh>>
        _pendingForcedBackgroundRefreshesByKey = [];
    /// <summary>
    /// Keys of dispatched refreshes that are still running, each with the credential binding it ran
    /// under. QueueForcedBackgroundRefresh uses it to coalesce, and the dispatcher uses it to avoid
    /// two concurrent runs of one key.
    /// </summary>
    private readonly Dictionary<BackgroundRefreshKey, BackgroundRefreshBinding>
        _activeForcedBackgroundRefreshes = [];
    /// <summary>
    /// Token handed to the dispatcher and to every refresh it starts. Pause and Dispose cancel it.
    /// Resume swaps in a new one, so work from an earlier run keeps its canceled token.
    /// </summary>
    private CancellationTokenSource _backgroundRefreshLifetime = new();
    /// <summary>
    /// Number of AdmissionLease instances that hold a slot. SharedAdmissionLease joiners never
    /// change it.
    /// </summary>
    private int _activeGlobal;
    /// <summary>
    /// One-shot wake-up shared by all waiters. Each change completes it and clears the field, so
    /// the next waiter creates a fresh one.
    /// </summary>
    private TaskCompletionSource<bool>? _capacitySignal;
    /// <summary>
    /// Completed when the last running refresh finishes. It is created only when a pause starts
    /// while refreshes are active.
    /// </summary>
    private TaskCompletionSource<bool>? _backgroundRefreshDrainedSignal;
    private Task? _backgroundRefreshDispatcher;
    private Task? _backgroundRefreshPauseDrainTask;
    private bool _backgroundRefreshPaused;
    private bool _disposed;

    /// <summary>
    /// Non-blocking foreground acquire with no shared flight. It returns null when disposed or at
    /// the global cap.
    /// </summary>
    internal IDisposable? TryAcquire(HybridEdgeBundleAcquisitionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return TryAcquireCore(sharedFlight: null);
    }

    /// <summary>
    /// Non-blocking foreground acquire that joins an open flight for the same scope, bundle type
    /// and refresh flag when one exists. Otherwise it opens that flight if a slot is free.
    /// </summary>
    internal IDisposable? TryAcquire(
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        bool refreshRequested)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(bundleType);
        return TryAcquireCore(
            CreateSharedFlightKey(request, bundleType, refreshRequested, isLifecycleOwned: false));
    }

    /// <summary>
    /// Background producers may fill only MaximumBackgroundProducerConcurrency slots, so this
    /// returns null once 7 slots are in use.
    /// </summary>
    internal IDisposable? TryAcquireBackgroundProducer(HybridEdgeBundleAcquisitionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return TryAcquireCore(sharedFlight: null, isBackgroundProducer: true);
    }

    private IDisposable? TryAcquireCore(
        SharedBundleFlightKey? sharedFlight,
        bool isBackgroundProducer = false)
    {
        lock (_gate)
        {
            return TryAcquireCoreLocked(sharedFlight, isBackgroundProducer);
        }
    }

    /// <summary>
    /// Callers must hold _gate. A join is checked before the caps, so joining an open flight
    /// succeeds even when every slot is taken. Example: with 7 active, a background producer is
    /// refused, a foreground caller gets the eighth slot, and a later caller with a matching flight
    /// key still joins.
    /// </summary>
    private IDisposable? TryAcquireCoreLocked(
        SharedBundleFlightKey? sharedFlight,
        bool isBackgroundProducer)
    {
        if (_disposed)
        {
            return null;
        }

        if (sharedFlight is not null
            && _activeSharedFlights.TryGetValue(sharedFlight, out var activeFlight))
        {
            // The constructor registers a subscriber on the owning lease, which keeps that lease's
            // slot held until this joiner is disposed. The nested lock on _gate is re-entrant on
            // this thread.
            return new SharedAdmissionLease(activeFlight);
        }

        if (_activeGlobal >= MaximumGlobalConcurrency
            || (isBackgroundProducer && _activeGlobal >= MaximumBackgroundProducerConcurrency))
        {
            return null;
        }

        _activeGlobal++;
        var lease = new AdmissionLease(this, sharedFlight);
        if (sharedFlight is not null)
        {
            _activeSharedFlights.Add(sharedFlight, lease);
            // Waiters blocked in AcquireCoreAsync with the same flight key can now join without a
            // slot, so they are woken even though capacity shrank.
            SignalCapacityChangedLocked();
        }
        return lease;
    }

    /// <summary>
    /// Blocking form of the plain acquire. It returns null if no slot frees up within timeout, and
    /// throws if the caller's token is canceled.
    /// </summary>
    internal async ValueTask<IDisposable?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return await AcquireCoreAsync(
            sharedFlight: null,
            timeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocking form of the flight-sharing acquire. While waiting, it also wakes when a matching
    /// flight opens, and can then join that flight.
    /// </summary>
    internal async ValueTask<IDisposable?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        bool refreshRequested,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(bundleType);
        var sharedFlight = CreateSharedFlightKey(
            request,
            bundleType,
            refreshRequested,
            isLifecycleOwned: false);
        return await AcquireCoreAsync(sharedFlight, timeout, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Identity of the caller's authorization scope: business, branch, hashed user scope and role
    /// version. Record equality makes two requests with equal values share a key.
    /// </summary>
    private static ScopeKey CreateManifestScopeKey(HybridEdgeBundleAcquisitionRequest request) =>
        new(
            request.BusinessId,
            request.BranchId,
            request.UserScopeSha256,
            request.RoleVersion);

    /// <summary>
    /// Returns null to force a private, unshared slot. Foreground callers always pass
    /// isLifecycleOwned false, and background dispatch passes true, so the two never share a
    /// flight.
    /// </summary>
    private static SharedBundleFlightKey? CreateSharedFlightKey(
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        bool refreshRequested,
        bool isLifecycleOwned = false)
    {
        if (HybridEdgeBundleScopePolicy.RequiresExactDeviceScope(bundleType, request))
        {
            // Exact-device authorization is decoded against the acquiring
            // device, so it cannot borrow another device's producer flight.
            return null;
        }

        return new SharedBundleFlightKey(
            CreateManifestScopeKey(request),
            bundleType,
            refreshRequested,
            isLifecycleOwned);
    }

    /// <summary>
    /// The device id is part of the key for any work kind or exact-device bundle. That stops
    /// coalescing across devices. Plain scoped refreshes leave it null, so one key covers every
    /// device in the scope.
    /// </summary>
    private static BackgroundRefreshKey CreateBackgroundRefreshKey(
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        string? workKind) =>
        new(
            CreateManifestScopeKey(request),
            bundleType,
            workKind is not null
                || HybridEdgeBundleScopePolicy.RequiresExactDeviceScope(bundleType, request)
                    ? request.LocalDeviceId
                    : null,
            workKind);

    /// <summary>
    /// A non-positive timeout makes a single attempt. Otherwise the loop retries under the lock
    /// each time the capacity signal fires, until it gets a lease or the linked deadline cancels.
    /// </summary>
    private async ValueTask<IDisposable?> AcquireCoreAsync(
        SharedBundleFlightKey? sharedFlight,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        bool isBackgroundProducer = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (timeout <= TimeSpan.Zero)
        {
            return TryAcquireCore(sharedFlight, isBackgroundProducer);
        }

        using var admissionDeadline =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        admissionDeadline.CancelAfter(timeout);
        try
        {
            while (true)
            {
                // Stops once the deadline has passed, even if a capacity change arrived at the
                // same moment and the wait itself succeeded.
                admissionDeadline.Token.ThrowIfCancellationRequested();
                Task capacityChanged;
                lock (_gate)
                {
                    var lease = TryAcquireCoreLocked(sharedFlight, isBackgroundProducer);
                    if (lease is not null)
                    {
                        return lease;
                    }

                    // The task is taken while the lock is held and awaited after the lock is
                    // released, so a signal raised between the failed attempt and the await is not
                    // missed.
                    capacityChanged = (_capacitySignal ??=
                        new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                }

                // Every waiter wakes on any change and retries. Only one may win a freed slot, and
                // the others loop back and wait on a new signal.
                await capacityChanged.WaitAsync(admissionDeadline.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested
                && admissionDeadline.IsCancellationRequested)
        {
            // Queue saturation is an expected, bounded timeout. Return the
            // caller's existing "unavailable" signal instead of faulting.
            return null;
        }
    }

    /// <summary>
    /// Returns Coalesced, Enqueued, Overflow, Paused or Disposed. onDropped is called only for
    /// rejections and displacements, and always after the lock is released. A coalesced call never
    /// invokes it, and a replaced pending item's old callback is discarded.
    /// </summary>
    internal HybridEdgeBundleBackgroundRefreshQueueResult QueueForcedBackgroundRefresh(
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        Func<IDisposable, CancellationToken, Task> executeAsync,
        Action<HybridEdgeBundleBackgroundRefreshDropReason>? onDropped = null,
        string? workKind = null,
        bool retainRefreshAfterActive = false,
        bool prioritize = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(bundleType);
        ArgumentNullException.ThrowIfNull(executeAsync);

        HybridEdgeBundleBackgroundRefreshQueueResult result;
        // Drop notifications are gathered while the lock is held and invoked after it is released,
        // so no caller-supplied code runs while _gate is held.
        HybridEdgeBundleBackgroundRefreshDropReason? directDropReason = null;
        PendingForcedBackgroundRefresh? displaced = null;
        lock (_gate)
        {
            if (_disposed)
            {
                directDropReason = HybridEdgeBundleBackgroundRefreshDropReason.Disposed;
                result = HybridEdgeBundleBackgroundRefreshQueueResult.Disposed;
            }
            else if (_backgroundRefreshPaused)
            {
                directDropReason = HybridEdgeBundleBackgroundRefreshDropReason.Paused;
                result = HybridEdgeBundleBackgroundRefreshQueueResult.Paused;
            }
            else
            {
                // The binding is a hash of the request's device, token, principal, session and
                // targeting identities. It lets a refresh count as already running only when the
                // credentials match.
                var key = CreateBackgroundRefreshKey(request, bundleType, workKind);
                var binding = BackgroundRefreshBinding.Create(request);
                if (_pendingForcedBackgroundRefreshesByKey.TryGetValue(
                        key,
                        out var pendingNode))
                {
                    // Coalescing keeps the node and its queue position, takes the newest request
                    // and callbacks, and restarts the item's age window.
                    pendingNode.Value.Replace(request, executeAsync, onDropped, binding);
                    if (prioritize
                        && !ReferenceEquals(_pendingForcedBackgroundRefreshes.First, pendingNode))
                    {
                        _pendingForcedBackgroundRefreshes.Remove(pendingNode);
                        _pendingForcedBackgroundRefreshes.AddFirst(pendingNode);
                    }

                    // Wakes a waiting dispatcher so it re-reads the queue order and the reset
                    // expiry.
                    SignalCapacityChangedLocked();
                    return HybridEdgeBundleBackgroundRefreshQueueResult.Coalesced;
                }

                // A refresh with this key and identical binding is already running, so nothing is
                // queued. When the binding differs or retainRefreshAfterActive is set, a follow-up
                // is queued, and the dispatcher holds it back until the running one finishes.
                if (_activeForcedBackgroundRefreshes.TryGetValue(key, out var activeBinding)
                    && activeBinding == binding
                    && !retainRefreshAfterActive)
                {
                    return HybridEdgeBundleBackgroundRefreshQueueResult.Coalesced;
                }

                // Only a refresh without a work kind may evict a listed warmup. Work-kind items go
                // straight to the overflow check.
                if (_pendingForcedBackgroundRefreshes.Count
                        >= MaximumPendingForcedBackgroundRefreshes
                    && workKind is null)
                {
                    var displacedNode = FindNewestPendingWarmupLocked();
                    if (displacedNode is not null)
                    {
                        RemovePendingForcedBackgroundRefreshLocked(displacedNode);
                        displaced = displacedNode.Value;
                    }
                }

                // Still full when no warmup could be evicted, or when this item has a work kind.
                // The new item is rejected and its own onDropped gets QueueCapacityExceeded.
                if (_pendingForcedBackgroundRefreshes.Count
                    >= MaximumPendingForcedBackgroundRefreshes)
                {
                    directDropReason =
                        HybridEdgeBundleBackgroundRefreshDropReason.QueueCapacityExceeded;
                    result = HybridEdgeBundleBackgroundRefreshQueueResult.Overflow;
                }
                else
                {
                    var pending = new PendingForcedBackgroundRefresh(
                        key,
                        request,
                        bundleType,
                        executeAsync,
                        onDropped,
                        binding);
                    // prioritize places the item ahead of everything already waiting. The
                    // dispatcher scans from the front, so it is tried first.
                    var node = prioritize
                        ? _pendingForcedBackgroundRefreshes.AddFirst(pending)
                        : _pendingForcedBackgroundRefreshes.AddLast(pending);
                    _pendingForcedBackgroundRefreshesByKey.Add(key, node);
                    SignalCapacityChangedLocked();
                    // Starts a dispatcher only if none is running and the queue is not paused.
                    EnsureBackgroundRefreshDispatcherLocked();
                    result = HybridEdgeBundleBackgroundRefreshQueueResult.Enqueued;
                }
            }
        }

        // The evicted item's callback receives the same reason as a direct overflow.
        if (displaced is not null)
        {
            NotifyBackgroundRefreshDropped(
                displaced.OnDropped,
                HybridEdgeBundleBackgroundRefreshDropReason.QueueCapacityExceeded);
        }

        if (directDropReason is { } reason)
        {
            NotifyBackgroundRefreshDropped(onDropped, reason);
        }
        return result;
    }

    /// <summary>
    /// Walks from the tail, so the listed warmup nearest the back is chosen. One moved to the front
    /// by prioritize is evicted only if no other listed warmup sits behind it.
    /// </summary>
    private LinkedListNode<PendingForcedBackgroundRefresh>? FindNewestPendingWarmupLocked()
    {
        for (var node = _pendingForcedBackgroundRefreshes.Last; node is not null; node = node.Previous)
        {
            var workKind = node.Value.Key.WorkKind;
            if (workKind is not null && ReadTriggeredWarmupKinds.Contains(workKind))
            {
                return node;
            }
        }

        return null;
    }

    internal int PendingForcedBackgroundRefreshCount
    {
        get
        {
            lock (_gate)
            {
                return _pendingForcedBackgroundRefreshes.Count;
            }
        }
    }

    internal Task? BackgroundRefreshDispatcherTask
    {
        get
        {
            lock (_gate)
            {
                return _backgroundRefreshDispatcher;
            }
        }
    }

    /// <summary>
    /// Idempotent while a pause is in progress: a second call returns the first call's task. The
    /// returned task finishes once the current dispatcher and every running refresh have ended.
    /// Pending items are dropped with Paused, and new items are rejected until
    /// ResumeBackgroundRefreshes is called.
    /// </summary>
    internal Task PauseAndDrainBackgroundRefreshesAsync()
    {
        List<PendingForcedBackgroundRefresh>? expired = null;
        CancellationTokenSource? lifetimeToCancel = null;
        Task? dispatcherToDrain = null;
        Task activeRefreshesDrained = Task.CompletedTask;
        TaskCompletionSource<bool>? pauseCompletion = null;

        lock (_gate)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            if (_backgroundRefreshPauseDrainTask is { } existingPause)
            {
                return existingPause;
            }

            _backgroundRefreshPaused = true;
            lifetimeToCancel = _backgroundRefreshLifetime;
            dispatcherToDrain = _backgroundRefreshDispatcher;
            if (_activeForcedBackgroundRefreshes.Count > 0)
            {
                // Created only when work is running. RunForcedBackgroundRefreshAsync completes it
                // when the active count reaches zero. With nothing running, the drain waits only
                // on the dispatcher.
                activeRefreshesDrained = (_backgroundRefreshDrainedSignal ??=
                    new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
            if (_pendingForcedBackgroundRefreshes.Count > 0)
            {
                expired = [.. _pendingForcedBackgroundRefreshes];
                _pendingForcedBackgroundRefreshes.Clear();
                _pendingForcedBackgroundRefreshesByKey.Clear();
            }
            pauseCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _backgroundRefreshPauseDrainTask = pauseCompletion.Task;
            // Wakes a waiting dispatcher, which then sees the paused flag and exits.
            SignalCapacityChangedLocked();
        }

        // Cancellation runs outside the lock because it may run registered callbacks
        // synchronously. It reaches the dispatcher's wait and every in-flight refresh token.
        lifetimeToCancel.Cancel();
        if (expired is not null)
        {
            foreach (var pending in expired)
            {
                NotifyBackgroundRefreshDropped(
                    pending.OnDropped,
                    HybridEdgeBundleBackgroundRefreshDropReason.Paused);
            }
        }

        // Completion is observed in the background, and the caller gets the pause task directly.
        _ = CompleteBackgroundRefreshPauseDrainAsync(
            dispatcherToDrain,
            activeRefreshesDrained,
            pauseCompletion);
        return pauseCompletion.Task;
    }

    /// <summary>
    /// Does nothing if not paused. It throws unless the previous drain completed successfully and
    /// no dispatcher or refresh from that run is still alive. A faulted drain therefore leaves the
    /// queue paused.
    /// </summary>
    internal void ResumeBackgroundRefreshes()
    {
        CancellationTokenSource? oldLifetime = null;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_backgroundRefreshPaused)
            {
                return;
            }

            if (_backgroundRefreshPauseDrainTask?.IsCompletedSuccessfully != true)
            {
                throw new InvalidOperationException(
                    "The hybrid edge background refresh queue cannot resume before its previous Host run drains successfully.");
            }

            if (_activeForcedBackgroundRefreshes.Count > 0
                || _backgroundRefreshDispatcher is { IsCompleted: false })
            {
                throw new InvalidOperationException(
                    "The hybrid edge background refresh queue resumed before its prior detached work drained.");
            }

            oldLifetime = _backgroundRefreshLifetime;
            // The old source is replaced, not reset, because tokens already handed out stay
            // canceled. It is disposed after the lock is released, since nothing from the previous
            // run is still running.
            _backgroundRefreshLifetime = new CancellationTokenSource();
            _backgroundRefreshPaused = false;
            _backgroundRefreshPauseDrainTask = null;
            _backgroundRefreshDrainedSignal = null;
            EnsureBackgroundRefreshDispatcherLocked();
        }

        oldLifetime.Dispose();
    }

    /// <summary>
    /// Pause completion mirrors the drained tasks: success when both finish, and the first
    /// exception if either faults.
    /// </summary>
    private static async Task CompleteBackgroundRefreshPauseDrainAsync(
        Task? dispatcherToDrain,
        Task activeRefreshesDrained,
        TaskCompletionSource<bool> pauseCompletion)
    {
        try
        {
            if (dispatcherToDrain is not null)
            {
                await Task.WhenAll(dispatcherToDrain, activeRefreshesDrained)
                    .ConfigureAwait(false);
            }
            else
            {
                await activeRefreshesDrained.ConfigureAwait(false);
            }
            pauseCompletion.TrySetResult(true);
        }
        catch (Exception exception)
        {
            pauseCompletion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Callers hold _gate. The check on IsCompleted stops a second loop from starting while one is
    /// still running.
    /// </summary>
    private void EnsureBackgroundRefreshDispatcherLocked()
    {
        if (_disposed
            || _backgroundRefreshPaused
            || _pendingForcedBackgroundRefreshes.Count == 0
            || _backgroundRefreshDispatcher is { IsCompleted: false })
        {
            return;
        }

        // The token is read while the lock is held, tying this dispatcher to the current lifetime.
        // Task.Run keeps the loop's first pass off the caller's thread.
        var lifetimeToken = _backgroundRefreshLifetime.Token;
        _backgroundRefreshDispatcher = Task.Run(
            () => DispatchForcedBackgroundRefreshesAsync(lifetimeToken));
    }

    /// <summary>
    /// Each pass drops expired items, starts at most one refresh, and loops immediately. When
    /// nothing can start, it sleeps until capacity changes or the nearest expiry. It exits when the
    /// queue empties, when paused or disposed, or when its lifetime token cancels.
    /// </summary>
    private async Task DispatchForcedBackgroundRefreshesAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                List<PendingForcedBackgroundRefresh>? expired = null;
                Task? capacityChanged = null;
                TimeSpan capacityWait = default;
                BackgroundRefreshDispatch? dispatch;
                lock (_gate)
                {
                    if (_disposed || _backgroundRefreshPaused)
                    {
                        return;
                    }

                    dispatch = TryTakeForcedBackgroundRefreshLocked(ref expired, cancellationToken);
                    // Items remain but none could start, because of busy keys or no background
                    // slot. Sleep no longer than the first item's remaining age, so it can expire
                    // on time.
                    if (dispatch is null && _pendingForcedBackgroundRefreshes.Count > 0)
                    {
                        capacityChanged = (_capacitySignal ??=
                            new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                        capacityWait = GetNextForcedBackgroundRefreshExpiryLocked();
                    }
                }

                if (expired is not null)
                {
                    foreach (var pending in expired)
                    {
                        NotifyBackgroundRefreshDropped(
                            pending.OnDropped,
                            HybridEdgeBundleBackgroundRefreshDropReason.QueueWaitExpired);
                    }
                }

                if (dispatch is null)
                {
                    // The queue is empty. The finally block restarts a dispatcher if work arrived
                    // meanwhile.
                    if (capacityChanged is null)
                    {
                        return;
                    }

                    try
                    {
                        await capacityChanged.WaitAsync(capacityWait, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        // Re-evaluate expirations and any capacity released at the age boundary.
                    }
                    catch (OperationCanceledException)
                        when (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    continue;
                }

                // Detached, so the loop can start further refreshes while this one runs. Their
                // number is limited by background-producer slots, not by this loop.
                _ = RunForcedBackgroundRefreshAsync(dispatch);
            }
        }
        finally
        {
            // The field is cleared before calling Ensure. This task has not completed yet, so its
            // IsCompleted check would otherwise block the restart of items enqueued after the loop
            // decided to exit.
            lock (_gate)
            {
                _backgroundRefreshDispatcher = null;
                EnsureBackgroundRefreshDispatcherLocked();
            }
        }
    }

    /// <summary>
    /// Runs one dispatched item. The lease is disposed when executeAsync returns, but a producer
    /// task bound to it still holds the slot. Cancellation and failures are swallowed. The finally
    /// block always clears the active marker and wakes waiters.
    /// </summary>
    private async Task RunForcedBackgroundRefreshAsync(BackgroundRefreshDispatch dispatch)
    {
        try
        {
            using (dispatch.AdmissionLease)
            {
                dispatch.CancellationToken.ThrowIfCancellationRequested();
                await dispatch.Pending.ExecuteAsync(
                    dispatch.AdmissionLease,
                    dispatch.CancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (dispatch.CancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // This is best-effort lifecycle work, not a foreground repair path.
            return;
        }
        finally
        {
            lock (_gate)
            {
                // Removes the entry only while it still carries this dispatch's binding.
                if (_activeForcedBackgroundRefreshes.TryGetValue(
                        dispatch.Pending.Key,
                        out var activeBinding)
                    && activeBinding == dispatch.Pending.Binding)
                {
                    _activeForcedBackgroundRefreshes.Remove(dispatch.Pending.Key);
                }
                if (_activeForcedBackgroundRefreshes.Count == 0)
                {
                    _backgroundRefreshDrainedSignal?.TrySetResult(true);
                }
                // Items skipped because this key was busy, or because no slot was free, can now be
                // retried by the dispatcher.
                SignalCapacityChangedLocked();
            }
        }
    }

    /// <summary>
    /// Front-to-back scan that removes expired items into expired and skips keys already running.
    /// It starts the first item that gets a background-producer lease. Items with a work kind
    /// always use a private slot. Others use a lifecycle-owned flight key, so they may join an open
    /// lifecycle flight for the same scope and bundle type.
    /// </summary>
    private BackgroundRefreshDispatch? TryTakeForcedBackgroundRefreshLocked(
        ref List<PendingForcedBackgroundRefresh>? expired,
        CancellationToken cancellationToken)
    {
        var now = Environment.TickCount64;
        var current = _pendingForcedBackgroundRefreshes.First;
        while (current is not null)
        {
            var next = current.Next;
            var pending = current.Value;
            if (pending.IsExpired(now))
            {
                RemovePendingForcedBackgroundRefreshLocked(current);
                (expired ??= []).Add(pending);
                current = next;
                continue;
            }

            if (_activeForcedBackgroundRefreshes.ContainsKey(pending.Key))
            {
                current = next;
                continue;
            }

            var admissionLease = TryAcquireCoreLocked(
                pending.Key.WorkKind is null
                    ? CreateSharedFlightKey(
                        pending.Request,
                        pending.BundleType,
                        refreshRequested: true,
                        isLifecycleOwned: true)
                    : null,
                isBackgroundProducer: true);
            if (admissionLease is not null)
            {
                RemovePendingForcedBackgroundRefreshLocked(current);
                // A drained signal left over from an earlier idle period is already complete. It
                // is cleared, so a later pause waits on a fresh one instead of returning at once.
                if (_activeForcedBackgroundRefreshes.Count == 0)
                {
                    _backgroundRefreshDrainedSignal = null;
                }
                _activeForcedBackgroundRefreshes[pending.Key] = pending.Binding;
                return new BackgroundRefreshDispatch(
                    pending,
                    admissionLease,
                    cancellationToken);
            }

            current = next;
        }

        return null;
    }

    private void RemovePendingForcedBackgroundRefreshLocked(
        LinkedListNode<PendingForcedBackgroundRefresh> node)
    {
        _pendingForcedBackgroundRefreshes.Remove(node);
        _pendingForcedBackgroundRefreshesByKey.Remove(node.Value.Key);
    }

    /// <summary>
    /// Example: with a 30000 ms maximum age, items aged 12000 ms and 25000 ms give waits of 18000
    /// and 5000. The dispatcher sleeps 5000 ms. An empty queue yields the full maximum age.
    /// </summary>
    private TimeSpan GetNextForcedBackgroundRefreshExpiryLocked()
    {
        var now = Environment.TickCount64;
        var maximumAgeMilliseconds =
            (long)MaximumQueuedBackgroundRefreshAge.TotalMilliseconds;
        var nextWakeMilliseconds = maximumAgeMilliseconds;
        foreach (var pending in _pendingForcedBackgroundRefreshes)
        {
            var agedMilliseconds = Math.Max(
                0L,
                now - pending.EnqueuedAtTick);
            var remainingMilliseconds = Math.Max(
                0L,
                maximumAgeMilliseconds - agedMilliseconds);
            nextWakeMilliseconds = Math.Min(
                nextWakeMilliseconds,
                remainingMilliseconds);
        }
        return TimeSpan.FromMilliseconds(nextWakeMilliseconds);
    }

    /// <summary>
    /// Exceptions from the callback are swallowed, so one bad callback cannot stop other drop
    /// notifications or fail the operation that raised them.
    /// </summary>
    private static void NotifyBackgroundRefreshDropped(
        Action<HybridEdgeBundleBackgroundRefreshDropReason>? onDropped,
        HybridEdgeBundleBackgroundRefreshDropReason reason)
    {
        try
        {
            onDropped?.Invoke(reason);
        }
        catch
        {
            // A diagnostic callback must never change the read-triggered request.
        }
    }

    /// <summary>
    /// Clears the field before completing. Continuations run asynchronously, so waiters that retry
    /// later create a new signal rather than reuse a completed one.
    /// </summary>
    private void SignalCapacityChangedLocked()
    {
        var signal = _capacitySignal;
        _capacitySignal = null;
        signal?.TrySetResult(true);
    }

    /// <summary>
    /// Frees one slot and closes its shared flight. It throws if the counter is already zero, or if
    /// the flight entry is missing or owned by another lease.
    /// </summary>
    private void ReleaseLocked(AdmissionLease lease)
    {
        if (_activeGlobal <= 0)
        {
            throw new InvalidOperationException("The hybrid edge bundle admission state is corrupt.");
        }

        if (lease.SharedFlight is not null
            && (!_activeSharedFlights.TryGetValue(lease.SharedFlight, out var activeFlight)
                || !ReferenceEquals(activeFlight, lease)))
        {
            throw new InvalidOperationException(
                "The hybrid edge shared admission state is corrupt.");
        }

        if (lease.SharedFlight is not null)
        {
            _activeSharedFlights.Remove(lease.SharedFlight);
        }
        _activeGlobal--;
        SignalCapacityChangedLocked();
    }

    /// <summary>
    /// Every release path goes through here. The lease frees its slot once, and only after its last
    /// holder lets go.
    /// </summary>
    private void TryReleaseLocked(AdmissionLease lease)
    {
        if (!lease.TryMarkReleasedLocked())
        {
            return;
        }

        ReleaseLocked(lease);
    }

    /// <summary>
    /// A second call does nothing. Pending items are dropped with Disposed, running refreshes see
    /// their token canceled, and every later acquire returns null.
    /// </summary>
    public void Dispose()
    {
        List<PendingForcedBackgroundRefresh>? expired = null;
        var cancelLifetime = false;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _backgroundRefreshPaused = true;
            if (_pendingForcedBackgroundRefreshes.Count > 0)
            {
                expired = [.. _pendingForcedBackgroundRefreshes];
                _pendingForcedBackgroundRefreshes.Clear();
                _pendingForcedBackgroundRefreshesByKey.Clear();
            }
            cancelLifetime = true;
            SignalCapacityChangedLocked();
        }

        if (cancelLifetime)
        {
            _backgroundRefreshLifetime.Cancel();
        }
        if (expired is not null)
        {
            foreach (var pending in expired)
            {
                NotifyBackgroundRefreshDropped(
                    pending.OnDropped,
                    HybridEdgeBundleBackgroundRefreshDropReason.Disposed);
            }
        }
    }

    /// <summary>
    /// Accepts either lease type from this coordinator. A joiner's binding goes to the owning
    /// lease, so the shared slot stays held until that producer task ends. Leases from another
    /// coordinator are rejected.
    /// </summary>
    internal void BindToProducerCompletion(IDisposable admissionLease, Task producerCompletion)
    {
        ArgumentNullException.ThrowIfNull(admissionLease);
        ArgumentNullException.ThrowIfNull(producerCompletion);
        if ((admissionLease is AdmissionLease producerLease
                && ReferenceEquals(producerLease.Owner, this))
            || (admissionLease is SharedAdmissionLease subscriber
                && ReferenceEquals(subscriber.Owner, this)))
        {
            switch (admissionLease)
            {
                case AdmissionLease directLease:
                    directLease.BindToProducerCompletion(producerCompletion);
                    break;
                case SharedAdmissionLease sharedLease:
                    sharedLease.BindToProducerCompletion(producerCompletion);
                    break;
            }
            return;
        }

        throw new ArgumentException(
            "The admission lease belongs to another coordinator.",
            nameof(admissionLease));
    }

    /// <summary>
    /// The producer's outcome is only awaited here, so its exception cannot escape. The binding is
    /// removed afterwards and release is attempted, which frees the slot if the request and all
    /// joiners are already gone.
    /// </summary>
    private async Task ObserveProducerCompletionAsync(AdmissionLease lease, Task producerCompletion)
    {
        try
        {
            await producerCompletion.ConfigureAwait(false);
        }
        catch
        {
            // The original bundle task remains the only party that owns its failure semantics.
        }
        finally
        {
            lock (_gate)
            {
                lease.CompleteProducerLocked(producerCompletion);
                TryReleaseLocked(lease);
            }
        }
    }

    /// <summary>
    /// Slot-holding lease. It is released once, when the owning request is disposed, no joiners
    /// remain and no bound producer task is still running, whichever happens last.
    /// </summary>
    private sealed class AdmissionLease : IDisposable
    {
        /// <summary>
        /// Binding the same task twice adds it once and starts one observer, so one completion
        /// clears it.
        /// </summary>
        private readonly HashSet<Task> _producerCompletions = [];
        private bool _ownerRequestDisposed;
        private bool _released;
        private int _sharedSubscriberCount;

        public AdmissionLease(
            HybridEdgeBundleRequestAdmission owner,
            SharedBundleFlightKey? sharedFlight)
        {
            Owner = owner;
            SharedFlight = sharedFlight;
        }

        internal HybridEdgeBundleRequestAdmission Owner { get; }
        internal SharedBundleFlightKey? SharedFlight { get; }

        /// <summary>
        /// Binding after release would hold no slot, so it throws instead. The observer starts
        /// outside the lock.
        /// </summary>
        internal void BindToProducerCompletion(Task producerCompletion)
        {
            bool shouldObserveCompletion;
            lock (Owner._gate)
            {
                if (_released)
                {
                    throw new InvalidOperationException(
                        "The hybrid edge bundle admission lease was released before its producer was bound.");
                }
                shouldObserveCompletion = _producerCompletions.Add(producerCompletion);
            }

            if (shouldObserveCompletion)
            {
                _ = Owner.ObserveProducerCompletionAsync(this, producerCompletion);
            }
        }

        /// <summary>
        /// Reached only while the owner holds _gate during a join. Open flights are never in the
        /// released state, so the check guards direct misuse.
        /// </summary>
        internal void AddSharedSubscriber()
        {
            lock (Owner._gate)
            {
                if (_released)
                {
                    throw new InvalidOperationException(
                        "The hybrid edge shared admission marker was released before a subscriber joined.");
                }

                _sharedSubscriberCount++;
            }
        }

        /// <summary>
        /// Dropping the last joiner may complete the release, if the owner request and producers
        /// are already done.
        /// </summary>
        internal void RemoveSharedSubscriber()
        {
            lock (Owner._gate)
            {
                if (_sharedSubscriberCount <= 0)
                {
                    throw new InvalidOperationException(
                        "The hybrid edge shared admission subscriber state is corrupt.");
                }

                _sharedSubscriberCount--;
                Owner.TryReleaseLocked(this);
            }
        }

        internal void CompleteProducerLocked(Task producerCompletion)
        {
            if (!_producerCompletions.Remove(producerCompletion))
            {
                throw new InvalidOperationException(
                    "The hybrid edge bundle producer completion state is corrupt.");
            }
        }

        /// <summary>
        /// Returns true once, at the moment every holder is gone, and marks the lease so later
        /// calls return false.
        /// </summary>
        internal bool TryMarkReleasedLocked()
        {
            if (_released
                || !_ownerRequestDisposed
                || _sharedSubscriberCount != 0
                || _producerCompletions.Count != 0)
            {
                return false;
            }

            _released = true;
            return true;
        }

        /// <summary>
        /// Disposing twice is ignored. The slot may stay held after this, until joiners and bound
        /// producers finish.
        /// </summary>
        public void Dispose()
        {
            lock (Owner._gate)
            {
                if (_ownerRequestDisposed)
                {
                    return;
                }

                _ownerRequestDisposed = true;
                Owner.TryReleaseLocked(this);
            }
        }
    }

    // A non-owning joiner's only responsibility is to keep the shared marker
    // reachable.
    private sealed class SharedAdmissionLease : IDisposable
    {
        private readonly AdmissionLease _producerLease;
        private int _disposed;

        internal SharedAdmissionLease(AdmissionLease producerLease)
        {
            _producerLease = producerLease;
            _producerLease.AddSharedSubscriber();
        }

        internal HybridEdgeBundleRequestAdmission Owner => _producerLease.Owner;

        internal void BindToProducerCompletion(Task producerCompletion) =>
            _producerLease.BindToProducerCompletion(producerCompletion);

        public void Dispose()
        {
            // Interlocked makes concurrent or repeated disposal remove the subscriber exactly
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _producerLease.RemoveSharedSubscriber();
            }
        }
    }

    /// <summary>
    /// A queued unit of work. Key and BundleType are fixed, while the request, callbacks, binding
    /// and enqueue time are replaced each time a matching call is coalesced into it.
    /// </summary>
    private sealed class PendingForcedBackgroundRefresh
    {
        private long _enqueuedAtTick;

        public PendingForcedBackgroundRefresh(
            BackgroundRefreshKey key,
            HybridEdgeBundleAcquisitionRequest request,
            string bundleType,
            Func<IDisposable, CancellationToken, Task> executeAsync,
            Action<HybridEdgeBundleBackgroundRefreshDropReason>? onDropped,
            BackgroundRefreshBinding binding)
        {
            _enqueuedAtTick = Environment.TickCount64;
            Key = key;
            Request = request;
            BundleType = bundleType;
            ExecuteAsync = executeAsync;
            OnDropped = onDropped;
            Binding = binding;
        }

        internal BackgroundRefreshKey Key { get; }
        internal HybridEdgeBundleAcquisitionRequest Request { get; private set; }
        internal string BundleType { get; }
        internal Func<IDisposable, CancellationToken, Task> ExecuteAsync { get; private set; }
        internal Action<HybridEdgeBundleBackgroundRefreshDropReason>? OnDropped { get; private set; }
        internal BackgroundRefreshBinding Binding { get; private set; }
        internal long EnqueuedAtTick => _enqueuedAtTick;

        internal void Replace(
            HybridEdgeBundleAcquisitionRequest request,
            Func<IDisposable, CancellationToken, Task> executeAsync,
            Action<HybridEdgeBundleBackgroundRefreshDropReason>? onDropped,
            BackgroundRefreshBinding binding)
        {
            Request = request;
            ExecuteAsync = executeAsync;
            OnDropped = onDropped;
            Binding = binding;
            _enqueuedAtTick = Environment.TickCount64;
        }

        /// <summary>
        /// Measured in Environment.TickCount64 milliseconds. Reaching exactly the maximum age
        /// counts as expired.
        /// </summary>
        internal bool IsExpired(long currentTick) =>
            currentTick - _enqueuedAtTick >= (long)MaximumQueuedBackgroundRefreshAge.TotalMilliseconds;
    }

    /// <summary>
    /// Everything one detached run needs: the pending item, the slot it holds and the lifetime
    /// token in force when it was taken.
    /// </summary>
    private sealed record BackgroundRefreshDispatch(
        PendingForcedBackgroundRefresh Pending,
        IDisposable AdmissionLease,
        CancellationToken CancellationToken);

    /// <summary>
    /// Coalescing identity for queued refreshes. ExactDeviceId is filled only for work kinds and
    /// exact-device bundles.
    /// </summary>
    private sealed record BackgroundRefreshKey(
        ScopeKey Scope,
        string BundleType,
        string? ExactDeviceId,
        string? WorkKind);

    /// <summary>
    /// Record equality compares all six hashes, so a running refresh covers a new request only when
    /// every identity matches.
    /// </summary>
    private sealed record BackgroundRefreshBinding(
        string LocalDeviceSha256,
        string DeviceTokenSha256,
        string PrincipalLeaseSha256,
        string ManagedLanSessionSha256,
        string ShiftReadAuthorizationSha256,
        string TargetedOrderIdentity)
    {
        internal static BackgroundRefreshBinding Create(
            HybridEdgeBundleAcquisitionRequest request) =>
            new(
                ComputeBinding(request.LocalDeviceId),
                ComputeBinding(request.DeviceToken),
                ComputeBinding(request.PrincipalLease),
                ComputeBinding(request.ManagedLanSessionId?.ToString("D") ?? string.Empty),
                request.ShiftReadAuthorization?.AuthorizationIdSha256
                    ?? string.Empty,
                request.PosFloorV3TargetedOrder?.RefreshFlightIdentity
                    ?? string.Empty);

        /// <summary>
        /// Returns lowercase hex of the SHA-256 of the UTF-8 text. The byte buffer is zeroed
        /// afterwards, so the raw credential bytes do not stay in that array.
        /// </summary>
        private static string ComputeBinding(string value)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            try
            {
                return Convert.ToHexStringLower(
                    System.Security.Cryptography.SHA256.HashData(bytes));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    private sealed record ScopeKey(
        long BusinessId,
        long? BranchId,
        string UserScopeSha256,
        int RoleVersion);

    /// <summary>
    /// Flights with different refresh flags or lifecycle ownership never share a slot, even when
    /// scope and bundle type match.
    /// </summary>
    private sealed record SharedBundleFlightKey(
        ScopeKey Scope,
        string BundleType,
        bool RefreshRequested,
        bool IsLifecycleOwned);
}
