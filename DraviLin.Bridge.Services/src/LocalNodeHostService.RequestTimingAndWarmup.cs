/*
 * Measures served Local Node requests and keeps operator data prepared ahead of use. Each finished
 * request goes through ReportSlowRequest, which feeds per-kind timing series and read phases into
 * HybridEdgeFieldTiming and writes a rate-limited log line for requests taking two seconds or
 * more. The warmup side starts a coordinator that asks ReadOperationalWarmupScopesAsync for work
 * on each pass: paired operators on active terminals, roster operators and roster read bundles,
 * each keyed by a hashed scope. The scope reader, the preparation callbacks and
 * NoteRosterMayHaveChanged share the preparation dictionaries and the roster fingerprint, and
 * NoteRosterMayHaveChanged clears them when a roster refresh is requested.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using Serilog.Context;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Static and exception-swallowing, so the probe never affects a response. Total time runs from
    /// acceptance to now, and queue time from acceptance to the handler start. Example: a
    /// read.table request accepted at t0, handled from t0+40 ms and finished at t0+900 ms records
    /// read.table.total = 900. If 900 reaches SlowReadMs, it is offered as slow with QueueMs = 40.
    /// </summary>
    private static void RecordRequestTiming(
        LocalNodeHttpRequest request, long acceptedAt, long handlerStartedAt, long now)
    {
        try
        {
            var kind = RequestTimingKind(request);
            if (kind is null) return;
            var totalMs = Stopwatch.GetElapsedTime(acceptedAt, now).TotalMilliseconds;
            HybridEdgeFieldTiming.Record($"{kind}.total", totalMs);
            // Only read kinds carry phase data, so bundle and command requests stop after their
            // total.
            if (!kind.StartsWith("read.", StringComparison.Ordinal)) return;
            // The current request's phase collector may be null. The phase series is then skipped,
            // but the slow-read offer below still runs with Phases=-.
            var phases = LocalNodeRequestPhases.Current;
            if (phases is not null)
            {
                // Phases not already named read.* are folded under read.*.
                foreach (var phase in ReadPhaseSeries)
                    if (phases.TryGet(phase, out var phaseMs))
                        HybridEdgeFieldTiming.Record(
                            phase.StartsWith("read.", StringComparison.Ordinal)
                                ? phase : $"read.{phase}",
                            phaseMs);
                // A count is not a duration, so it is recorded as a gauge.
                if (phases.TryGet("n.membership-candidates", out var membershipCandidates))
                    HybridEdgeFieldTiming.Gauge(
                        "read.membership-candidates", (long)membershipCandidates);
            }
            if (totalMs < HybridEdgeFieldTiming.SlowReadMs) return;
            var queueMs = Stopwatch.GetElapsedTime(acceptedAt, handlerStartedAt)
                .TotalMilliseconds;
            // The detail text is handed over as a delegate rather than as a built string. It names
            // only the query parameters, never their values.
            HybridEdgeFieldTiming.OfferSlow(HybridEdgeFieldTiming.SlowKind.Read, totalMs,
                () => string.Create(CultureInfo.InvariantCulture,
                      $"Kind={kind}, QueryKeys={QueryKeys(request.Query)}, " +
                      $"TotalMs={Math.Round(totalMs)}, QueueMs={Math.Round(queueMs)}, " +
                      $"Phases={phases?.ToString() ?? "-"}"));
        }
        catch (Exception)
        {
            // The probe is not worth a response. No logging here: this is
            // called on every served request.
        }
    }

    /// <summary>
    /// Records timing for every request, then logs a slow one (two seconds or more from acceptance)
    /// at most once per minute. Slow requests that miss the log slot are counted and reported in
    /// the next line as OtherSlowRequests.
    /// </summary>
    private void ReportSlowRequest(
        LocalNodeHttpRequest request, long acceptedAt, long handlerStartedAt)
    {
        if (request is null ||
            request.Path.Equals(LocalNodeRealtimeEventsPath, StringComparison.OrdinalIgnoreCase))
            return;
        var now = Stopwatch.GetTimestamp();
        RecordRequestTiming(request, acceptedAt, handlerStartedAt, now);
        // The comparison uses raw Stopwatch ticks, which is why the threshold is
        // Stopwatch.Frequency * 2 rather than a TimeSpan.
        if (now - acceptedAt < SlowRequestThresholdTicks) return;
        // This is a lock-free rate limit: the thread that moves the next-log timestamp forward by
        // compare-exchange writes the line. A thread that is too early, or loses the race, only
        // bumps the counter. Example: two slow requests finishing together after the window opens
        // both read the same nextLogAt; one swaps it and logs, the other sees a changed value and
        // increments.
        var nextLogAt = Volatile.Read(ref _slowRequestNextLogAt);
        if (now < nextLogAt ||
            Interlocked.CompareExchange(ref _slowRequestNextLogAt,
                now + SlowRequestLogIntervalTicks, nextLogAt) != nextLogAt)
        {
            Interlocked.Increment(ref _slowRequestsSinceLastLine);
            return;
        }
        // BusyWorkers is derived as maximum minus available worker threads, e.g. a maximum of 100
        // with 94 available gives 6 busy.
        ThreadPool.GetAvailableThreads(out var availableWorkers, out _);
        ThreadPool.GetMaxThreads(out var maximumWorkers, out _);
        ThreadPool.GetMinThreads(out var minimumWorkers, out _);
        // Only the first 120 characters of the path are logged. The exchange reads the count of
        // unlogged slow requests and resets it to zero for the next line.
        _logger.LogInformation(
            "Local Node request was slow. Method={Method}, Path={Path}, QueryKeys={QueryKeys}, TotalMs={TotalMs}, QueueMs={QueueMs}, ThreadPoolThreads={ThreadPoolThreads}, PendingWorkItems={PendingWorkItems}, BusyWorkers={BusyWorkers}, MinimumWorkers={MinimumWorkers}, OtherSlowRequests={OtherSlowRequests}, Phases={Phases}",
            request.Method,
            request.Path.Length <= 120 ? request.Path : request.Path.Substring(0, 120),
            QueryKeys(request.Query),
            (long)Stopwatch.GetElapsedTime(acceptedAt, now).TotalMilliseconds,
            (long)Stopwatch.GetElapsedTime(acceptedAt, handlerStartedAt).TotalMilliseconds,
            ThreadPool.ThreadCount,
            ThreadPool.PendingWorkItemCount,
            maximumWorkers - availableWorkers,
            minimumWorkers,
            Interlocked.Exchange(ref _slowRequestsSinceLastLine, 0),
            LocalNodeRequestPhases.Current?.ToString() ?? "-");
    }

    /// <summary>
    /// Starts the warmup loop only when both the lease service and the order-create prefetch
    /// service exist; otherwise it returns a completed task and nothing is prepared. The
    /// coordinator is published before RunAsync so that WakeOperationalWarmup, called from the
    /// roster callbacks, can reach it.
    /// </summary>
    private Task PrewarmCurrentLocalOperatorsAsync(CancellationToken cancellationToken)
    {
        if (_deviceLeaseService is null || _hybridEdgePosOrderCreatePrefetchServiceV2 is null)
            return Task.CompletedTask;
        var coordinator = new HybridEdgeOperationalWarmupCoordinator(
            _operationalWarmupScanInterval, exception => _logger.LogDebug(
                exception, "Operational capability preparation remains pending."));
        Volatile.Write(ref _operationalWarmupCoordinator, coordinator);
        _hybridEdgeOfflineRosterLeaseService?.OnRefreshRequested(() =>
        {
            // Forgetting the observations makes the staff a candidate
            // again, and waking the coordinator starts the pass now.
            NoteRosterMayHaveChanged();
            WakeOperationalWarmup();
        });
        // Reading an expired paired principal asks the roster service for a refresh.
        if (_hybridEdgeOfflineRosterLeaseService is { } roster)
            _deviceLeaseService.OnExpiredPairedPrincipalRead(roster.RequestRefresh);
        // On each pass the coordinator calls ReadOperationalWarmupScopesAsync for its work list,
        // and the returned task is the coordinator's run.
        return coordinator.RunAsync(
            ReadOperationalWarmupScopesAsync, cancellationToken);
    }

    // Called after the prepared work changed, so the loop does not wait for
    // its polling interval.
    private void WakeOperationalWarmup() =>
        Volatile.Read(in _operationalWarmupCoordinator)?.Wake();

    // The captured configuration still selects the agent, business and site.
    // Any later authority replacement deliberately drops this stage and the
    // new session runs its own probe; no stale DeviceId or URL is retained.
    private async Task<IReadOnlyList<HybridEdgeOperationalWarmupWork>> ReadOperationalWarmupScopesAsync(
        CancellationToken cancellationToken)
    {
        // The configuration is captured before the lease await and compared afterwards. If the
        // session changed in between, the pass returns no work rather than pairing one session's
        // leases with another session's configuration.
        var configuration = _configurationService.GetConfiguration();
        var leases = await _deviceLeaseService
            .ResolveCurrentAuthorityLeasesAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!HybridEdgeWriterAuthorityEvidenceStore.SameSession(
                configuration, _configurationService.GetConfiguration()))
            return [];
        // Reads up to 128 device IDs paired within the last 15 minutes. Only leases on those
        // terminals get operator preparation.
        var activeTerminals = (await _deviceLeaseService
            .ReadRecentPairedDeviceIdsAsync(128, ActiveTerminalWindow, cancellationToken)
            .ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal);
        // This is a deferred query: the filter and the per-lease scope hashing run only when the
        // array is built below, after the roster reads.
        var paired = leases
            .Where(lease => lease.IsValid &&
                lease.BusinessId == configuration.BusinessId &&
                lease.NodeId == configuration.LocalNode.NodeId &&
                !string.IsNullOrWhiteSpace(lease.PrincipalLeaseToken) &&
                lease.DeviceId is { } deviceId && activeTerminals.Contains(deviceId))
            .Select(lease =>
            {
                // The work item and the preparation capture the same scope string, so both refer
                // to one key.
                var scope = CreateOperationalWarmupScope(configuration, lease);
                return new HybridEdgeOperationalWarmupWork(
                    scope, token => PrewarmAndReportLocalOperatorAsync(scope, lease, token));
            });
        // The full resolved lease list is passed here. As a result, every resolved lease counts
        // toward the covered device and user pairs, not only the filtered paired ones.
        var roster = await ReadRosterWarmupWorkAsync(configuration, leases, cancellationToken)
            .ConfigureAwait(false);
        var rosterOrderInputs = await ReadRosterReadWarmupWorkAsync(
                configuration, leases, cancellationToken)
            .ConfigureAwait(false);
        var scopes = paired.Concat(roster).Concat(rosterOrderInputs).ToArray();
        // Drops any preparation record whose scope is not in this pass's work. Because scopes hash
        // the lease token, expiry and revisions, a renewed lease's old record is removed here.
        foreach (var staleScope in _operatorPreparations.Keys.Except(
                     scopes.Select(value => value.Scope)))
            _operatorPreparations.TryRemove(staleScope, out _);
        foreach (var staleScope in _rosterPreparedAt.Keys.Except(
                     scopes.Select(value => value.Scope)))
            _rosterPreparedAt.TryRemove(staleScope, out _);
        foreach (var staleScope in _rosterAttemptedAt.Keys.Except(
                     scopes.Select(value => value.Scope)))
            _rosterAttemptedAt.TryRemove(staleScope, out _);
        return scopes;
    }

    /// <summary>
    /// Builds the roster work. It starts a background roster refresh if none is running, then
    /// selects cached warm leases that no pairing covers and that are not on busy terminals, and
    /// plans each one into a work item.
    /// </summary>
    private async Task<IReadOnlyList<HybridEdgeOperationalWarmupWork>> ReadRosterWarmupWorkAsync(
        Configuration configuration,
        IReadOnlyList<LocalNodeDeviceLeaseValidationResult> paired, CancellationToken cancellationToken)
    {
        if (_hybridEdgeOfflineRosterLeaseService is not { } roster ||
            _deviceLeaseService is not { } devices) return [];
        // The remote read must not delay the pass that applies the cached
        // result below. One refresh runs at a time.
        if (Interlocked.CompareExchange(ref _rosterLeaseRefreshRunning, 1, 0) == 0)
        {
            // Started with CancellationToken.None so the task always reaches its finally and
            // clears the running flag; the refresh itself still observes the caller's token. When
            // the refresh returns true, the warmup loop is woken.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (await roster.RefreshIfDueAsync(
                            token => devices.ReadRecentPairedDeviceIdsAsync(
                                4,
                                HybridEdgeOfflineRosterLeaseService.RecentDeviceWindow,
                                token), cancellationToken,
                            devices.RenewPairedPrincipalsFromRosterAsync).ConfigureAwait(false))
                        WakeOperationalWarmup();
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception exception) when (
                    exception is not OutOfMemoryException and
                    not StackOverflowException and not AccessViolationException)
                {
                    // A cancellation not caused by the caller's token, and any other non-fatal
                    // failure, is only logged at debug. Once the flag clears, a later pass may
                    // start another refresh.
                    _logger.LogDebug(exception, "Offline roster lease refresh deferred.");
                }
                finally
                {
                    // Cleared in finally so that a failed or cancelled refresh cannot leave the
                    // gate shut.
                    Volatile.Write(ref _rosterLeaseRefreshRunning, 0);
                }
            }, CancellationToken.None);
        }
        // User IDs are lowercased on both sides of the match, so a pairing and a roster entry that
        // differ only in case count as the same staff member.
        var covered = paired.Select(lease => (lease.DeviceId,
                UserId: lease.UserId?.ToLowerInvariant()))
            .ToHashSet();
        var warmLeases = await roster.ReadWarmLeasesAsync(cancellationToken).ConfigureAwait(false);
        // Busy terminals are read over a two-minute window. Under the simple trust policy the set
        // stays empty and nothing is skipped.
        var busyDevices = RosterSkipsTerminalsInUse(configuration)
            ? (await devices.ReadRecentPairedDeviceIdsAsync(
                128,
                RosterBusyTerminalWindow, cancellationToken).ConfigureAwait(false)).ToHashSet(
                StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        var selected = PlanRosterWarmLeases(
            SelectRosterWarmLeases(
                warmLeases,
                covered,
                busyDevices,
                out var skippedDevices,
                out var skippedStaff),
            paired);
        // Logs at most once every ten minutes while terminals are being skipped.
        if (skippedDevices > 0 &&
            Stopwatch.GetElapsedTime(
                Interlocked.Read(ref _rosterBusySkipLoggedAt)) >= RosterBusySkipLogInterval)
        {
            Interlocked.Exchange(ref _rosterBusySkipLoggedAt, Stopwatch.GetTimestamp());
            _logger.LogInformation(
                "Roster preparation skips terminals in use. Devices={Devices}, Staff={Staff}",
                skippedDevices, skippedStaff);
        }
        LogRosterHeldCopiesIfDue();
        return selected.Select(planned =>
        {
            // The prefix makes the order and no-order plans distinct scopes. A lease moving
            // between plans therefore starts with no prepared record, and its old record is
            // pruned.
            var scope = (planned.PrepareOrderCreate ? "roster:" : "roster-without-order:") +
                CreateOperationalWarmupScope(configuration, planned.Lease);
            return new HybridEdgeOperationalWarmupWork(
                scope,
                token => PrewarmRosterOperatorAsync(
                    scope, planned.Lease, planned.PrepareOrderCreate, token));
        }).ToArray();
    }

    // A roster lease on a terminal that holds exactly one paired lease is
    // joined with that pairing and prepares order creation; any other
    // roster lease is prepared without it.
    internal static IReadOnlyList<LocalNodeHostService.RosterWarmLease> PlanRosterWarmLeases(
        IReadOnlyList<LocalNodeDeviceLeaseValidationResult> selected,
        IReadOnlyList<LocalNodeDeviceLeaseValidationResult> paired)
    {
        // Devices with two or more paired leases are dropped, so their roster leases never join a
        // pairing. Example: paired leases (D1,a), (D2,b), (D2,c) give pairings {D1: a}; a roster
        // lease on D1 may join a, while one on D2 is planned without order creation.
        var pairings = paired.Where(lease => lease.DeviceId is not null).GroupBy(
                lease => lease.DeviceId!, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        return selected.Select(lease =>
        {
            // If ForRosterOnPairedTerminal returns null, the lease falls back to a plan without
            // order creation.
            if (lease.DeviceId is not null &&
                pairings.TryGetValue(lease.DeviceId, out var pairing) &&
                LocalNodeDeviceLeaseValidationResult.ForRosterOnPairedTerminal(
                    lease, pairing) is { } joined)
                return new LocalNodeHostService.RosterWarmLease(joined, true);
            return new LocalNodeHostService.RosterWarmLease(lease, false);
        }).ToArray();
    }

    // Leases already covered by a pairing are left out; those on busy
    // terminals are counted and skipped.
    internal static IReadOnlyList<LocalNodeDeviceLeaseValidationResult> SelectRosterWarmLeases(
        IReadOnlyList<LocalNodeDeviceLeaseValidationResult> roster,
        IReadOnlySet<(string? DeviceId, string? UserId)> covered,
        IReadOnlySet<string> busyDevices,
        out int skippedDevices,
        out int skippedStaff)
    {
        // Example: roster (D1,u1), (D1,u2), (D2,u1) with nothing covered and D1 busy. The two D1
        // leases are removed, giving skippedDevices 1 and skippedStaff 2, and only (D2,u1) is
        // returned.
        var selectable = roster
            .Where(lease => !covered.Contains((lease.DeviceId, lease.UserId?.ToLowerInvariant())))
            .ToArray();
        // These are the leases on busy devices; they are counted and then removed from the result.
        var selected = selectable.Where(lease => lease.DeviceId is { } deviceId &&
                busyDevices.Contains(deviceId))
            .ToArray();
        skippedDevices = selected.Select(lease => lease.DeviceId).Distinct(StringComparer.Ordinal).Count();
        skippedStaff = selected.Select(lease => lease.UserId?.ToLowerInvariant()).Distinct(StringComparer.Ordinal).Count();
        // Except also removes duplicate leases under the lease type's equality.
        return selectable.Except(selected).ToArray();
    }

    /// <summary>
    /// Returns true without preparing when the scope was prepared within 15 minutes, was attempted
    /// within 2 minutes, or its terminal is busy. Otherwise it stamps the attempt and reports
    /// whether preparation left no gaps.
    /// </summary>
    private async Task<bool> PrewarmRosterOperatorAsync(string scope,
        LocalNodeDeviceLeaseValidationResult lease,
        bool prepareOrderCreate,
        CancellationToken cancellationToken)
    {
        if (_rosterPreparedAt.TryGetValue(scope, out var preparedAt) &&
            Stopwatch.GetElapsedTime(preparedAt) < RosterPreparationInterval)
            return true;
        if (_rosterAttemptedAt.TryGetValue(scope, out var attemptedAt) &&
            Stopwatch.GetElapsedTime(attemptedAt) < RosterPreparationRetryInterval)
            return true;
        // The busy check repeats here because time passes between planning and running. A busy
        // terminal is skipped without stamping an attempt, so it is checked again on the next
        // pass.
        if (RosterSkipsTerminalsInUse(_configurationService.GetConfiguration()) &&
            lease.DeviceId is { } deviceId && _deviceLeaseService is { } devices &&
            (await devices.ReadRecentPairedDeviceIdsAsync(
                128,
                RosterBusyTerminalWindow, cancellationToken).ConfigureAwait(false))
                .Contains(deviceId, StringComparer.Ordinal)) return true;
        // Stamped before preparing, so a failing or throwing preparation is not retried until two
        // minutes have passed.
        _rosterAttemptedAt[scope] = Stopwatch.GetTimestamp();
        // The held-copy context covers the whole preparation and is disposed when the method
        // returns. A user ID that is not a GUID is passed as null.
        using var heldCopies = HybridEdgeRosterHeldCopies.Begin(
            lease.BusinessId is { } businessId ? businessId : null,
            Guid.TryParse(lease.UserId, out var userGuid) ? userGuid : null,
            lease.RoleVersion, lease.DeviceId);
        // The scope counts as prepared only when no gaps remain; otherwise
        // the next round retries after the retry interval.
        var orderInputRenewals = await ReadRosterOrderInputRenewalsAsync(lease, cancellationToken).ConfigureAwait(false);
        var gaps = await PrepareLocalOperatorAsync(lease, _hybridEdgePosOrderCreatePrefetchServiceV2, cancellationToken,
            prepareOrderCreate, orderInputRenewals).ConfigureAwait(false);
        if (gaps.Length == 0) _rosterPreparedAt[scope] = Stopwatch.GetTimestamp();
        return gaps.Length == 0;
    }

    // Logs the held-copy counters at most once per interval.
    private void LogRosterHeldCopiesIfDue()
    {
        // A compare-exchange on the last-logged timestamp lets only one concurrent caller write
        // the line per 30 minutes.
        var loggedAt = Interlocked.Read(ref _rosterHeldCopiesLoggedAt);
        if (Stopwatch.GetElapsedTime(loggedAt) < RosterHeldCopiesLogInterval ||
            Interlocked.CompareExchange(ref _rosterHeldCopiesLoggedAt,
                Stopwatch.GetTimestamp(), loggedAt) != loggedAt) return;
        var (held, filled, renewed, fetched) = HybridEdgeRosterHeldCopies.TakeCounts();
        _logger.LogInformation(
            "Roster copies of other staff, last 30 minutes (approximate): used as held {Held}, filled from another terminal {Filled}, revalidated at 3 hours {Renewed}, fetched because missing {FetchedMissing}.",
            held, filled, renewed, fetched);
    }

    // Terminals in use are skipped unless the simple trust policy is active.
    private static bool RosterSkipsTerminalsInUse(Configuration configuration) =>
        !HybridEdgeSimpleTrustPolicy.IsActiveFor(configuration);

    /// <summary>
    /// The scope is the uppercase hex SHA-256 of a JSON record of session and lease fields. Any
    /// change to one of them, such as a renewed lease token or a new expiry, produces a different
    /// 64-character scope.
    /// </summary>
    private static string CreateOperationalWarmupScope(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult lease)
    {
        var identity = JsonSerializer.SerializeToUtf8Bytes(new
        {
            configuration.DeviceSessionRevision,
            configuration.ApiUrl,
            // The configured device is part of the scope, so a re-pair
            // under another DeviceId starts a new scope.
            configuration.DeviceId,
            lease.BusinessId,
            lease.NodeId,
            LeaseDeviceId = lease.DeviceId,
            lease.UserId,
            lease.RoleVersion,
            lease.PermissionsHash,
            lease.LocalLeaseRevisionSha256,
            lease.PrincipalLeaseToken,
            lease.PrincipalLeaseExpiresAtUtc,
            lease.ManagedLanSessionId
        });
        try
        {
            // Only the hash leaves this method, never the raw lease token.
            return Convert.ToHexString(SHA256.HashData(identity));
        }
        finally
        {
            // Clears the serialized bytes, which include the principal lease token, whether or not
            // hashing throws.
            CryptographicOperations.ZeroMemory(identity);
        }
    }

    /// <summary>
    /// Terminals paired within this window count as active for operator preparation.
    /// </summary>
    private static readonly TimeSpan ActiveTerminalWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A terminal seen within this window is in use; roster preparation leaves it alone.
    /// </summary>
    private static readonly TimeSpan RosterBusyTerminalWindow = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RosterBusySkipLogInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A scope prepared without gaps is skipped for 15 minutes, while an attempt that left gaps is
    /// retried after 2 minutes.
    /// </summary>
    private static readonly TimeSpan RosterPreparationInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RosterPreparationRetryInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RosterHeldCopiesLogInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// A request slower than two seconds is logged, at most one line a minute.
    /// </summary>
    private static readonly long SlowRequestThresholdTicks = Stopwatch.Frequency * 2;
    /// <summary>
    /// Sixty seconds in Stopwatch ticks, added to a raw timestamp to schedule the next slow-request
    /// line.
    /// </summary>
    private static readonly long SlowRequestLogIntervalTicks = Stopwatch.Frequency * 60;

    /// <summary>
    /// The read phases recorded for read requests.
    /// </summary>
    private static readonly string[] ReadPhaseSeries =
    [
        "evidence.overlay",
        "evidence.command",
        "evidence.ack",
        "projection-entries.bundles",
        "projection-entries.rows",
        "inventory.projection-evidence.bundles",
        "inventory.projection-evidence.rows",
    ];

    /// <summary>
    /// The timing series a request belongs to: "read.*" for operational reads, "bundle.*" for edge
    /// bundles, "command" for operation intake; null for requests that are not timed.
    /// </summary>
    private static string? RequestTimingKind(LocalNodeHttpRequest request)
    {
        // The checks run in order. A path registered as an edge bundle is timed as a bundle even
        // if it also matches a read test, and a table read is never counted under read.orders or
        // read.operational.
        if (EdgeBundleTypesByPath.TryGetValue(request.Path, out var bundleType))
            return "bundle." + bundleType;
        if (IsHybridEdgeLocalOperationalTableReadRequest(request))
            return "read.table";
        if (IsHybridEdgeLocalOperationalOrderReadRequest(request) ||
            IsHybridEdgeLocalOperationalTerminalReceiptOrderReadRequest(request))
            return "read.orders";
        if (IsHybridEdgeOperationalReadRequest(request))
            return "read.operational";
        if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
            request.Path.Equals("/local-node/operations", StringComparison.OrdinalIgnoreCase))
            return "command";
        return null;
    }

    /// <summary>
    /// The query's parameter names, sorted, without their values (which may identify people or
    /// orders).
    /// </summary>
    private static string QueryKeys(string? query)
    {
        // Example: '?b=1&a=2&b=3&=x' splits into the keys b, a, b and an empty one. The empty key
        // is dropped, duplicates are removed and the rest is sorted, giving 'a,b'. A query of only
        // '?' yields '-'.
        if (string.IsNullOrEmpty(query))
            return "-";
        var keys = query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2)[0])
            .Where(key => key.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        return keys.Length == 0 ? "-" : string.Join(',', keys);
    }

    /// <summary>
    /// Forgets what roster preparation observed, so every staff member is a candidate again.
    /// </summary>
    private void NoteRosterMayHaveChanged()
    {
        // Clearing both timestamp maps lets every roster scope prepare on the next pass, and the
        // read-staff fingerprint is reset to null.
        _rosterPreparedAt.Clear();
        _rosterAttemptedAt.Clear();
        Volatile.Write(ref _rosterReadStaffFingerprint, null);
    }

    /// <summary>
    /// The read bundles kept warm for every rostered operator, so a staff member switching
    /// terminals finds the screens readable offline.
    /// </summary>
    private static readonly string[] RosterReadBundleTypes =
    [
        "pos-floor-screen-read-v1",
        "pos-cash-read-v1",
        "pos-customer-read-v1",
        "pos-payments-read-v1",
    ];

    /// <summary>
    /// One read-preparation unit per valid lease in the configured scope. A unit reads each read
    /// bundle the lease may hold from the verified cache and queues a refresh for the ones
    /// missing, at most RosterReadMaximumFetchesPerAttempt per attempt.
    /// </summary>
    private Task<IReadOnlyList<HybridEdgeOperationalWarmupWork>> ReadRosterReadWarmupWorkAsync(
        Configuration configuration,
        IReadOnlyList<LocalNodeDeviceLeaseValidationResult> leases,
        CancellationToken cancellationToken)
    {
        // Runs synchronously despite the Task signature. It throws on a cancelled token and
        // returns no work when there is no bundle acquisition.
        cancellationToken.ThrowIfCancellationRequested();
        if (_edgeBundleAcquisition is null)
            return Task.FromResult<IReadOnlyList<HybridEdgeOperationalWarmupWork>>([]);
        // Unlike operator preparation, there is no active-terminal or lease-token filter here.
        // Every valid lease of this business and node gets read preparation.
        var work = leases
            .Where(lease => lease.IsValid &&
                lease.BusinessId == configuration.BusinessId &&
                lease.NodeId == configuration.LocalNode?.NodeId)
            .Select(lease =>
            {
                // The prefix keeps read scopes apart from the operator and roster scopes built
                // from the same lease.
                var scope = RosterReadScopePrefix + CreateOperationalWarmupScope(configuration, lease);
                return new HybridEdgeOperationalWarmupWork(
                    scope,
                    token => PrepareRosterReadsAsync(lease, token));
            })
            .ToArray();
        return Task.FromResult<IReadOnlyList<HybridEdgeOperationalWarmupWork>>(work);
    }

    private async Task<bool> PrepareRosterReadsAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // Returns false without reading anything when there is no acquisition, no trusted time, or
        // no request for this lease.
        var acquisition = _edgeBundleAcquisition;
        var trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (acquisition is null ||
            trustedNow is null ||
            !TryCreateEdgeBundleAcquisitionRequest(lease, trustedNow.Value, out var request, out _) ||
            request is null)
        {
            return false;
        }

        request = request.WithTrustedRequestUtc(trustedNow.Value);
        var fetches = 0;
        var complete = true;
        foreach (var bundleType in RosterReadBundleTypes)
        {
            // A bundle type the request is not valid for does not count as a gap.
            if (!request.IsValidForBundleType(bundleType))
                continue;
            var cached = await acquisition.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
            if (cached.IsAvailable)
                continue;
            complete = false;
            // The check uses the value before the increment. With a limit of 2, the first two
            // misses are queued and the third stops the loop, leaving later bundle types unread
            // until the next attempt.
            if (fetches++ >= RosterReadMaximumFetchesPerAttempt)
                break;
            QueueNormalEdgeBundleCacheMissRefresh(request, bundleType, lease, cached, false);
        }

        // All units share this one field, so the last unit to finish sets it: its timestamp when
        // it found no gaps, otherwise 0.
        Interlocked.Exchange(ref _rosterReadNoGapsAt, complete ? Stopwatch.GetTimestamp() : 0);
        return complete;
    }
}
