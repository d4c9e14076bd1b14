namespace DraviLin.Bridge.Services;

/// <summary>
/// Tracks short Bridge activity spikes that must not be hidden by an update restart.
/// </summary>
internal sealed class BridgeUpdateQuietTime
{
    /// <summary>
    /// How long there must be no noted activity before an ordinary release may restart the service.
    /// </summary>
    internal static readonly TimeSpan QuietPeriod = TimeSpan.FromMinutes(3);

    // An urgent release waits only a short quiet window, so it is not held
    // back by cashier pauses while still avoiding an install mid-sale.
    internal static readonly TimeSpan UrgentQuietPeriod = TimeSpan.FromSeconds(15);

    // Release notes opt a release into urgency with a deliberately odd
    // machine-only token, so nobody writes it by accident in prose.
    internal const string UrgentReleaseNotesMarker = "renbevex-update: urgent";

    // A second marker carries a soak period in minutes (1 to 1440).
    internal const string SoakReleaseNotesPrefix = "renbevex-update: soak ";

    /// <summary>
    /// Machine-readable reason code returned alongside the localized message below when a command
    /// is refused during a drain.
    /// </summary>
    internal const string UpdateInProgressReason = "bridge_update_in_progress";
    internal const string UpdateInProgressMessage = "Bridge güncelleniyor; işlem kaydedilmedi. Birkaç saniye sonra yeniden deneyin.";

