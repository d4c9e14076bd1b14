/*
 * Provides a trusted UTC clock for one paired identity at a time. An in-memory anchor pairs a
 * trusted instant with a monotonic timestamp, and each read moves forward from it without dropping
 * below the last value returned for that anchor. The first read for an identity loads the anchor
 * from the durable clock. Later reads stay in memory and may start a background checkpoint every
 * 30 seconds, which merges the durable value back in or persists a server anchor. Verified
 * envelope times, cloud time readings and explicit checkpoints move the anchor forward through the
 * durable stores. Every path that awaits a store holds a semaphore and re-reads the identity after
 * the await, throwing the unavailable exception if it changed.
 */
namespace DraviLin.Bridge.Services;

internal readonly record struct HybridEdgeOperationalClockIdentity(
    long BusinessId,
    Guid DeviceId,
    string NodeId,
    string StoragePath);

/// <summary>
/// Serves the signed envelope timestamp from the last durable trusted clock.
/// The system clock is deliberately not ambient authority after that anchor.
/// </summary>
internal sealed class HybridEdgeLocalOperationalClock :
    IHybridEdgeBundleClockHighWater,
    IHybridEdgeBundleClockVerifiedTimeObserver,
    IHybridEdgeBundleClockServerAnchor,
    IHybridEdgeBundleClockPairingInitializer
{
    /// <summary>
    /// Smallest allowed window for the local clock being ahead of a cloud reading. A reading at
    /// most this far behind the current value does not re-anchor.
    /// </summary>
    internal static readonly TimeSpan ServerAnchorTolerance = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Smallest allowed window for a cloud reading being ahead of the local clock.
    /// </summary>
    internal static readonly TimeSpan ServerAnchorResolution = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan LargeServerAnchorStep = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Measured from LastCheckpointAttempt, which starts at the anchor's creation timestamp. A new
    /// anchor therefore waits a full interval before its first background checkpoint.
    /// </summary>
    private static readonly TimeSpan CheckpointInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Called at the start of each operation and again after each await, so an identity change
    /// during a store call is detected.
    /// </summary>
    private readonly Func<HybridEdgeOperationalClockIdentity> _readIdentity;
    private readonly TimeProvider _timeProvider;
    private readonly IHybridEdgeBundleClockHighWater _durableClock;
    private readonly IHybridEdgeBundleClockVerifiedTimeObserver _durableObserver;
    private readonly Action<Exception>? _checkpointFailure;
    private readonly Func<bool>? _isSimpleTrustActive;
    /// <summary>
    /// Serializes every operation that awaits a durable store. The `_gate` lock cannot be held
    /// across an await, so the two are used together.
    /// </summary>
    private readonly SemaphoreSlim _initialization = new(1, 1);
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first trusted read. Anchors are replaced rather than edited, except
    /// LastReturned, LastCheckpointAttempt and CheckpointRunning, which are changed only under
    /// `_gate`.
    /// </summary>
    private Anchor? _anchor;

    public HybridEdgeLocalOperationalClock(
        Func<HybridEdgeOperationalClockIdentity> readIdentity,
        TimeProvider timeProvider,
        IHybridEdgeBundleClockHighWater durableClock,
        IHybridEdgeBundleClockVerifiedTimeObserver durableObserver,
        Action<Exception>? checkpointFailure = null,
        Func<bool>? isSimpleTrustActive = null)
    {
        _readIdentity = readIdentity;
        _timeProvider = timeProvider;
        _durableClock = durableClock;
        _durableObserver = durableObserver;
        _checkpointFailure = checkpointFailure;
        _isSimpleTrustActive = isSimpleTrustActive;
    }

    /// <summary>
    /// Forces the first anchor load so that later reads are served from memory. The returned
    /// instant is discarded.
    /// </summary>
    public async ValueTask InitializeForPairedIdentityAsync(
        CancellationToken cancellationToken)
    {
        _ = await GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<DateTimeOffset> GetTrustedUtcNowAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An incomplete identity throws here, before any anchor is read or created.
        var identity = RequireIdentity();
        lock (_gate)
        {
            var anchor = _anchor;
            // An anchor cached for a different identity is never served. Control falls through to
            // InitializeAsync, which replaces it.
            if (anchor is not null && anchor.Identity == identity)
            {
                var now = ReadNow(anchor);
                // At most one background checkpoint per anchor runs at a time. The attempt time
                // moves before the task starts, so a failing checkpoint retries no sooner than 30
                // seconds later.
                if (!anchor.CheckpointRunning &&
                    _timeProvider.GetElapsedTime(anchor.LastCheckpointAttempt)
                        >= CheckpointInterval)
                {
                    anchor.CheckpointRunning = true;
                    anchor.LastCheckpointAttempt = _timeProvider.GetTimestamp();
                    // Fire-and-forget: CheckpointAsync catches its own exceptions and always
                    // clears CheckpointRunning.
                    _ = Task.Run(() => CheckpointAsync(anchor));
                }

                return ValueTask.FromResult(now);
            }
        }

        return InitializeAsync(identity, cancellationToken);
    }

    /// <summary>
    /// Returns the monotonic clock only after it has an established anchor.
    /// </summary>
    internal DateTimeOffset? TryReadAnchoredUtcNow()
    {
        lock (_gate)
        {
            var anchor = _anchor;
            return anchor is null ? null : ReadNow(anchor);
        }
    }

    private async ValueTask<DateTimeOffset> InitializeAsync(
        HybridEdgeOperationalClockIdentity identity,
        CancellationToken cancellationToken)
    {
        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have created the anchor while this one waited on the semaphore.
            // The check is repeated so the durable clock is not read twice.
            lock (_gate)
            {
                if (_anchor is { } existing && existing.Identity == identity)
                {
                    return ReadNow(existing);
                }
            }

            var trusted = await _durableClock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            // A singleton must not serve a clock from a different paired identity.
            if (RequireIdentity() != identity) throw Unavailable();

            lock (_gate)
            {
                // A new identity's anchor carries no system offset and is not server-anchored.
                _anchor = new Anchor(identity, trusted, _timeProvider.GetTimestamp());
                return ReadNow(_anchor);
            }
        }
        finally
        {
            _initialization.Release();
        }
    }

    public async ValueTask<DateTimeOffset> RefreshTrustedUtcNowAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var identity = RequireIdentity();
        // Sampled once, before waiting, so a change during the wait is not seen by this call.
        var simpleTrust = IsSimpleTrustActive();
        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                // Under simple trust, an existing server anchor is kept and only read. Otherwise
                // the durable value is reloaded and the later of it and the live reading wins.
                if (simpleTrust && _anchor is { ServerAnchored: true } serverAnchor &&
                    serverAnchor.Identity == identity)
                {
                    return ReadNow(serverAnchor);
                }
            }

            var durableTrustedUtc = await _durableClock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            if (RequireIdentity() != identity) throw Unavailable();

            lock (_gate)
            {
                var candidate = durableTrustedUtc;
                if (_anchor is { } observed && observed.Identity == identity)
                {
                    // The in-memory peak is never moved backwards by a lower
                    // durable value.
                    var observedNow = ReadNow(observed);
                    if (observedNow > candidate) candidate = observedNow;
                }

                // A plain anchor, so refreshing while not server-anchored drops any system offset.
                // Its LastReturned starts at the candidate, which is returned directly.
                _anchor = new Anchor(identity, candidate, _timeProvider.GetTimestamp());
                return candidate;
            }
        }
        finally
        {
            _initialization.Release();
        }
    }

    public async ValueTask<DateTimeOffset> CheckpointTrustedUtcNowAsync(
        CancellationToken cancellationToken)
    {
        // Establish the live/durable anchor, then persist it forward.
        var identity = RequireIdentity();
        // Must run before the semaphore is taken, because initialization may wait on the same
        // non-reentrant semaphore.
        _ = await GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        var simpleTrust = IsSimpleTrustActive();
        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (RequireIdentity() != identity) throw Unavailable();
            DateTimeOffset now;
            bool serverAnchored;
            lock (_gate)
            {
                if (_anchor is not { } anchor || anchor.Identity != identity)
                    throw Unavailable();

                now = ReadNow(anchor);
                // The server-anchored branch applies only if simple trust was active when sampled
                // before the wait.
                serverAnchored = simpleTrust && anchor.ServerAnchored;
            }

            if (serverAnchored)
            {
                var persistedServerAnchor = await PersistServerAnchorAsync(
                    now, cancellationToken).ConfigureAwait(false);
                // The store must echo back exactly the instant it was given. Any other value
                // throws.
                if (RequireIdentity() != identity || persistedServerAnchor != now)
                    throw Unavailable();

                return now;
            }

            var durableTrustedUtc = await _durableObserver.ObserveVerifiedUtcAsync(
                now,
                cancellationToken).ConfigureAwait(false);
            // The durable observer may return a later instant but never an earlier one. The
            // returned value can exceed now and does not move the in-memory anchor.
            if (RequireIdentity() != identity || durableTrustedUtc < now)
                throw Unavailable();

            return durableTrustedUtc;
        }
        finally
        {
            _initialization.Release();
        }
    }

    public async ValueTask<DateTimeOffset> ObserveVerifiedUtcAsync(
        DateTimeOffset verifiedUtc,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var identity = RequireIdentity();
        var simpleTrust = IsSimpleTrustActive();
        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset? anchoredNow = null;
            lock (_gate)
            {
                // A simple system-clock bundle only advances the clock while the
                // local monotonic clock is already anchored to the server.
                if (simpleTrust && _anchor is { ServerAnchored: true } anchor &&
                    anchor.Identity == identity)
                {
                    // A non-UTC offset is rejected rather than converted.
                    if (verifiedUtc.Offset != TimeSpan.Zero) throw Unavailable();

                    var observedNow = ReadNow(anchor);
                    // Verified time only moves a server anchor forward. A later value creates a
                    // fresh server anchor, whose system offset is recomputed against the current
                    // system clock.
                    if (verifiedUtc > observedNow)
                    {
                        _anchor = CreateServerAnchor(identity, verifiedUtc);
                        observedNow = verifiedUtc;
                    }
                    anchoredNow = observedNow;
                }
            }

            if (anchoredNow is not null)
            {
                var persistedAnchoredNow = await PersistServerAnchorAsync(
                    anchoredNow.Value,
                    cancellationToken).ConfigureAwait(false);
                // Same echo rule as the checkpoint path: a persisted value that differs from the
                // anchored one throws.
                if (RequireIdentity() != identity || persistedAnchoredNow != anchoredNow)
                    throw Unavailable();

                return anchoredNow.Value;
            }

            // Keep the verified envelope clock separate from the monotonic anchor.
            var durableTrustedUtc = await _durableObserver.ObserveVerifiedUtcAsync(
                verifiedUtc,
                cancellationToken).ConfigureAwait(false);
            if (RequireIdentity() != identity) throw Unavailable();

            lock (_gate)
            {
                var candidate = durableTrustedUtc;
                if (_anchor is { } observed && observed.Identity == identity)
                {
                    var observedNow = ReadNow(observed);
                    if (observedNow > candidate) candidate = observedNow;
                }

                // ReadNow establishes a monotonic high-water mark. Moving the
                // anchor earlier would erase that guarantee for callers already
                // using the older value.
                _anchor = new Anchor(
                    identity,
                    candidate,
                    _timeProvider.GetTimestamp());
                return candidate;
            }
        }
        finally
        {
            _initialization.Release();
        }
    }

    /// <summary>
    /// Overload that applies the default 2-second tolerance.
    /// </summary>
    public ValueTask<TimeSpan> ReanchorToServerUtcAsync(
        DateTimeOffset serverUtc,
        CancellationToken cancellationToken)
        => ReanchorToServerUtcAsync(
            serverUtc,
            ServerAnchorTolerance,
            cancellationToken);

    public ValueTask<TimeSpan> ReanchorToServerUtcAsync(
        DateTimeOffset serverUtc,
        TimeSpan tolerance,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only a zero-offset instant is accepted as server time.
        if (serverUtc.Offset != TimeSpan.Zero) throw Unavailable();
        // The instant is fixed here; the lambda only defers building the reading until the lock is
        // held.
        return ReanchorToServerUtcAsync(
            () => new HybridEdgeCloudTimeReading(serverUtc, tolerance),
            cancellationToken);
    }

    public async ValueTask<TimeSpan> ReanchorToServerUtcAsync(
        Func<HybridEdgeCloudTimeReading?> readCloudTime,
        CancellationToken cancellationToken)
    {
        // The cloud reading is taken inside the lock, against the current
        // monotonic value, so a stale result cannot roll the clock back.
        ArgumentNullException.ThrowIfNull(readCloudTime);
        cancellationToken.ThrowIfCancellationRequested();
        var identity = RequireIdentity();
        // Ensures an anchor exists before the semaphore is taken, since initialization itself
        // waits on that semaphore.
        await GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        var simpleTrust = IsSimpleTrustActive();
        await _initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (RequireIdentity() != identity) throw Unavailable();
            TimeSpan step;
            DateTimeOffset anchor;
            lock (_gate)
            {
                if (_anchor is not { } existing || existing.Identity != identity)
                    throw Unavailable();

                var now = ReadNow(existing);
                if (!simpleTrust)
                {
                    // The identity is not configured to trust the system clock.
                    // Do not consume the cloud read as if it were trusted time.
                    // If a prior server anchor exists, release it from the
                    // server-derived system delta at the current value.
                    if (existing.ServerAnchored)
                    {
                        _anchor = new Anchor(identity, now, _timeProvider.GetTimestamp());
                    }
                    return TimeSpan.Zero;
                }

                // A null reading means no cloud time is available, and the anchor is left as it
                // was.
                if (readCloudTime() is not { } reading) return TimeSpan.Zero;
                var server = reading.CloudUtc;
                if (server.Offset != TimeSpan.Zero) throw Unavailable();

                // Reanchor only outside tolerance: agreement within tolerance
                // makes this loop self-terminate.
                var ahead = reading.AheadTolerance < ServerAnchorTolerance
                    ? ServerAnchorTolerance : reading.AheadTolerance;
                var behind = reading.BehindTolerance < ServerAnchorResolution
                    ? ServerAnchorResolution : reading.BehindTolerance;
                // Example: with the default tolerances, server 1s ahead or 2s behind leaves the
                // clock alone. Server 5s ahead steps it by +5s. Server 5s behind returns a step of
                // -5s, but ReadNow still holds the old peak through LastReturned.
                if (server - now <= behind && now - server <= ahead) return TimeSpan.Zero;

                // Signed step, server minus now. Example: now 12:00:10 and server 12:00:05 gives
                // -5s. Reads then stay at 12:00:10 through LastReturned until server plus elapsed
                // time passes it.
                step = server - now;
                anchor = server;
                _anchor = CreateServerAnchor(identity, server);
                if (now > server) _anchor.LastReturned = now;
            }

            try
            {
                // Cancellation propagates from here after the in-memory anchor has already been
                // replaced.
                await PersistServerAnchorAsync(anchor, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The in-memory anchor stays; the failure is only reported.
                try { _checkpointFailure?.Invoke(exception); } catch { }
            }
            return step;
        }
        finally
        {
            _initialization.Release();
        }
    }

    private async Task CheckpointAsync(Anchor anchor)
    {
        try
        {
            // Background ticks are opportunistic: wait out an initialization or
            // re-anchor rather than racing it.
            var simpleTrust = IsSimpleTrustActive();
            // No cancellation token: a background checkpoint waits as long as the semaphore is
            // held.
            await _initialization.WaitAsync().ConfigureAwait(false);
            try
            {
                if (RequireIdentity() != anchor.Identity) return;
                if (anchor.ServerAnchored)
                {
                    DateTimeOffset anchoredNow;
                    lock (_gate)
                    {
                        // Reference equality detects any replacement, even one for the same
                        // identity, so a checkpoint for a superseded anchor does nothing.
                        if (!ReferenceEquals(_anchor, anchor)) return;
                        anchoredNow = ReadNow(anchor);
                        // If simple trust is now off, the server anchor becomes a plain anchor at
                        // its current value and loses its system offset.
                        if (!simpleTrust)
                        {
                            _anchor = new Anchor(
                                anchor.Identity,
                                anchoredNow,
                                _timeProvider.GetTimestamp());
                            return;
                        }
                    }

                    await PersistServerAnchorAsync(
                        anchoredNow,
                        CancellationToken.None).ConfigureAwait(false);

                    return;
                }

                // Merges the durable value in, keeping the later of it and the live reading.
                var durableNow = await _durableClock
                    .GetTrustedUtcNowAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                if (RequireIdentity() != anchor.Identity) return;

                lock (_gate)
                {
                    if (!ReferenceEquals(_anchor, anchor)) return;
                    var now = ReadNow(anchor);
                    _anchor = new Anchor(
                        anchor.Identity,
                        now > durableNow ? now : durableNow,
                        _timeProvider.GetTimestamp());
                }
            }
            finally
            {
                _initialization.Release();
            }
        }
        catch (Exception exception)
        {
            // A throwing callback is swallowed so the background task never faults.
            try { _checkpointFailure?.Invoke(exception); } catch { }
        }
        finally
        {
            // Runs for every outcome, so the next read can schedule another checkpoint once the
            // interval passes.
            lock (_gate)
            {
                anchor.CheckpointRunning = false;
            }
        }
    }

    /// <summary>
    /// SystemOffset is server minus current system UTC, so ReadNow can follow system-clock
    /// progress. Example: server 10:00:05 with system 10:00:00 gives +5s. A later system reading of
    /// 10:01:00 then yields at least 10:01:05.
    /// </summary>
    private Anchor CreateServerAnchor(
        HybridEdgeOperationalClockIdentity identity,
        DateTimeOffset serverUtc) => new(
            identity,
            serverUtc,
            _timeProvider.GetTimestamp(),
            serverUtc - _timeProvider.GetUtcNow().ToUniversalTime(),
            serverAnchored: true);

    /// <summary>
    /// Without a server-anchor store the value is echoed unchanged, so the callers' equality checks
    /// pass.
    /// </summary>
    private ValueTask<DateTimeOffset> PersistServerAnchorAsync(
        DateTimeOffset utc,
        CancellationToken cancellationToken)
    {
        if (_durableObserver is not IHybridEdgeBundleClockServerAnchorStore store)
            return ValueTask.FromResult(utc);

        return store.PersistServerAnchoredUtcAsync(utc, cancellationToken);
    }

    /// <summary>
    /// No delegate means simple trust is off.
    /// </summary>
    private bool IsSimpleTrustActive() => _isSimpleTrustActive?.Invoke() ?? false;

    /// <summary>
    /// Takes the later of anchor Utc plus elapsed monotonic time (negative elapsed clamped to zero)
    /// and system UTC plus SystemOffset. The result is floored at LastReturned, which is then
    /// updated. Example: Utc 10:00:00 with 3s elapsed gives 10:00:03. System 10:00:01 with zero
    /// offset loses, so 10:00:03 is returned unless LastReturned is later.
    /// </summary>
    private DateTimeOffset ReadNow(Anchor anchor)
    {
        var elapsed = _timeProvider.GetElapsedTime(anchor.Timestamp);
        var monotonic = anchor.Utc +
            (elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed);
        var systemDerived = _timeProvider.GetUtcNow().ToUniversalTime() + anchor.SystemOffset;

        var now = monotonic > systemDerived ? monotonic : systemDerived;
        if (anchor.LastReturned > now) now = anchor.LastReturned;
        anchor.LastReturned = now;

        return now;
    }

    /// <summary>
    /// An identity is complete only with a positive BusinessId, a non-empty DeviceId, and non-blank
    /// NodeId and StoragePath.
    /// </summary>
    private HybridEdgeOperationalClockIdentity RequireIdentity()
    {
        var identity = _readIdentity();
        if (identity.BusinessId <= 0 || identity.DeviceId == Guid.Empty ||
            string.IsNullOrWhiteSpace(identity.NodeId) ||
            string.IsNullOrWhiteSpace(identity.StoragePath))
        {
            throw Unavailable();
        }

        return identity;
    }

    private static HybridEdgeBundleClockUnavailableException Unavailable() =>
        new("The local operational clock identity is unavailable.");

    /// <summary>
    /// Instant, timestamp, offset and server flag are fixed at creation. LastReturned is this
    /// anchor's high-water mark, and the two checkpoint fields track background scheduling.
    /// </summary>
    private sealed class Anchor(
        HybridEdgeOperationalClockIdentity identity,
        DateTimeOffset utc,
        long timestamp,
        TimeSpan systemOffset = default,
        bool serverAnchored = false)
    {
        public readonly HybridEdgeOperationalClockIdentity Identity = identity;
        public readonly DateTimeOffset Utc = utc;
        public readonly long Timestamp = timestamp;
        public readonly TimeSpan SystemOffset = systemOffset;
        public readonly bool ServerAnchored = serverAnchored;
        public DateTimeOffset LastReturned = utc;
        public long LastCheckpointAttempt = timestamp;
        public bool CheckpointRunning;
    }
}
