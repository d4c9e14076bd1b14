/*
 * Runs a single background long-poll loop against Cloud's order-heads endpoint and turns each
 * answer, failure or status into a Wait that decides when the next GET goes out. Start resets the
 * memory-only cursor and launches RunAsync, which repeats TurnAsync, the OnWait hook and WaitAsync
 * until its token is cancelled. TurnAsync checks pairing, pause state and the cursor, sends the
 * GET, and routes a 200 through ReadBoundedAsync, TryReadAnswer and OnAnswerAsync. Other outcomes
 * go to the 401/403 pause, the 404 retry, the jittered error ladder or the network ladder. Resyncs
 * ask for a throttled feed refresh on the thread pool, coordinated through _feedGate, and
 * per-minute counters are logged as a summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Long-polls Cloud's <c>/api/bridge/order-heads</c> endpoint for order heads
    /// changed elsewhere.
    /// <para>
    /// Each GET asks Cloud to hold for up to <c>waitMs</c> (25000). The bridge gives
    /// the exchange 35 s on the named <c>RenbeVexOrderHeads</c> client. A <c>200</c>
    /// with zero heads after a long enough hold asks again at once. One loop, no timer.
    /// </para>
    /// <para>
    /// The cursor is memory-only. A restart or a pairing change sends the next GET
    /// without a cursor and adopts the first cursor Cloud returns. <c>resync=true</c>
    /// advances the cursor and asks for a waiting-feed refresh; no heads are read from
    /// that answer. Three resyncs inside 30 seconds are counted as an error.
    /// </para>
    /// <para>
    /// Heads are handed to the observer; this type owns only Cloud's end and the schedule.
    /// </para>
    /// </summary>
    internal sealed class HybridEdgeCloudOrderHeadPollerV1 : IDisposable
    {
        /// <summary>
        /// Every poll asks the factory for a client by this name, so any settings registered under
        /// the name apply to each GET.
        /// </summary>
        internal const string ClientName = "RenbeVexOrderHeads";

        /// <summary>
        /// Head answers per minute above which the poller waits longer between GETs.
        /// Empty answers are not counted.
        /// </summary>
        internal const int BusyAnswersPerMinute = 60;

        /// <summary>This many resyncs inside 30 seconds are counted as a polling error.</summary>
        internal const int ResyncsCountedAsError = 3;

        /// <summary>Error-ladder jitter: 20%.</summary>
        internal const double ErrorJitter = 0.2;

        /// <summary><c>waitMs</c> asked of Cloud; within the 35-second transport deadline.</summary>
        private const int WaitMs = 25000;

        /// <summary>
        /// Each exchange gets its own timeout source of this length on the injected TimeProvider,
        /// linked into the send and the body read, so a hung connection ends as a network failure
        /// rather than a hang.
        /// </summary>
        internal static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(35);
        /// <summary>
        /// Wait used when the configuration cannot yet produce an endpoint, scope and token; no
        /// request is sent and no ladder moves.
        /// </summary>
        internal static readonly TimeSpan UnpairedCheck = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Normal pause after an answer that carried heads, while the rate of head answers stays at
        /// or below BusyAnswersPerMinute.
        /// </summary>
        internal static readonly TimeSpan HeadsDelay = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Used instead of HeadsDelay once more than 60 head answers fall inside the last minute.
        /// </summary>
        internal static readonly TimeSpan BusyHeadsDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Threshold for an empty 200: if Cloud held it at least 1000 ms the next GET goes out at
        /// once, otherwise the poller waits FastEmptyDelay; for example an empty answer after 800
        /// ms waits 1 s.
        /// </summary>
        internal static readonly TimeSpan HeldEnough = TimeSpan.FromSeconds(1);
        internal static readonly TimeSpan FastEmptyDelay = TimeSpan.FromSeconds(1);
        internal static readonly TimeSpan ResyncDelay = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Sliding window for counting resyncs; an entry is dropped once it is strictly more than
        /// 30 s older than the newest.
        /// </summary>
        internal static readonly TimeSpan ResyncWindow = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Error ladder base: 5, 10, 20, 40 s, then capped at ErrorMaximumDelay, each multiplied by
        /// the jitter factor.
        /// </summary>
        internal static readonly TimeSpan ErrorFirstDelay = TimeSpan.FromSeconds(5);
        internal static readonly TimeSpan ErrorMaximumDelay = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Network ladder: the step index is clamped to the last entry, so consecutive failures
        /// wait 1, 2, 5, 5, 5 s and so on.
        /// </summary>
        internal static readonly TimeSpan[] NetworkDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];
        /// <summary>
        /// A 401 or 403 sets the pause end this far ahead; the paused loop wakes at most every
        /// PauseCheck so a pairing change is noticed within about 5 s.
        /// </summary>
        internal static readonly TimeSpan PauseFor = TimeSpan.FromMinutes(10);
        internal static readonly TimeSpan PauseCheck = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Retry interval after a 404; the informational log for it is written once per poller
        /// instance.
        /// </summary>
        internal static readonly TimeSpan MissingEndpointRetry = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Minimum spacing between two feed refreshes, measured from the last one that ran;
        /// FeedRefreshJitter adds between 0 and 3 s on top.
        /// </summary>
        internal static readonly TimeSpan FeedRefreshEvery = TimeSpan.FromSeconds(10);
        internal static readonly TimeSpan FeedRefreshJitter = TimeSpan.FromSeconds(3);
        /// <summary>
        /// How long ErrorWait must keep being reached without a ladder reset before the single
        /// warning is logged.
        /// </summary>
        internal static readonly TimeSpan ErrorStreakWarning = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Wait taken after TurnAsync throws something other than a lifetime cancellation.
        /// </summary>
        internal static readonly TimeSpan FaultPause = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Interval of the summary log and also the window used to count head answers for the busy
        /// rate.
        /// </summary>
        internal static readonly TimeSpan SummaryEvery = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Loop faults are logged as warnings at most this often; faults in between go to debug
        /// level.
        /// </summary>
        internal static readonly TimeSpan FaultWarningEvery = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Web defaults make property matching case-insensitive with camelCase names when reading
        /// Cloud's JSON.
        /// </summary>
        private static readonly JsonSerializerOptions AnswerJson = new(JsonSerializerDefaults.Web);

        private readonly ConfigurationService _configuration;
        private readonly IHttpClientFactory _httpClients;
        /// <summary>
        /// Receives the validated heads of an answer; the returned observation counters are added
        /// into the current summary.
        /// </summary>
        private readonly Func<IReadOnlyList<HybridEdgeBridgeOrderHeadV1>, CancellationToken, Task<HybridEdgeCloudOrderHeadObservationV1>> _observe;
        /// <summary>
        /// Called on every 200 status before the body is read or validated.
        /// </summary>
        private readonly Action _endSilence;
        /// <summary>
        /// Never called from the loop directly; RequestFeedRefresh schedules it after throttling.
        /// </summary>
        private readonly Action _requestFeedRefresh;
        /// <summary>
        /// Read on each turn; the returned task becomes WakeOn for network waits, and when null
        /// those waits run their full length.
        /// </summary>
        private readonly Func<Task>? _recoveryCurrent;
        /// <summary>
        /// Reads a running total; the summary logs its growth since the previous summary.
        /// </summary>
        private readonly Func<long> _phantomCount;
        private readonly TimeProvider _time;
        private readonly ILogger _logger;
        /// <summary>
        /// Expected to return values in [0, 1); drives error jitter and feed-refresh jitter.
        /// </summary>
        private readonly Func<double> _random;
        /// <summary>
        /// Guards _loop, _loopCancellation and _disposed across Start, Dispose and IsRunning.
        /// </summary>
        private readonly object _lifecycle = new();
        /// <summary>
        /// Guards _lifetime, _feedRefreshWaiting and _lastFeedRefreshTicks, which the loop and
        /// refresh tasks touch from different threads.
        /// </summary>
        private readonly object _feedGate = new();
        /// <summary>
        /// TimeProvider timestamps of recent resync answers, pruned to ResyncWindow on each resync.
        /// </summary>
        private readonly Queue<long> _resyncs = new();
        /// <summary>Head answers inside the last minute; resync answers do not count here.</summary>
        private readonly Queue<long> _headAnswers = new();
        /// <summary>
        /// Token of the current loop; refresh tasks capture it and compare it later to tell whether
        /// Start has replaced the loop since.
        /// </summary>
        private CancellationToken _lifetime = CancellationToken.None;
        private CancellationTokenSource? _loopCancellation;
        private Task? _loop;
        private bool _disposed;
        /// <summary>
        /// Null makes the next GET omit the after parameter, and the cursor from the following
        /// valid answer is adopted.
        /// </summary>
        private string? _cursor;
        /// <summary>
        /// Pairing snapshot from the previous turn; a change between turns clears the cursor and
        /// any pause.
        /// </summary>
        private BridgeDeviceSessionEvidence? _evidence;
        /// <summary>
        /// TimeProvider timestamp at which a 401/403 pause ends; null when not paused.
        /// </summary>
        private long? _pausedUntilTicks;
        /// <summary>
        /// Steps taken on the error ladder since the last reset; ErrorWait caps the exponent it
        /// derives from this at 10.
        /// </summary>
        private int _errorStep;
        private int _networkStep;
        /// <summary>
        /// Timestamp of the first ErrorWait since the last reset; drives the five-minute warning.
        /// </summary>
        private long? _errorStreakStartTicks;
        private bool _errorStreakWarned;
        private bool _missingEndpointLogged;
        private long? _lastFaultWarningTicks;
        /// <summary>
        /// True while a delayed refresh task is pending, so further requests return without
        /// scheduling another.
        /// </summary>
        private bool _feedRefreshWaiting;
        private long? _lastFeedRefreshTicks;
        /// <summary>
        /// Counters for the current summary minute; replaced by a fresh instance after each summary
        /// check that fires.
        /// </summary>
        private Summary _summary = new();
        private long _summaryStartTicks;
        private long _summaryPhantomBase;
        /// <summary>
        /// Counts every GET attempt, including ones that fail without a response.
        /// </summary>
        private long _polls;
        private long _feedRefreshes;

        /// <summary>
        /// Adapts the concrete collaborators into delegates; the null checks inside the argument
        /// list run before the phantom lambda is built, so that lambda closes over a non-null marks
        /// instance, and recovery.Current is re-read on every turn.
        /// </summary>
        internal HybridEdgeCloudOrderHeadPollerV1(
            ConfigurationService configuration,
            IHttpClientFactory httpClients,
            HybridEdgeCloudOrderHeadObserverV1 observer,
            HybridEdgeCloudBehindOrderMarksV1 marks,
            HybridEdgeLocalCurrentStateBootstrapWorkerV1 feed,
            BridgeCloudRecoverySignal? recovery,
            TimeProvider time,
            ILogger<HybridEdgeCloudOrderHeadPollerV1> logger)
            : this(
                configuration,
                httpClients,
                (observer ?? throw new ArgumentNullException(nameof(observer))).ObserveAsync,
                (marks ?? throw new ArgumentNullException(nameof(marks))).EndSilence,
                (feed ?? throw new ArgumentNullException(nameof(feed))).RequestRefresh,
                recovery is null ? null : () => recovery.Current,
                () => marks.PhantomLowered,
                time,
                logger)
        {
        }

        /// <summary>
        /// Main constructor; phantomCount, time, logger and random fall back to zero, the system
        /// clock, a no-op logger and Random.Shared when null.
        /// </summary>
        internal HybridEdgeCloudOrderHeadPollerV1(
            ConfigurationService configuration,
            IHttpClientFactory httpClients,
            Func<IReadOnlyList<HybridEdgeBridgeOrderHeadV1>, CancellationToken, Task<HybridEdgeCloudOrderHeadObservationV1>> observe,
            Action endSilence,
            Action requestFeedRefresh,
            Func<Task>? recoveryCurrent,
            Func<long>? phantomCount,
            TimeProvider time,
            ILogger logger,
            Func<double>? random = null)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _httpClients = httpClients ?? throw new ArgumentNullException(nameof(httpClients));
            _observe = observe ?? throw new ArgumentNullException(nameof(observe));
            _endSilence = endSilence ?? throw new ArgumentNullException(nameof(endSilence));
            _requestFeedRefresh = requestFeedRefresh ?? throw new ArgumentNullException(nameof(requestFeedRefresh));
            _recoveryCurrent = recoveryCurrent;
            // Without a source, every summary logs phantom=0.
            _phantomCount = phantomCount ?? (static () => 0L);
            _time = time ?? TimeProvider.System;
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
            _random = random ?? Random.Shared.NextDouble;
        }

        /// <summary>Hook invoked with each computed wait before it is taken.</summary>
        internal Action<Wait>? OnWait { get; set; }

        /// <summary>
        /// Interlocked and volatile reads let other threads read these values while the loop writes
        /// them.
        /// </summary>
        internal long Polls => Interlocked.Read(ref _polls);
        internal long FeedRefreshes => Interlocked.Read(ref _feedRefreshes);
        internal string? Cursor => Volatile.Read(ref _cursor);
        /// <summary>
        /// True only while a loop task exists and has not completed; a cancelled loop still counts
        /// until it actually exits.
        /// </summary>
        internal bool IsRunning
        {
            get
            {
                lock (_lifecycle)
                {
                    var loop = _loop;
                    return loop is not null && !loop.IsCompleted;
                }
            }
        }

        /// <summary>
        /// Raw TimeProvider timestamp units, not TimeSpan ticks; every *Ticks field holds this
        /// unit.
        /// </summary>
        private long Now => _time.GetTimestamp();

        /// <summary>
        /// Converts a span into timestamp units; with a frequency of 10,000,000 per second, 5 s
        /// becomes 50,000,000.
        /// </summary>
        private long Ticks(TimeSpan span) => (long)(span.TotalSeconds * _time.TimestampFrequency);

        /// <summary>
        /// Inverse of Ticks, used for pause remainders, hold times and refresh delays.
        /// </summary>
        private TimeSpan Span(long ticks) => TimeSpan.FromSeconds((double)ticks / _time.TimestampFrequency);

        /// <summary>
        /// Does nothing after Dispose, and nothing while a loop runs whose token source and
        /// lifetime are both uncancelled; otherwise it replaces the token source, resets cursor,
        /// pairing and pause state, and starts a new loop.
        /// </summary>
        internal void Start(CancellationToken hostLifetime)
        {
            CancellationToken lifetime;
            lock (_lifecycle)
            {
                if (_disposed)
                {
                    return;
                }

                var loop = _loop;
                if (loop is not null && !loop.IsCompleted)
                {
                    var loopCancellation = _loopCancellation;
                    if (loopCancellation is not null
                        && !loopCancellation.IsCancellationRequested
                        && !_lifetime.IsCancellationRequested)
                    {
                        return;
                    }
                }

                // The previous source is disposed before a new one linked to hostLifetime is
                // created; a prior loop that has not yet exited keeps its own token.
                _loopCancellation?.Dispose();
                var cancellation = CancellationTokenSource.CreateLinkedTokenSource(hostLifetime);
                _loopCancellation = cancellation;
                lifetime = cancellation.Token;
                // The new lifetime is published under _feedGate, and clearing the pending flag
                // lets the new loop ask for a refresh even if an older task still holds it; that
                // older task will not clear the flag because its captured lifetime no longer
                // matches.
                lock (_feedGate)
                {
                    _lifetime = lifetime;
                    _feedRefreshWaiting = false;
                }

                _cursor = null;
                _evidence = null;
                _pausedUntilTicks = null;
                // Started with CancellationToken.None so the task always runs; RunAsync itself
                // watches the lifetime token.
                _loop = Task.Run(() => RunAsync(lifetime), CancellationToken.None);
            }
        }

        /// <summary>
        /// Only cancels the loop's token; it neither waits for the loop to finish nor disposes the
        /// token source.
        /// </summary>
        public void Dispose()
        {
            lock (_lifecycle)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                try
                {
                    // Cancel can throw ObjectDisposedException if the source was already disposed,
                    // which is swallowed here.
                    _loopCancellation?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // The source may already be disposed.
                }
            }
        }

        /// <summary>
        /// Each iteration computes one Wait, shows it to the hook and takes it; the summary
        /// baseline is set once per loop start.
        /// </summary>
        private async Task RunAsync(CancellationToken lifetime)
        {
            _logger.LogInformation("Order heads: started.");
            _summaryStartTicks = Now;
            _summaryPhantomBase = _phantomCount();
            while (!lifetime.IsCancellationRequested)
            {
                Wait wait;
                try
                {
                    wait = await TurnAsync(lifetime).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
                {
                    var now = Now;
                    // The first fault always warns; a second fault 40 s after a warning only logs
                    // at debug, one 60 s later warns again.
                    if (_lastFaultWarningTicks is not { } fault || now - fault >= Ticks(FaultWarningEvery))
                    {
                        _lastFaultWarningTicks = now;
                        _logger.LogWarning(exception, "Order heads: loop fault; it goes on in {Seconds} s.", (int)FaultPause.TotalSeconds);
                    }
                    else
                    {
                        _logger.LogDebug(exception, "Order heads: loop fault.");
                    }

                    wait = new Wait(FaultPause, Reason: "fault");
                }

                try
                {
                    // The hook sees every wait, including zero-length ones, before it is taken.
                    OnWait?.Invoke(wait);
                }
                catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
                {
                    // A failing hook must not stop the loop.
                }

                try
                {
                    await WaitAsync(wait, lifetime).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A zero or negative delay returns at once after a cancellation check, which is how a held
        /// empty answer leads straight into the next GET.
        /// </summary>
        private async Task WaitAsync(Wait wait, CancellationToken lifetime)
        {
            if (wait.Delay <= TimeSpan.Zero)
            {
                lifetime.ThrowIfCancellationRequested();
                return;
            }

            if (wait.WakeOn is null)
            {
                await Task.Delay(wait.Delay, _time, lifetime).ConfigureAwait(false);
                return;
            }

            // A separate linked source lets the wake cancel only this delay without touching the
            // loop's lifetime.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            var delay = Task.Delay(wait.Delay, _time, linked.Token);
            // WhenAny completes when the wake task ends in any state, including faulted, so any
            // completion of the wake cuts the wait short.
            if (!ReferenceEquals(await Task.WhenAny(delay, wait.WakeOn).ConfigureAwait(false), delay))
            {
                await linked.CancelAsync().ConfigureAwait(false);
                _logger.LogDebug("Order heads: woken by Cloud answering again.");
            }

            try
            {
                // Awaiting the delay observes its outcome; a cancellation caused by the wake is
                // swallowed, while a lifetime cancellation propagates.
                await delay.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
            {
                // The wake ended the delay early.
            }

            lifetime.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Steps run in order: summary check, pairing, pause, then the request; checking pairing
        /// before the pause is what lets a pairing change lift a 401/403 pause at once.
        /// </summary>
        private async Task<Wait> TurnAsync(CancellationToken lifetime)
        {
            MaybeWriteSummary();
            var configuration = _configuration.GetConfiguration();
            // Without an endpoint, scope and token no request is made; the cursor, pause and
            // ladders stay as they are.
            if (!HybridEdgeLocalCurrentOrderHistoryCloudClientV1.TryPrepare(configuration, out Uri? endpoint, out var scope, out string? token))
            {
                return new Wait(UnpairedCheck, Reason: "unpaired");
            }

            var evidence = BridgeDeviceSessionEvidence.Capture(configuration);
            // Compared with the evidence type's own inequality; the first capture after Start
            // finds null and only records the evidence.
            if (_evidence != evidence)
            {
                // Only a real change from an earlier snapshot clears the cursor, since Start has
                // already cleared it for the first one.
                if (_evidence is not null)
                {
                    _cursor = null;
                    if (_pausedUntilTicks is not null)
                    {
                        _logger.LogInformation("Order heads: resumed (pairing changed).");
                    }
                }

                _evidence = evidence;
                _pausedUntilTicks = null;
            }

            // While paused, each wait is the smaller of the remaining time and PauseCheck; 12 s
            // remaining waits 5 s, 3 s remaining waits 3 s.
            if (_pausedUntilTicks is { } pausedUntil)
            {
                var now = Now;
                if (now < pausedUntil)
                {
                    var remaining = Span(pausedUntil - now);
                    return new Wait(remaining < PauseCheck ? remaining : PauseCheck, Reason: "paused");
                }

                _pausedUntilTicks = null;
                _logger.LogInformation("Order heads: resumed.");
            }

            // A recovery signal can cut a network back-off short.
            var wake = _recoveryCurrent?.Invoke();
            // Captured so TryReadAnswer checks advancement against the cursor actually sent, not
            // one changed later.
            var requestCursor = _cursor;
            var uri = BuildUri(endpoint!, requestCursor);
            var started = Now;
            Interlocked.Increment(ref _polls);
            // The exchange timeout and the host lifetime are linked so either one aborts the send
            // and the body read.
            using var exchange = new CancellationTokenSource(ClientTimeout, _time);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime, exchange.Token);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("X-Bridge-Device-Token", token);
            request.Headers.TryAddWithoutValidation("X-RenbeVex-Edge-Local-Device-Id", scope!.LocalDeviceId);
            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead returns once headers arrive, leaving the body to the bounded
                // reader below.
                response = await _httpClients.CreateClient(ClientName).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception) when (IsNoResponse(exception))
            {
                return NoResponse(wake, exception);
            }

            using (response)
            {
                var status = (int)response.StatusCode;
                if (status == 200)
                {
                    // Any 200 counts as Cloud answering, even if its body is later rejected.
                    _endSilence();
                    byte[]? body;
                    try
                    {
                        body = await ReadBoundedAsync(response, linked.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception exception) when (IsNoResponse(exception))
                    {
                        return NoResponse(wake, exception);
                    }

                    // A body that arrived resets the network ladder even when invalid; invalid
                    // bodies still climb the error ladder.
                    _networkStep = 0;
                    // Hold time spans from just before the send to the end of the body read.
                    var heldMs = (long)Span(Now - started).TotalMilliseconds;
                    if (body is null)
                    {
                        _logger.LogDebug("Order heads: invalid answer (length or type).");
                        return ErrorWait(reason: "invalid");
                    }

                    if (!TryReadAnswer(body, requestCursor, out var answer, out var why))
                    {
                        _logger.LogDebug("Order heads: invalid answer ({Why}).", why);
                        return ErrorWait(reason: "invalid");
                    }

                    _logger.LogDebug("Order heads: poll 200, heads {Heads}, resync {Resync}, held {HeldMs} ms.", answer!.Heads.Count, answer.Resync, heldMs);
                    return await OnAnswerAsync(answer, heldMs, lifetime).ConfigureAwait(false);
                }

                // Cloud answered, so the network ladder starts over.
                _networkStep = 0;
                _logger.LogDebug("Order heads: poll {Status}.", status);
                switch (status)
                {
                    // Authorization failures clear the cursor and start a ten-minute pause; they
                    // leave the error ladder and error streak untouched.
                    case 401:
                    case 403:
                        _cursor = null;
                        _pausedUntilTicks = Now + Ticks(PauseFor);
                        _logger.LogInformation("Order heads: paused (status {Status}).", status);
                        return new Wait(PauseCheck, Reason: "paused");
                    // The flag is never cleared, so the informational log appears at most once per
                    // poller instance.
                    case 404:
                        if (!_missingEndpointLogged)
                        {
                            _missingEndpointLogged = true;
                            _logger.LogInformation("Cloud has no order-heads endpoint; asking again every 10 minutes.");
                        }

                        return new Wait(MissingEndpointRetry, Reason: "missing");
                    // A Retry-After value can lengthen the error wait but is capped at
                    // ErrorMaximumDelay inside ErrorWait.
                    case 429:
                        return ErrorWait(RetryAfter(response), "429");
                    default:
                        return ErrorWait(reason: status.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Every valid answer is counted; a resync and a normal answer then take separate paths
        /// that differ in cursor handling, ladder resets and wait choice.
        /// </summary>
        private async Task<Wait> OnAnswerAsync(HybridEdgeBridgeOrderHeadsResponseV1 answer, long heldMs, CancellationToken lifetime)
        {
            var now = Now;
            _summary.Answers++;
            if (answer.Resync)
            {
                // A resync adopts the cursor but carries no heads to observe.
                _cursor = answer.Cursor;
                _summary.Resyncs++;
                // Throttled and coalesced, so a burst of resyncs yields at most one pending
                // refresh.
                RequestFeedRefresh();
                _logger.LogInformation("Order heads: resync; feed refresh asked.");
                // Example: resyncs at 10 s, 20 s and 40 s still count as three at 40 s, because 30
                // s is not more than the window, giving an error wait; at 41 s the 10 s entry is
                // pruned and only two remain.
                _resyncs.Enqueue(now);
                while (_resyncs.Count > 0 && now - _resyncs.Peek() > Ticks(ResyncWindow))
                {
                    _resyncs.Dequeue();
                }

                // The ladders are not reset here, so repeated resync bursts climb the error
                // ladder.
                if (_resyncs.Count >= ResyncsCountedAsError)
                {
                    return ErrorWait(reason: "resyncs");
                }

                ResetLadders();
                return new Wait(ResyncDelay, Reason: "resync");
            }

            // A valid normal answer resets both ladders and the error streak before the cursor is
            // adopted.
            ResetLadders();
            _cursor = answer.Cursor;
            if (answer.Heads.Count == 0)
            {
                return heldMs >= (long)HeldEnough.TotalMilliseconds
                    ? new Wait(TimeSpan.Zero, Reason: "held")
                    : new Wait(FastEmptyDelay, Reason: "fast-empty");
            }

            // The cursor is already advanced before observation, so if the observer throws, the
            // fault path follows and these heads are not asked for again under the old cursor.
            var observation = await _observe(answer.Heads, lifetime).ConfigureAwait(false);
            Add(observation);
            // One timestamp per head answer, pruned to the last minute; the 61st head answer
            // within a minute switches the wait to BusyHeadsDelay.
            _headAnswers.Enqueue(now);
            while (_headAnswers.Count > 0 && now - _headAnswers.Peek() > Ticks(SummaryEvery))
            {
                _headAnswers.Dequeue();
            }

            return _headAnswers.Count > BusyAnswersPerMinute
                ? new Wait(BusyHeadsDelay, Reason: "heads-busy")
                : new Wait(HeadsDelay, Reason: "heads");
        }

        /// <summary>
        /// Called only after valid answers, so 401/403, 404 and network failures neither start nor
        /// end an error streak.
        /// </summary>
        private void ResetLadders()
        {
            _errorStep = 0;
            _networkStep = 0;
            _errorStreakStartTicks = null;
            _errorStreakWarned = false;
        }

        /// <summary>
        /// Delay is min(5 s * 2^n, 60 s) times a factor between 0.8 and 1.2; at step 0 with random
        /// 0.75 the factor is 1.1, giving 5.5 s, and from step 4 on the capped 60 s can become 48
        /// to 72 s.
        /// </summary>
        private Wait ErrorWait(TimeSpan? retryAfter = null, string reason = "")
        {
            var exponent = Math.Min(_errorStep, 10);
            _errorStep++;
            var delay = TimeSpan.FromMilliseconds(
                Math.Min(ErrorFirstDelay.TotalMilliseconds * Math.Pow(2, exponent), ErrorMaximumDelay.TotalMilliseconds)
                * (1 + (_random() * 2 - 1) * ErrorJitter));
            // Retry-After only lengthens the wait and is capped at 60 s; 30 s beats 5.5 s and is
            // used, 120 s becomes 60 s.
            if (retryAfter is { } retry && retry > delay)
            {
                delay = retry < ErrorMaximumDelay ? retry : ErrorMaximumDelay;
            }

            var now = Now;
            // The first error starts the streak; the warning fires once when a later error arrives
            // at least five minutes after that start.
            if (_errorStreakStartTicks is not { } start)
            {
                _errorStreakStartTicks = now;
            }
            else if (!_errorStreakWarned && now - start >= Ticks(ErrorStreakWarning))
            {
                _errorStreakWarned = true;
                _logger.LogWarning("Order heads: Cloud has answered errors for 5 minutes; other devices' changes arrive by the slower channels.");
            }

            return new Wait(delay, Reason: "error-" + reason);
        }

        /// <summary>
        /// Clamps the step to the table's last entry and attaches the recovery task so the wait can
        /// end early.
        /// </summary>
        private Wait NoResponse(Task? wake, Exception exception)
        {
            var step = NetworkDelays[Math.Min(_networkStep, NetworkDelays.Length - 1)];
            _networkStep++;
            _logger.LogDebug("Order heads: no response ({FailureType}); next poll in {Seconds} s.", exception.GetType().Name, step.TotalSeconds);
            return new Wait(step, wake, "network");
        }

        /// <summary>
        /// OperationCanceledException is included so an exchange timeout counts as no response;
        /// lifetime cancellations are filtered out earlier by the catch order at each call.
        /// </summary>
        private static bool IsNoResponse(Exception exception) =>
            exception is HttpRequestException or IOException or SocketException or OperationCanceledException;

        /// <summary>
        /// A delta is used as given; an absolute date is measured against the wall clock rather
        /// than the injected TimeProvider, and a past date yields zero, which never outweighs the
        /// computed delay.
        /// </summary>
        private static TimeSpan? RetryAfter(HttpResponseMessage response)
        {
            var header = response.Headers.RetryAfter;
            if (header?.Delta is { } delta)
            {
                return delta;
            }

            if (header?.Date is { } date)
            {
                var wait = date - DateTimeOffset.UtcNow;
                return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
            }

            return null;
        }

        /// <summary>
        /// The absolute path replaces the history endpoint's path while keeping its scheme, host
        /// and port; the cursor is escaped and sent as after before waitMs, or omitted when null.
        /// </summary>
        internal static Uri BuildUri(Uri historyEndpoint, string? cursor)
        {
            var waitMs = WaitMs.ToString(CultureInfo.InvariantCulture);
            var query = cursor is null
                ? "waitMs=" + waitMs
                : "after=" + Uri.EscapeDataString(cursor) + "&waitMs=" + waitMs;
            return new UriBuilder(new Uri(historyEndpoint, "/api/bridge/order-heads")) { Query = query }.Uri;
        }

        /// <summary>
        /// Returns null for a non-JSON media type, a declared length outside 1 to 65536, an empty
        /// body, or a body longer than 65536 bytes.
        /// </summary>
        private static async Task<byte[]?> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (response.Content.Headers.ContentLength is { } length && (length < 1 || length > 65536))
            {
                return null;
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // One byte beyond the limit is enough to detect an oversized body without reading the
            // rest of the stream.
            var buffer = new byte[65536 + 1];
            var total = 0;
            while (total < buffer.Length)
            {
                var count = await source.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false);
                if (count == 0)
                {
                    break;
                }

                total += count;
            }

            // The range copies only the bytes read into a new array of exactly that length.
            return total is 0 or > 65536 ? null : buffer[..total];
        }

        /// <summary>
        /// Contract-exact parser: the generation must be valid, the cursor must name
        /// that generation, a resync carries no heads, no more than 64 heads, and a
        /// non-empty reply must advance the cursor the request named.
        /// </summary>
        internal static bool TryReadAnswer(byte[] body, string? requestCursor, out HybridEdgeBridgeOrderHeadsResponseV1? answer, out string invalid)
        {
            // Checks run in a fixed order and the first failure names the reason that is logged.
            answer = null;
            invalid = string.Empty;
            HybridEdgeBridgeOrderHeadsResponseV1? parsed;
            try
            {
                // Both JSON syntax errors and unsupported shapes are reported as json.
                parsed = JsonSerializer.Deserialize<HybridEdgeBridgeOrderHeadsResponseV1>(body, AnswerJson);
            }
            catch (JsonException)
            {
                invalid = "json";
                return false;
            }
            catch (NotSupportedException)
            {
                invalid = "json";
                return false;
            }

            if (parsed is null)
            {
                invalid = "null";
                return false;
            }

            if (parsed.ContractVersion != 1)
            {
                invalid = "contract version";
                return false;
            }

            if (parsed.Generation is null || !HybridEdgeBridgeOrderHeadsContractV1.IsGeneration(parsed.Generation.AsSpan()))
            {
                invalid = "generation";
                return false;
            }

            // The cursor must parse and name the answer's generation.
            if (!HybridEdgeBridgeOrderHeadsContractV1.TryParseCursor(parsed.Cursor, out var cursorGeneration, out var cursorVersion)
                || !string.Equals(cursorGeneration, parsed.Generation, StringComparison.Ordinal))
            {
                invalid = "cursor";
                return false;
            }

            // A missing heads list is rejected even for a resync, which must carry an empty list.
            if (parsed.Heads is null || parsed.Heads.Count > 64)
            {
                invalid = "heads";
                return false;
            }

            if (parsed.Resync && parsed.Heads.Count != 0)
            {
                invalid = "resync with heads";
                return false;
            }

            // Each head must be non-null, have version 1 or more, and carry a sync id that parses
            // as a non-empty GUID.
            foreach (var head in parsed.Heads)
            {
                if (head is null
                    || head.Version < 1
                    || head.OrderStableSyncId is null
                    || !Guid.TryParse(head.OrderStableSyncId, out var id)
                    || id == Guid.Empty)
                {
                    invalid = "head";
                    return false;
                }
            }

            // A non-empty answer in the request's generation must advance the cursor.
            if (parsed.Heads.Count > 0
                && HybridEdgeBridgeOrderHeadsContractV1.TryParseCursor(requestCursor, out var requestGeneration, out var requestVersion)
                && string.Equals(requestGeneration, cursorGeneration, StringComparison.Ordinal)
                && cursorVersion <= requestVersion)
            {
                invalid = "did not advance";
                return false;
            }

            answer = parsed;
            return true;
        }

        /// <summary>
        /// Coalesces requests into at most one pending task and spaces runs FeedRefreshEvery apart
        /// plus jitter; with the last refresh 4 s ago the delay is 6 s plus 0 to 3 s, and with none
        /// yet only the jitter.
        /// </summary>
        internal void RequestFeedRefresh()
        {
            TimeSpan delay;
            CancellationToken refreshLifetime;
            lock (_feedGate)
            {
                if (_feedRefreshWaiting)
                {
                    return;
                }

                _feedRefreshWaiting = true;
                var now = Now;
                var refreshAt = _lastFeedRefreshTicks is { } last
                    ? last + Ticks(FeedRefreshEvery)
                    : now;
                delay = Span(Math.Max(0, refreshAt - now)) + TimeSpan.FromMilliseconds(_random() * FeedRefreshJitter.TotalMilliseconds);
                // The lifetime is captured at scheduling time so a later Start cannot be confused
                // with this task's loop.
                refreshLifetime = _lifetime;
            }

            // Runs on the thread pool so the caller returns immediately.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay, _time, refreshLifetime).ConfigureAwait(false);
                    refreshLifetime.ThrowIfCancellationRequested();
                    // The pending flag is cleared before the callback runs, so a request made
                    // during or after it schedules the next one.
                    lock (_feedGate)
                    {
                        _feedRefreshWaiting = false;
                        _lastFeedRefreshTicks = Now;
                    }

                    Interlocked.Increment(ref _feedRefreshes);
                    _requestFeedRefresh();
                }
                catch (OperationCanceledException)
                {
                    // The flag is cleared only if Start has not installed a new lifetime
                    // meanwhile, since Start already reset it and a newer task may own it.
                    lock (_feedGate)
                    {
                        if (_lifetime == refreshLifetime)
                        {
                            _feedRefreshWaiting = false;
                        }
                    }
                }
                catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException))
                {
                    lock (_feedGate)
                    {
                        if (_lifetime == refreshLifetime)
                        {
                            _feedRefreshWaiting = false;
                        }
                    }

                    // Callback failures are logged at debug and do not reach the caller.
                    LoggerMessage.Define(LogLevel.Debug, new EventId(9), "Order heads: feed refresh failed.")(_logger, exception);
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Adds one observation's counters into the current minute's summary.
        /// </summary>
        private void Add(HybridEdgeCloudOrderHeadObservationV1 observation)
        {
            _summary.Received += observation.Received;
            _summary.NotHeld += observation.NotHeld;
            _summary.Invalidated += observation.Invalidated;
            _summary.Asked += observation.RefreshAsked;
            _summary.Skipped += observation.RefreshSkipped;
            _summary.NotAbove += observation.NotAbove;
            _summary.Candidates += observation.Candidates;
            _summary.Marked += observation.Marked;
            _summary.Dropped += observation.Dropped;
            _summary.Cleared += observation.Cleared;
            _summary.Unread += observation.Unread;
        }

        /// <summary>
        /// Runs at the start of each turn; once a minute has passed it logs only if heads were
        /// received or unread, then starts a new window either way, so quiet windows are dropped.
        /// </summary>
        private void MaybeWriteSummary()
        {
            var now = Now;
            if (now - _summaryStartTicks < Ticks(SummaryEvery))
            {
                return;
            }

            var summary = _summary;
            var phantomTotal = _phantomCount();
            // The phantom count is the growth of the running total since the last window began.
            var phantom = phantomTotal - _summaryPhantomBase;
            if (summary.Received > 0 || summary.Unread > 0)
            {
                _logger.LogInformation(
                    "Order heads: answers={Answers}, received={Received}, notHeld={NotHeld}, invalidated={Invalidated}, refreshAsked={Asked}, refreshSkipped={Skipped}, notAbove={NotAbove}, candidates={Candidates}, marked={Marked}, dropped={Dropped}, cleared={Cleared}, phantom={Phantom}, unread={Unread}, resyncs={Resyncs}",
                    summary.Answers,
                    summary.Received,
                    summary.NotHeld,
                    summary.Invalidated,
                    summary.Asked,
                    summary.Skipped,
                    summary.NotAbove,
                    summary.Candidates,
                    summary.Marked,
                    summary.Dropped,
                    summary.Cleared,
                    phantom,
                    summary.Unread,
                    summary.Resyncs);
            }

            _summary = new Summary();
            _summaryStartTicks = now;
            _summaryPhantomBase = phantomTotal;
        }

        /// <summary>
        /// Plain counters mutated from the polling loop without locking.
        /// </summary>
        private sealed class Summary
        {
            internal int Answers;
            internal int Received;
            internal int NotHeld;
            internal int Invalidated;
            internal int Asked;
            internal int Skipped;
            internal int NotAbove;
            internal int Candidates;
            internal int Marked;
            internal int Dropped;
            internal int Cleared;
            internal int Unread;
            internal int Resyncs;
        }

        /// <summary>One pause between GETs and its label; the WakeOn task can end the pause early.</summary>
        internal readonly record struct Wait(TimeSpan Delay, Task? WakeOn = null, string Reason = "");
    }
}
