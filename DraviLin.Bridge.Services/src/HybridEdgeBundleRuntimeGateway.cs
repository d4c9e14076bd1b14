/*
 * Wraps a hybrid edge runtime that the factory builds on demand and forwards every acquisition
 * call to the current runtime generation under a counted lease. Each public method calls
 * EnterAcquisition, which checks the feature gate under _gate, reuses or builds the current
 * generation and counts the call, then forwards it and releases the lease in ExitAcquisition. A
 * generation that is retired leaves the current slot and joins _retiringGenerations, and its
 * Retire call runs outside the lock. Once no calls still use it, a background task drains and
 * disposes its activation exactly once. Dispose and StopAndDrainAsync both mark the gateway
 * disposed and retire the current generation. StopAndDrainAsync then waits for every retiring
 * generation and reports any failures it collected.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bridge-owned stable acquisition gateway for the mutable hybrid edge runtime.
///
/// The gateway lets Bridge services resolve it before edge-bundle feature state is loaded.
/// The feature gate decides whether the wrapped runtime is built.
/// When an already-built wrapped runtime becomes unavailable, the current generation is retired, then disposed on a
/// background lease watcher. An old acquisition keeps its captured activation until its own call completes.
/// </summary>
internal sealed class HybridEdgeBundleRuntimeGateway
    : IHybridEdgeBundlePinnedAcquisition,
      IHybridEdgeBundleRefreshAcquisition,
      ILocalNodeEdgeBundleAcquisition,
      IDisposable
{
    /// <summary>
    /// Builds a new activation whenever an enabled acquisition finds no current generation; it is
    /// called only inside EnterAcquisition while _gate is held.
    /// </summary>
    private IHybridEdgeBundleRuntimeFactory _factory;
    /// <summary>
    /// Queried under _gate before each lease and again right after a factory build; a false result
    /// or a thrown exception retires the current generation.
    /// </summary>
    private IHybridEdgeBundleRuntimeFeatureGate _featureGate;
    /// <summary>
    /// Optional hook that StopAndDrainFromStopRequestAsync awaits before it retires the generation
    /// StopAndDrainAsync claimed; null skips the wait.
    /// </summary>
    private Func<Task>? _stopRetirementDispatchGate;
    /// <summary>
    /// Cap on failures kept in _retirementFailures: with eight held, the oldest is dropped before
    /// the next is added, so a ninth failure leaves failures two through nine.
    /// </summary>
    private const int MaximumRetirementFailures = 8;

    /// <summary>
    /// Acquires authenticated bytes using the best available pinned strategy.
    /// </summary>
    public async Task<HybridEdgeBundleAcquisitionResult> ImportPinnedAsync(
        string bundleType,
        string expectedGenerationId,
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleResponseBody responseBody,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the lease is taken, so a cancelled call never builds or
        // counts against a runtime generation.
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        // A null acquisition also fails this pattern test, so unavailable leases and runtimes
        // without pinned support share this branch.
        if (runtimeLease.Acquisition is not IHybridEdgeBundlePinnedAcquisition pinnedAcquisition)
        {
            // A non-null generation means EnterAcquisition counted this call, and the try/finally
            // below is skipped, so the lease is released here; otherwise the count could never
            // reach zero and the generation would never be disposed.
            if (runtimeLease.Generation is not null)
            {
                ExitAcquisition(runtimeLease.Generation);
            }
            // A ready runtime without pinned support reports its own reason, while an unavailable
            // lease passes on the reason from EnterAcquisition, such as
            // edge_bundle_feature_disabled.
            return HybridEdgeBundleAcquisitionResult.Unavailable(
                runtimeLease.Generation is not null
                    ? "edge_bundle_pinned_import_unavailable"
                    : runtimeLease.UnavailableReason);
        }

        try
        {
            // The lease is held across the await, so a generation retired meanwhile keeps its
            // activation alive until this call completes.
            return await pinnedAcquisition
                .ImportPinnedAsync(bundleType, expectedGenerationId, request, responseBody, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Reached only with a ready lease, whose generation is set; releasing in finally keeps
            // the count right when the call throws or is cancelled.
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// Forces a bounded refresh through the current wrapped runtime when it is available.
    /// </summary>
    public async Task<HybridEdgeBundleAcquisitionResult> RefreshAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        // Same lease handling as ImportPinnedAsync, checked against the refresh interface instead
        // of the pinned one.
        if (runtimeLease.Acquisition is not IHybridEdgeBundleRefreshAcquisition refreshAcquisition)
        {
            if (runtimeLease.Generation is not null)
            {
                ExitAcquisition(runtimeLease.Generation);
            }
            return HybridEdgeBundleAcquisitionResult.Unavailable(
                runtimeLease.Generation is not null
                    ? "edge_bundle_refresh_unavailable"
                    : runtimeLease.UnavailableReason);
        }

        try
        {
            return await refreshAcquisition
                .RefreshAsync(bundleType, request, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// Overload that passes producerFlightObserver to the wrapped runtime; the null check comes
    /// before EnterAcquisition so a bad argument leaves no counted lease.
    /// </summary>
    public async Task<HybridEdgeBundleAcquisitionResult> RefreshAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task> producerFlightObserver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(producerFlightObserver);
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var acquisition = runtimeLease.Acquisition;
        // Only runtimes implementing the refresh interface get the call; otherwise a held lease is
        // released and edge_bundle_refresh_unavailable is returned.
        if (acquisition is null || acquisition is not IHybridEdgeBundleRefreshAcquisition)
        {
            if (runtimeLease.Generation is not null)
            {
                ExitAcquisition(runtimeLease.Generation);
            }
            return HybridEdgeBundleAcquisitionResult.Unavailable(
                runtimeLease.Generation is not null
                    ? "edge_bundle_refresh_unavailable"
                    : runtimeLease.UnavailableReason);
        }

        try
        {
            return await acquisition
                .RefreshAsync(bundleType, request, producerFlightObserver, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// Forwards to the wrapped runtime's RefreshDetachedAsync under the same lease rules as the
    /// observer overload of RefreshAsync.
    /// </summary>
    public async Task<HybridEdgeBundleAcquisitionResult> RefreshDetachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task> producerFlightObserver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(producerFlightObserver);
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var acquisition = runtimeLease.Acquisition;
        if (acquisition is null || acquisition is not IHybridEdgeBundleRefreshAcquisition)
        {
            if (runtimeLease.Generation is not null)
            {
                ExitAcquisition(runtimeLease.Generation);
            }
            return HybridEdgeBundleAcquisitionResult.Unavailable(
                runtimeLease.Generation is not null
                    ? "edge_bundle_refresh_unavailable"
                    : runtimeLease.UnavailableReason);
        }

        try
        {
            return await acquisition
                .RefreshDetachedAsync(bundleType, request, producerFlightObserver, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// Only stores dependencies and creates the lock, the retiring set and the failure list; no
    /// factory or feature-gate call happens until the first acquisition.
    /// </summary>
    public HybridEdgeBundleRuntimeGateway(
        IHybridEdgeBundleRuntimeFactory factory,
        IHybridEdgeBundleRuntimeFeatureGate featureGate,
        ILogger<HybridEdgeBundleRuntimeGateway>? logger = null,
        Func<Task>? stopRetirementDispatchGate = null)
    {
        _factory = factory;
        _featureGate = featureGate;
        _stopRetirementDispatchGate = stopRetirementDispatchGate;
        _gate = new object();
        _retiringGenerations = new HashSet<RuntimeGeneration>();
        _retirementFailures = new List<Exception>();
        // A missing logger falls back to NullLogger, so LogRetirementFailureSafely can always call
        // _logger.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<HybridEdgeBundleRuntimeGateway>.Instance;
    }

    /// <summary>
    /// Gets authenticated bytes from edge cache only.
    /// Missing client acquisition means there is no wrapped runtime yet or it is disabled/nil, so the gateway returns empty.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, HybridEdgeBundleAcquisitionResult>> AcquireCachedPaymentPairAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        // With no runtime, an empty dictionary is returned rather than an unavailable result, so
        // callers see no cached entries instead of an error reason.
        if (wrapped is null)
        {
            return new Dictionary<string, HybridEdgeBundleAcquisitionResult>();
        }
        try
        {
            return await wrapped.AcquireCachedPaymentPairAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// Synchronous read under the same lease pattern; with no runtime the state is reported as
    /// Unknown.
    /// </summary>
    public HybridEdgeCloudRefreshKeyState ReadCloudRefreshKeyState(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
    {
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeCloudRefreshKeyState.Unknown;
        }

        try
        {
            return wrapped.ReadCloudRefreshKeyState(bundleType, request);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <inheritdoc />
    public string? ReadForcedRefreshFailureReason(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
    {
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            // Null here means no runtime was available; callers cannot tell it apart from a
            // runtime that reports no failure reason.
            return null;
        }

        try
        {
            return wrapped.ReadForcedRefreshFailureReason(bundleType, request);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <inheritdoc />
    public async Task<HybridEdgeBundleAcquisitionResult> ReadLocalPaymentPolicyAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            // No interface check is needed because ILocalNodeEdgeBundleAcquisition itself declares
            // this method, so only a null acquisition makes the call unavailable.
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }

        try
        {
            return await wrapped.ReadLocalPaymentPolicyAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <inheritdoc />
    public async Task<HybridEdgeBundleAcquisitionResult> ReadLocalCurrentCashSeedAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }

        try
        {
            // authenticatedLease is a device lease passed through unchanged; it is separate from
            // the gateway's runtime lease.
            return await wrapped
                .ReadLocalCurrentCashSeedAsync(authenticatedLease, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// Acquires authenticated bytes using each bundle type's bundle contract and trust policy.
    /// Missing client acquisition means the gateway has no active wrapped runtime, so the gateway reports unavailable.
    /// </summary>
    public async Task<HybridEdgeBundleAcquisitionResult> AcquireAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            return await wrapped.AcquireAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// This overload forwards straight to ILocalNodeEdgeBundleAcquisition, so unlike the refresh
    /// overloads only a null acquisition returns unavailable.
    /// </summary>
    public async Task<HybridEdgeBundleAcquisitionResult> AcquireAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task> producerFlightObserver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(producerFlightObserver);
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var acquisition = runtimeLease.Acquisition;
        if (acquisition is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }

        try
        {
            return await acquisition
                .AcquireAsync(bundleType, request, producerFlightObserver, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// Same lease rules as the observer overload of AcquireAsync, forwarding to the wrapped
    /// runtime's detached variant.
    /// </summary>
    public async Task<HybridEdgeBundleAcquisitionResult> AcquireDetachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task> producerFlightObserver,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(producerFlightObserver);
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var acquisition = runtimeLease.Acquisition;
        if (acquisition is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }

        try
        {
            return await acquisition
                .AcquireDetachedAsync(bundleType, request, producerFlightObserver, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<IReadOnlySet<string>?> ReadHeldReadScopesAsync(
        long businessId,
        IReadOnlyCollection<string> bundleTypes,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var acquisition = runtimeLease.Acquisition;
        if (acquisition is null)
        {
            // Null means no runtime could answer; any set, empty or not, comes from the wrapped
            // runtime.
            return null;
        }

        try
        {
            return await acquisition
                .ReadHeldReadScopesAsync(businessId, bundleTypes, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<HybridEdgeBundleAcquisitionResult> AcquireCachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            // Each cached-read method below follows the same shape: check cancellation, take a
            // lease, report the lease reason when there is no runtime, and release in finally.
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            return await wrapped.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<HybridEdgeBundleAcquisitionResult> AcquireCachedNodePrintSettingsAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            return await wrapped
                .AcquireCachedNodePrintSettingsAsync(bundleType, request, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<HybridEdgeBundleAcquisitionResult> AcquireCachedOrHydrateSiblingManifestAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            return await wrapped
                .AcquireCachedOrHydrateSiblingManifestAsync(bundleType, request, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<HybridEdgeBundleAcquisitionResult> AcquireCachedAfterInFlightAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            return await wrapped.AcquireCachedAfterInFlightAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<HybridEdgeBundleAcquisitionResult> AcquireCatalogSnapshotAsync(
        string expectedGenerationId,
        string expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            // The expected generation id and payload hash pass through unchanged; any comparison
            // against them happens in the wrapped runtime.
            return await wrapped
                .AcquireCatalogSnapshotAsync(expectedGenerationId, expectedPayloadSha256, request, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<HybridEdgeBundleAcquisitionResult> AcquireCachedPayloadAsync(
        string bundleType,
        string expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            return await wrapped
                .AcquireCachedPayloadAsync(bundleType, expectedPayloadSha256, request, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<HybridEdgeBundleAcquisitionResult> AcquirePinnedAsync(
        string bundleType,
        string expectedGenerationId,
        string expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            return await wrapped
                .AcquirePinnedAsync(bundleType, expectedGenerationId, expectedPayloadSha256, request, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    public async Task<HybridEdgeBundleAcquisitionResult> AcquirePosBootstrapAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var runtimeLease = EnterAcquisition();
        var wrapped = runtimeLease.Acquisition;
        if (wrapped is null)
        {
            return HybridEdgeBundleAcquisitionResult.Unavailable(runtimeLease.UnavailableReason);
        }
        try
        {
            // Bootstrap reads get no special handling here; they share the same generation lease
            // as every other acquisition.
            return await wrapped.AcquirePosBootstrapAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ExitAcquisition(runtimeLease.Generation!);
        }
    }

    /// <summary>
    /// Marks the gateway disposed and retires the current generation without waiting; calls still
    /// inside a lease finish, and the background task disposes the activation once the last one
    /// exits.
    /// </summary>
    public void Dispose()
    {
        RuntimeGeneration? retirement = null;
        lock (_gate)
        {
            // A second Dispose returns here, so the current generation is retired at most once by
            // disposal.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            retirement = RetireCurrentGenerationLocked();
        }

        if (retirement is not null)
        {
            // Retire runs outside _gate; BeginRetirement takes the lock only around its flag
            // updates.
            BeginRetirement(retirement);
        }
    }

    /// <summary>
    /// All callers share one stop task; the token only bounds how long this caller waits, through
    /// WaitAsync, and never cancels the stop. After Dispose, retirement stays null but the drain
    /// still waits for the generation Dispose retired.
    /// </summary>
    internal Task StopAndDrainAsync(CancellationToken cancellationToken = default)
    {
        Task sharedStop;
        lock (_gate)
        {
            if (_stopAndDrainTask is null)
            {
                // A second Stop receives the original task instead of racing
                // the claim of the current runtime generation.
                RuntimeGeneration? retirement = null;
                if (!_disposed)
                {
                    _disposed = true;
                    retirement = RetireCurrentGenerationLocked();
                }

                // Task.Run moves the dispatch gate, Retire and the drain off the caller's thread,
                // so none of them run while _gate is held.
                _stopAndDrainTask = Task.Run(
                    () => StopAndDrainFromStopRequestAsync(retirement));
                ObserveSharedStopFailure(_stopAndDrainTask);
            }

            sharedStop = _stopAndDrainTask;
        }

        // A token that can never be cancelled needs no WaitAsync wrapper, so the shared task is
        // returned as is.
        if (!cancellationToken.CanBeCanceled)
        {
            return sharedStop;
        }

        return sharedStop.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// BeginRetirement sits in finally so the claimed generation is retired even if the dispatch
    /// gate throws; that exception then skips the drain and faults the shared stop task.
    /// </summary>
    private async Task StopAndDrainFromStopRequestAsync(RuntimeGeneration? retirement)
    {
        try
        {
            if (_stopRetirementDispatchGate is not null)
            {
                await _stopRetirementDispatchGate().ConfigureAwait(false);
            }
        }
        finally
        {
            if (retirement is not null)
            {
                BeginRetirement(retirement);
            }
        }

        await StopAndDrainCoreAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Reading Exception on a faulted task marks it observed, so a stop nobody awaits does not
    /// raise TaskScheduler.UnobservedTaskException.
    /// </summary>
    private static void ObserveSharedStopFailure(Task sharedStop)
    {
        _ = sharedStop.ContinueWith(
            static completed => _ = completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Loops until no generation is retiring, taking a fresh snapshot after each wait. Failures are
    /// taken and cleared only once the set is empty. Example: two generations fail to dispose;
    /// after both complete, the next pass sees an empty set and throws an AggregateException
    /// holding two InvalidOperationExceptions.
    /// </summary>
    private async Task StopAndDrainCoreAsync()
    {
        while (true)
        {
            Task[] completions;
            Exception[] failures;
            lock (_gate)
            {
                completions = _retiringGenerations
                    .Select(static generation => generation.RetirementCompletion.Task)
                    .ToArray();
                if (completions.Length == 0)
                {
                    failures = _retirementFailures.ToArray();
                    _retirementFailures.Clear();
                }
                else
                {
                    failures = Array.Empty<Exception>();
                }
            }

            if (completions.Length == 0)
            {
                if (failures.Length > 0)
                {
                    throw new AggregateException(
                        "One or more hybrid edge runtime generations failed to retire cleanly.",
                        failures);
                }

                return;
            }

            // RetirementCompletion tasks are always completed with a result, never faulted, so
            // WhenAll returns normally and failures surface only through _retirementFailures.
            await Task.WhenAll(completions).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Under _gate, decides the lease and queues generations to retire; their Retire calls run only
    /// after the lock is released, both on normal return and when an exception is thrown.
    /// </summary>
    private RuntimeAcquisitionLease EnterAcquisition()
    {
        var pendingRetirements = new List<RuntimeGeneration>(capacity: 2);
        try
        {
            RuntimeAcquisitionLease acquisitionLease;
            lock (_gate)
            {
                // Once Dispose or StopAndDrainAsync has run, every new call throws here before
                // touching the feature gate or the factory.
                ObjectDisposedException.ThrowIf(_disposed, this);
                bool readsEnabled;
                try
                {
                    readsEnabled = _featureGate.IsEdgeCacheReadsEnabled();
                }
                catch
                {
                    // A feature gate that throws still retires the current generation before the
                    // exception is rethrown, so an unreadable setting leaves no runtime running.
                    AddPendingRetirement(pendingRetirements, RetireCurrentGenerationLocked());
                    throw;
                }

                if (!readsEnabled)
                {
                    // A disabled flag must never keep a constructed runtime warm.
                    // Retire the current generation immediately; its existing callers may finish.
                    AddPendingRetirement(pendingRetirements, RetireCurrentGenerationLocked());
                    acquisitionLease = RuntimeAcquisitionLease.Unavailable("edge_bundle_feature_disabled");
                }
                else if (_currentGeneration is { } currentGeneration)
                {
                    // Reusing the current generation only raises its count; the matching
                    // ExitAcquisition must follow on every path the caller takes.
                    currentGeneration.ActiveAcquisitions++;
                    acquisitionLease = RuntimeAcquisitionLease.Ready(currentGeneration);
                }
                else
                {
                    // The factory runs while _gate is held, so concurrent first callers wait and
                    // only one activation becomes current.
                    var activation = _factory.Create();
                    bool stillEnabled;
                    try
                    {
                        stillEnabled = _featureGate.IsEdgeCacheReadsEnabled();
                    }
                    catch
                    {
                        // An activation already built when the second gate check throws is tracked
                        // as retired, so it is still drained and disposed.
                        pendingRetirements.Add(TrackRetiredActivationLocked(activation));
                        throw;
                    }

                    // The new runtime must not stay alive if the setting went off while it was being created.
                    if (!stillEnabled)
                    {
                        pendingRetirements.Add(TrackRetiredActivationLocked(activation));
                        acquisitionLease = RuntimeAcquisitionLease.Unavailable("edge_bundle_feature_disabled");
                    }
                    else if (activation.Acquisition is null)
                    {
                        // Do not retain a runtime without an acquisition. The next acquisition re-checks.
                        pendingRetirements.Add(TrackRetiredActivationLocked(activation));
                        // The reason comes from the activation; _currentGeneration stays null, so
                        // the next call builds again.
                        acquisitionLease = RuntimeAcquisitionLease.Unavailable(activation.UnavailableReason);
                    }
                    else
                    {
                        // The creating call holds the first lease, so the count starts at one
                        // rather than zero.
                        var generation = new RuntimeGeneration(activation) { ActiveAcquisitions = 1 };
                        _currentGeneration = generation;
                        acquisitionLease = RuntimeAcquisitionLease.Ready(generation);
                    }
                }
            }

            // Each branch above queues at most one generation, and Retire runs for it here,
            // outside the lock.
            RetireAll(pendingRetirements);
            return acquisitionLease;
        }
        catch
        {
            // On any exception, including one from the factory or the feature gate, queued
            // generations still retire before the exception propagates.
            RetireAll(pendingRetirements);
            throw;
        }
    }

    /// <summary>
    /// Decrements under _gate; a retired generation reaching zero here is the point where the last
    /// old caller lets disposal go ahead.
    /// </summary>
    private void ExitAcquisition(RuntimeGeneration generation)
    {
        var scheduleDisposal = false;
        lock (_gate)
        {
            generation.ActiveAcquisitions--;
            if (generation.ActiveAcquisitions < 0)
            {
                // A count below zero means an exit without a matching enter; throwing stops
                // disposal from being scheduled on a corrupt count.
                throw new InvalidOperationException("The hybrid edge runtime acquisition count is corrupt.");
            }

            if (generation.IsRetired && generation.ActiveAcquisitions == 0)
            {
                scheduleDisposal = true;
            }
        }

        if (scheduleDisposal)
        {
            TryScheduleDisposal(generation);
        }
    }

    /// <summary>
    /// Requires _gate to be held. Detaches the current generation so the next acquisition builds a
    /// fresh one, while leases already handed out keep their reference and count. Returns null when
    /// nothing is current; callers skip that case.
    /// </summary>
    private RuntimeGeneration? RetireCurrentGenerationLocked()
    {
        var generation = _currentGeneration;
        if (generation is null)
        {
            return null;
        }

        _currentGeneration = null;
        generation.IsRetired = true;
        _retiringGenerations.Add(generation);
        return generation;
    }

    private RuntimeGeneration TrackRetiredActivationLocked(HybridEdgeBundleRuntimeActivation activation)
    {
        // Wraps an activation that was never made current and has zero acquisitions, so disposal
        // can be scheduled as soon as its Retire attempt completes.
        var generation = new RuntimeGeneration(activation) { IsRetired = true };
        _retiringGenerations.Add(generation);
        return generation;
    }

    private static void AddPendingRetirement(ICollection<RuntimeGeneration> pendingRetirements, RuntimeGeneration? generation)
    {
        if (generation is not null)
        {
            pendingRetirements.Add(generation);
        }
    }

    /// <summary>
    /// Starts one synchronous request-stop per generation, then drains the exact
    /// activation captured with that generation. Old acquisitions keep their
    /// client/service objects alive until they exit; the background watcher then
    /// disposes the activation exactly once.
    /// </summary>
    private void RetireAll(IEnumerable<RuntimeGeneration> generations)
    {
        // Runs in list order; each BeginRetirement call finishes its synchronous Retire before the
        // next one starts.
        foreach (var generation in generations)
        {
            BeginRetirement(generation);
        }
    }

    private void BeginRetirement(RuntimeGeneration generation)
    {
        lock (_gate)
        {
            // RetirementAttemptStarted makes Retire run at most once per generation, even if this
            // method is reached for it more than once.
            if (generation.RetirementAttemptStarted)
            {
                return;
            }

            generation.RetirementAttemptStarted = true;
        }

        var failed = false;
        try
        {
            // A true result from Retire counts as failure, and so does any exception;
            // RetirementFailed is OR-ed, so a recorded failure is never cleared.
            failed = generation.Activation.Retire();
        }
        catch
        {
            failed = true;
        }
        finally
        {
            lock (_gate)
            {
                generation.RetirementFailed |= failed;
                generation.RetirementAttemptCompleted = true;
            }

            // Called once the attempt completes, so a generation with no active leases goes
            // straight to disposal; if leases remain, the last ExitAcquisition schedules it
            // instead.
            TryScheduleDisposal(generation);
        }
    }

    /// <summary>
    /// Both ExitAcquisition and BeginRetirement call this, and DisposalScheduled lets only the
    /// first caller that finds every condition true start the drain. Example: a generation retired
    /// with one active call finishes Retire, sees a count of one and returns; when that call exits,
    /// the count is zero and disposal starts.
    /// </summary>
    private void TryScheduleDisposal(RuntimeGeneration generation)
    {
        lock (_gate)
        {
            if (!(generation.IsRetired
                && generation.RetirementAttemptCompleted
                && generation.ActiveAcquisitions == 0
                && !generation.DisposalScheduled))
            {
                return;
            }

            generation.DisposalScheduled = true;
        }

        // Not awaited: DrainAndDisposeAsync catches its own drain and dispose exceptions and
        // reports through RetirementCompletion and _retirementFailures.
        _ = DrainAndDisposeAsync(generation);
    }

    /// <summary>
    /// Dispose always runs after the drain, even when the drain throws; a failure from Retire,
    /// drain or dispose becomes one InvalidOperationException.
    /// </summary>
    private async Task DrainAndDisposeAsync(RuntimeGeneration generation)
    {
        var failed = generation.RetirementFailed;
        try
        {
            await generation.Activation.DrainAsync().ConfigureAwait(false);
        }
        catch
        {
            failed = true;
        }
        finally
        {
            try
            {
                generation.Activation.Dispose();
            }
            catch
            {
                failed = true;
            }
            finally
            {
                var failure = failed
                    ? new InvalidOperationException("hybrid_edge_runtime_retirement_failed")
                    : null;
                lock (_gate)
                {
                    // Removing the generation before TrySetResult means a drain pass woken by this
                    // completion no longer finds it in the set.
                    _retiringGenerations.Remove(generation);
                    if (failure is not null)
                    {
                        if (_retirementFailures.Count >= MaximumRetirementFailures)
                        {
                            _retirementFailures.RemoveAt(0);
                        }

                        _retirementFailures.Add(failure);
                    }
                }

                if (failure is not null)
                {
                    LogRetirementFailureSafely();
                }

                // Set last, after the failure is recorded and logged, so a waiting stop sees the
                // failure already in _retirementFailures.
                generation.RetirementCompletion.TrySetResult(failure);
            }
        }
    }

    /// <summary>
    /// Logs a fixed message with no exception or runtime details.
    /// </summary>
    private void LogRetirementFailureSafely()
    {
        try
        {
            _logger.LogError("Hybrid edge runtime generation retirement failed safely.");
        }
        catch
        {
            // Logging must never convert retirement cleanup into a process fault.
        }
    }

    /// <summary>
    /// Fixed text, so printing or logging the gateway never exposes runtime state.
    /// </summary>
    public override string ToString() => "HybridEdgeBundleRuntimeGateway { Runtime = [PROTECTED] }";

    /// <summary>
    /// Per-activation bookkeeping, with its count and flags changed under _gate. The retirement
    /// flags move in order: attempt started, attempt completed, then disposal scheduled.
    /// </summary>
    private sealed class RuntimeGeneration
    {
        public RuntimeGeneration(HybridEdgeBundleRuntimeActivation activation)
        {
            Activation = activation;
            // RunContinuationsAsynchronously keeps code awaiting RetirementCompletion from running
            // inline inside DrainAndDisposeAsync when the result is set.
            RetirementCompletion = new TaskCompletionSource<Exception?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal HybridEdgeBundleRuntimeActivation Activation { get; }
        internal int ActiveAcquisitions { get; set; }
        internal bool IsRetired { get; set; }
        internal bool DisposalScheduled { get; set; }
        internal bool RetirementAttemptStarted { get; set; }
        internal bool RetirementAttemptCompleted { get; set; }
        internal bool RetirementFailed { get; set; }
        internal TaskCompletionSource<Exception?> RetirementCompletion { get; }
    }

    /// <summary>
    /// A ready lease has a generation and an empty reason; an unavailable lease has neither a
    /// generation nor an acquisition and carries only the reason.
    /// </summary>
    private sealed record RuntimeAcquisitionLease(
        RuntimeGeneration? Generation,
        ILocalNodeEdgeBundleAcquisition? Acquisition,
        string UnavailableReason)
    {
        internal static RuntimeAcquisitionLease Ready(RuntimeGeneration generation)
            => new(generation, generation.Activation.Acquisition, string.Empty);

        internal static RuntimeAcquisitionLease Unavailable(string reason)
            => new(null, null, reason);
    }

    /// <summary>
    /// Single lock guarding generation state, the retiring set, the failure list, the stop task and
    /// the disposed flag.
    /// </summary>
    private readonly object _gate;
    /// <summary>
    /// Holds every retired generation until its disposal finishes; StopAndDrainCoreAsync waits on
    /// the completions of this set.
    /// </summary>
    private readonly HashSet<RuntimeGeneration> _retiringGenerations;
    /// <summary>
    /// Failures waiting to be reported by the next stop drain, capped at MaximumRetirementFailures.
    /// </summary>
    private readonly List<Exception> _retirementFailures;
    private readonly ILogger<HybridEdgeBundleRuntimeGateway> _logger;
    /// <summary>
    /// Null before the first successful build and after each retirement.
    /// </summary>
    private RuntimeGeneration? _currentGeneration;
    /// <summary>
    /// Created by the first StopAndDrainAsync and handed to every later caller.
    /// </summary>
    private Task? _stopAndDrainTask;
    /// <summary>
    /// Set by Dispose or StopAndDrainAsync and never cleared.
    /// </summary>
    private bool _disposed;
}