    /// <summary>
    /// A marker line only counts when it equals the token after trimming, ignoring case. Text
    /// around it on the same line stops it matching.
    /// </summary>
    internal static bool IsUrgentRelease(string? notesMarkdown)
    {
        return ReleaseNotesLines(notesMarkdown)
            .Any(line => line.Equals(UrgentReleaseNotesMarker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first soak line with a valid value wins. For example, "renbevex-update: soak 90" gives 90
    /// minutes. Values of 0, above 1440, signed or non-digit values are skipped, and a later soak
    /// line is tried.
    /// </summary>
    internal static TimeSpan? ReadSoakPeriod(string? notesMarkdown)
    {
        foreach (var line in ReleaseNotesLines(notesMarkdown))
        {
            if (!line.StartsWith(SoakReleaseNotesPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            // NumberStyles.None accepts bare digits only, so "+30", "-5" and "1,000" are all
            // rejected. The invariant culture keeps parsing the same on every till locale.
            if (int.TryParse(
                    line[SoakReleaseNotesPrefix.Length..].Trim(),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var minutes)
                && minutes is > 0 and <= 1440)
            {
                return TimeSpan.FromMinutes(minutes);
            }
        }

        return null;
    }

    private static IEnumerable<string> ReleaseNotesLines(string? notesMarkdown)
    {
        // Splitting on '\n' and trimming also strips the '\r' of CRLF notes. Null notes give no
        // lines, so both readers return "not urgent" and "no soak".
        return notesMarkdown?.Split('\n').Select(line => line.Trim()) ?? Array.Empty<string>();
    }

    // Payment paths always count as commands, whatever their method.
    private const string PaymentPathPrefix = "/local-node/hybrid-edge/payments/";

    private const string OperationReadPathPrefix = "/local-node/operations/";
    private const string DeviceLeaseRenewPath = "/local-node/device-lease/renew";

    // Read-only requests, device lease renewals and operation reads are
    // excluded from the quiet-time activity clock.
    private static bool IsCommand(string method, string path)
    {
        // This test runs before the method checks, so even a GET to a payment path is tracked and
        // refused while draining.
        if (path.StartsWith(PaymentPathPrefix, StringComparison.OrdinalIgnoreCase)) return true;

        return !method.Equals(HttpMethod.Get.Method, StringComparison.OrdinalIgnoreCase)
            && !method.Equals(HttpMethod.Head.Method, StringComparison.OrdinalIgnoreCase)
            && !method.Equals(HttpMethod.Options.Method, StringComparison.OrdinalIgnoreCase)
            && !path.Equals(DeviceLeaseRenewPath, StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith(OperationReadPathPrefix, StringComparison.OrdinalIgnoreCase);
    }

    // Lease/session writes keep running for the whole drain and do not reset
    // the quiet clock.
    private static readonly string[] SessionUpkeepPathPrefixes =
    [
        "/local-node/pairing",
        "/local-node/device-lease",
        "/local-node/lan/",
        "/local-node/hybrid-edge/offline-auth/",
        "/local-node/hybrid-edge/branch-authority/reconcile",
        "/local-node/hybrid-edge/commands/status-by-identity",
    ];

    private static bool IsSessionUpkeep(string path)
    {
        return SessionUpkeepPathPrefixes.Any(prefix =>
            path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    // Single-writer gate: every method that mutates the quiet-time state takes
    // this lock for its whole body.
    private readonly object _gate = new();
    private readonly TimeProvider _timeProvider;
    private long _lastActivityTimestamp;
    private int _commandsInFlight;
    private int _printsInFlight;
    private bool _draining;

    /// <summary>
    /// Counters and the activity timestamp change under one lock, so the idle and quiet readers see
    /// a consistent pair.
    /// </summary>
    private void Begin(bool print, bool notesActivity)
    {
        lock (_gate)
        {
            if (print)
            {
                _printsInFlight++;
            }
            else
            {
                _commandsInFlight++;
            }

            // Session upkeep still counts as in flight, but it leaves the quiet clock alone.
            // Otherwise, periodic lease renewals would keep the till from ever going quiet.
            if (notesActivity)
            {
                _lastActivityTimestamp = _timeProvider.GetTimestamp();
            }
        }
    }

    private void End(bool print, bool notesActivity)
    {
        lock (_gate)
        {
            if (print)
            {
                _printsInFlight--;
            }
            else
            {
                _commandsInFlight--;
            }

            if (notesActivity)
            {
                _lastActivityTimestamp = _timeProvider.GetTimestamp();
            }
        }
    }

    internal BridgeUpdateQuietTime(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // Construction counts as activity, so a freshly started service waits a full quiet period
        // before it counts as quiet.
        _lastActivityTimestamp = _timeProvider.GetTimestamp();
    }

    // Returns null for read-only traffic without mutating shared state.
    internal IDisposable? TrackRequest(string method, string path)
    {
        // A session-upkeep command is tracked as in flight but does not reset the quiet clock.
        return IsCommand(method, path)
            ? new Activity(this, print: false, notesActivity: !IsSessionUpkeep(path))
            : null;
    }

    // Every print job counts as work in flight and notes activity both when
    // it starts and when it finishes.
    internal IDisposable TrackPrint() => new Activity(this, print: true, notesActivity: true);

    internal bool HasWorkInFlight
    {
        get
        {
            lock (_gate)
            {
                return _commandsInFlight > 0 || _printsInFlight > 0;
            }
        }
    }

    internal TimeSpan QuietFor
    {
        get
        {
            lock (_gate)
            {
                // This is the time since the last noted start or end of work. It still grows while
                // long work is in flight, so callers also need HasWorkInFlight.
                return _timeProvider.GetElapsedTime(_lastActivityTimestamp);
            }
        }
    }

    internal async Task<bool> WaitForPrintsAsync(TimeSpan timeout)
    {
        var started = _timeProvider.GetTimestamp();
        // A timeout of zero or less returns false at once if any print is still running.
        while (Volatile.Read(ref _printsInFlight) > 0)
        {
            if (_timeProvider.GetElapsedTime(started) >= timeout) return false;
            // Delays go through the TimeProvider, so tests with a fake clock can advance time
            // without really waiting.
            await Task.Delay(TimeSpan.FromMilliseconds(100), _timeProvider).ConfigureAwait(false);
        }

        return true;
    }

    internal async Task<bool> WaitForIdleAsync(TimeSpan timeout)
    {
        var started = _timeProvider.GetTimestamp();
        // Reaching idle is checked before the timeout, so an already idle tracker returns true
        // even with a zero timeout.
        while (Volatile.Read(ref _commandsInFlight) > 0 || Volatile.Read(ref _printsInFlight) > 0)
        {
            if (_timeProvider.GetElapsedTime(started) >= timeout) return false;
            await Task.Delay(TimeSpan.FromMilliseconds(100), _timeProvider).ConfigureAwait(false);
        }

        return true;
    }

    // ---------------------------------------------------------------
    // Service drain: refuse new work while an update is being applied.
    // ---------------------------------------------------------------
    internal bool IsDraining
    {
        get
        {
            lock (_gate)
            {
                return _draining;
            }
        }
    }

    /// <summary>
    /// Session upkeep and read-only requests pass through during a drain. Only tracked commands
    /// that reset the quiet clock are refused.
    /// </summary>
    internal bool RefusesWhileDraining(string method, string path)
        => IsDraining && IsCommand(method, path) && !IsSessionUpkeep(path);

    // Used when a drain does not reach idle in time, so new work is accepted
    // again.
    internal void EndDrain()
    {
        lock (_gate)
        {
            _draining = false;
        }
    }

    // ---------------------------------------------------------------
    // Update drain: stop taking NEW work, then boundedly let the work that is
    // already underway finish. The drain measures work actually in flight and
    // keeps session upkeep paths open throughout.
    // ---------------------------------------------------------------
    internal async Task<bool> DrainForUpdateAsync()
    {
        lock (_gate)
        {
            // The draining flag is set first, so no new command can start while the in-flight
            // count is being awaited.
            _draining = true;
        }

        // In the worst case the drain takes 10 s + 3 s + 5 s = 18 s before returning.
        if (!await WaitForIdleAsync(DrainIdleLimit).ConfigureAwait(false))
        {
            // On timeout, draining is cleared so the till is not left refusing work after the
            // update is abandoned.
            EndDrain();
            return false;
        }

        await Task.Delay(DrainHold, _timeProvider).ConfigureAwait(false);

        if (!await WaitForIdleAsync(DrainRecheckLimit).ConfigureAwait(false))
        {
            EndDrain();
            return false;
        }

        return true;
    }

    internal static readonly TimeSpan DrainIdleLimit = TimeSpan.FromSeconds(10);

    // Pause between the two idle waits of a drain.
    internal static readonly TimeSpan DrainHold = TimeSpan.FromSeconds(3);

    // Re-confirm this long after the hold, so a command admitted in the small
    // gap between the two drain waits cannot still be writing when the process
    // is stopped.
    internal static readonly TimeSpan DrainRecheckLimit = TimeSpan.FromSeconds(5);

    private sealed class Activity : IDisposable
    {
        private readonly BridgeUpdateQuietTime _owner;
        private readonly bool _print;
        private readonly bool _notesActivity;
        private int _disposed;

        internal Activity(BridgeUpdateQuietTime owner, bool print, bool notesActivity)
        {
            _owner = owner;
            _print = print;
            _notesActivity = notesActivity;
            owner.Begin(print, notesActivity);
        }

        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, so each activity decrements its counter
            // at most once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.End(_print, _notesActivity);
            }
        }
    }
}
