/*
 * Keeps one current Main process under observation and decides what happens when it exits.
 * RunAsync loops: it snapshots the current Main and the change signal under the gate, then waits
 * until either the process exits or Watch installs a different Main. On exit it asks
 * consumeExitMarker whether the exit was deliberate, and a deliberate exit ends RunAsync with a
 * reason. Otherwise the Main is left down, or RestartAsync restarts it after a back-off from
 * BridgeSupervisorRestart and Replace swaps the replacement in. The gate guards main, changed and
 * disposed.
 */
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Watches one Main process over the authority supervisor's lifetime. A Main that exits on purpose
/// ends the supervisor too; one that dies unexpectedly is restarted with a growing back-off where the
/// environment allows it.
/// </summary>
internal sealed class HybridEdgeBranchAuthoritySupervisorMainWatch : IDisposable
{
    /// <summary>
    /// A Main that ran at least this long before dying counts as stable, so the next restart counts
    /// from attempt 1 again.
    /// </summary>
    internal static readonly TimeSpan StableRunTime = TimeSpan.FromMinutes(10);

    private readonly IBridgeSupervisedMainHost host;
    private readonly Func<BridgeMainProcessIdentity, string?> consumeExitMarker;
    private readonly TimeProvider time;
    private readonly ILogger logger;
    // Production restarts a died Main indefinitely; other environments leave it down.
    private readonly bool restartDeadMain;
    private readonly object gate = new();

    /// <summary>
    /// The process currently watched; null before the first Watch and after Dispose.
    /// </summary>
    private IBridgeSupervisedMainProcess? main;
    // Completes whenever a new Main is watched, so the supervisor's wait re-targets without polling.
    private TaskCompletionSource changed = NewSignal();
    private bool disposed;

    public HybridEdgeBranchAuthoritySupervisorMainWatch(
        IBridgeSupervisedMainHost host,
        Func<BridgeMainProcessIdentity, string?> consumeExitMarker,
        TimeProvider time,
        ILogger logger,
        bool restartDeadMain = true)
    {
        this.host = host;
        this.consumeExitMarker = consumeExitMarker;
        this.time = time;
        this.logger = logger;
        this.restartDeadMain = restartDeadMain;
    }

    /// <summary>
    /// Makes Main the watched process. A null input starts no observation.
    /// </summary>
    internal void Watch(IBridgeSupervisedMainProcess? main)
    {
        if (main is null)
        {
            return;
        }

        TaskCompletionSource finishedSignal;
        lock (this.gate)
        {
            // Comparing identities rather than references lets a second handle to the same process
            // be dropped instead of restarting the wait.
            if (this.disposed || this.main?.Identity == main.Identity)
            {
                // Already disposed or already watched: the duplicate observation is released.
                main.Dispose();
                return;
            }

            // The current signal is swapped for a fresh one under the gate and completed only
            // after the lock is released, so RunAsync's waiter on the old Task wakes while later
            // snapshots pick up the new signal.
            this.main = main;
            finishedSignal = this.changed;
            this.changed = NewSignal();
        }

        finishedSignal.TrySetResult();
    }

    /// <summary>
    /// Returns a reason string when the supervisor should stop: main_exited_on_purpose from here,
    /// or main_running_elsewhere from RestartAsync. The waits on the change signal and the back-off
    /// throw on cancellation, and after Dispose the next Snapshot throws ObjectDisposedException.
    /// </summary>
    internal async Task<string?> RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var (watched, changedSignal) = this.Snapshot();
            // With no Main yet, the loop sleeps until Watch supplies one.
            if (watched is null)
            {
                await changedSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The linked source lets the exit wait be canceled on its own when Main changes,
            // without canceling the caller's token.
            using (var scope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var waitForExit = watched.WaitForExitAsync(scope.Token);
                await Task.WhenAny(waitForExit, changedSignal).ConfigureAwait(false);
                if (changedSignal.IsCompleted)
                {
                    // Main changed: release the stale observation and watch the current one.
                    // The canceled wait must finish before the process is disposed.
                    await scope.CancelAsync().ConfigureAwait(false);
                    await IgnoreCancellationAsync(waitForExit).ConfigureAwait(false);
                    watched.Dispose();
                    continue;
                }

                // Awaiting the finished task again rethrows any failure of the exit wait.
                await waitForExit.ConfigureAwait(false);
            }

            // The marker is looked up by the exited process's identity, and a non-null value is
            // taken as a deliberate exit.
            var marker = this.consumeExitMarker(watched.Identity);
            if (marker is not null)
            {
                // The Bridge left on purpose: the supervisor has no reason to live alone.
                this.logger.LogInformation(
                    "The Bridge main process exited on purpose; the authority supervisor stops too. ProcessId={ProcessId}, Reason={Reason}",
                    watched.Identity.ProcessId,
                    marker);
                watched.Dispose();
                return "main_exited_on_purpose";
            }

            if (!this.restartDeadMain)
            {
                this.logger.LogWarning(
                    "The Bridge main process ended unexpectedly; this environment does not restart it. ProcessId={ProcessId}, ExitCode={ExitCode}",
                    watched.Identity.ProcessId,
                    watched.ExitCode);
                watched.Dispose();
                // The process is left down; the loop resumes only when Watch supplies a different
                // Main.
                await changedSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Example: a Main started with attempt 2 that dies after 3 minutes gets attempt 3 and
            // a 2-minute delay; one that dies after 12 minutes gets attempt 1 and a 5-second
            // delay.
            var restartAttempt = this.time.GetUtcNow() - new DateTimeOffset(watched.Identity.StartTimeUtcTicks, TimeSpan.Zero) >= StableRunTime
                ? 1
                : watched.RestartAttempt + 1;
            var revivalReason = await this.RestartAsync(
                    watched,
                    restartAttempt,
                    changedSignal,
                    cancellationToken)
                .ConfigureAwait(false);
            // The replacement, if any, is watched already; the stale observation is over.
            watched.Dispose();
            if (revivalReason is not null)
            {
                return revivalReason;
            }
        }
    }

    /// <summary>
    /// Retries until it starts a replacement, finds a Main already running, or sees Watch install a
    /// new Main. Each failed start raises attempt by one, so the delay climbs to the 5-minute
    /// ceiling.
    /// </summary>
    private async Task<string?> RestartAsync(
        IBridgeSupervisedMainProcess exited,
        int attempt,
        Task changedSignal,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            var delay = BridgeSupervisorRestart.RestartDelay(attempt);
            this.logger.LogWarning(
                "The Bridge main process ended unexpectedly; the authority supervisor restarts it. ProcessId={ProcessId}, ExitCode={ExitCode}, Attempt={Attempt}, DelaySeconds={DelaySeconds}",
                exited.Identity.ProcessId,
                exited.ExitCode,
                attempt,
                (int)delay.TotalSeconds);
            var backoff = Task.Delay(delay, this.time, cancellationToken);
            await Task.WhenAny(backoff, changedSignal).ConfigureAwait(false);
            if (changedSignal.IsCompleted)
            {
                // A new Main was watched while waiting.
                return null;
            }

            // Awaiting the completed back-off rethrows its cancellation if the token fired.
            await backoff.ConfigureAwait(false);
            // Checked after the delay, so a Main that came up during the wait ends the supervisor
            // instead of a second Main being started.
            if (this.host.IsMainRunning())
            {
                this.logger.LogInformation(
                    "A Bridge main process is already running; the authority supervisor stops. Attempt={Attempt}",
                    attempt);
                return "main_running_elsewhere";
            }

            var replacement = this.host.StartMain(attempt);
            if (replacement is not null)
            {
                this.logger.LogInformation(
                    "The authority supervisor restarted the Bridge. ProcessId={ProcessId}, Attempt={Attempt}",
                    replacement.Identity.ProcessId,
                    attempt);
                this.Replace(exited, replacement);
                return null;
            }

            this.logger.LogWarning(
                "The authority supervisor could not start the Bridge; it tries again. Attempt={Attempt}",
                attempt);
            attempt++;
        }
    }

    /// <summary>
    /// Swaps in the replacement only if the exited process is still the watched one and the watch
    /// is not disposed; otherwise the replacement is disposed here. The change signal is left
    /// untouched, so RunAsync picks the replacement up on its next snapshot.
    /// </summary>
    private void Replace(IBridgeSupervisedMainProcess exited, IBridgeSupervisedMainProcess restarted)
    {
        lock (this.gate)
        {
            if (!this.disposed && ReferenceEquals(this.main, exited))
            {
                this.main = restarted;
                return;
            }
        }

        restarted.Dispose();
    }

    private (IBridgeSupervisedMainProcess? Main, Task Changed) Snapshot()
    {
        lock (this.gate)
        {
            // Throwing here ends RunAsync's loop once the watch is disposed.
            ObjectDisposedException.ThrowIf(this.disposed, this);
            return (this.main, this.changed.Task);
        }
    }

    /// <summary>
    /// Only cancellation is swallowed; any other failure of the stale exit wait still propagates.
    /// </summary>
    private static async Task IgnoreCancellationAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a signal in Watch does not run RunAsync's
    /// continuation inline on Watch's caller.
    /// </summary>
    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The watched process is detached under the gate and disposed outside it. Later Dispose calls
    /// return at once, and later Watch calls dispose what they are given.
    /// </summary>
    public void Dispose()
    {
        IBridgeSupervisedMainProcess? watched;
        lock (this.gate)
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            watched = this.main;
            this.main = null;
        }

        watched?.Dispose();
    }
}
