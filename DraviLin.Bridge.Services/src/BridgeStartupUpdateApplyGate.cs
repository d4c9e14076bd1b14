namespace DraviLin.Bridge.Services;

internal sealed class BridgeStartupUpdateCandidate
{
    private readonly Action _apply;

    internal BridgeStartupUpdateCandidate(string version, Action apply)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        Version = version;
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
    }

    internal string Version { get; }

    internal void Apply() => _apply();
}

/// <summary>
/// Coordinates one startup apply attempt with the unified updater. The candidate is
/// resolved only after the in-flight download reaches a stable terminal state; a
/// failed, cancelled or timed-out recovery therefore leaves normal startup untouched.
/// </summary>
internal static class BridgeStartupUpdateApplyGate
{
    internal static async Task<bool> TryApplyAsync(
        Task? inFlightDownload,
        Func<CancellationToken, Task<BridgeStartupUpdateCandidate?>> resolveCandidateAsync,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resolveCandidateAsync);
        // The timeout must be finite and positive because it bounds the whole recovery, including
        // the wait for the download.
        if (timeout <= TimeSpan.Zero || timeout == Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(nameof(timeout));

        using var recoveryTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        recoveryTimeout.CancelAfter(timeout);
        var recoveryToken = recoveryTimeout.Token;

        // A failed or cancelled download, or hitting the timeout, throws here, so no candidate is
        // resolved from a partial download.
        if (inFlightDownload is not null)
            await inFlightDownload.WaitAsync(recoveryToken).ConfigureAwait(false);

        var candidate = await resolveCandidateAsync(recoveryToken).ConfigureAwait(false);
        if (candidate is null)
            return false;

        // This checks again after resolving, so a timeout that fires during resolution never leads
        // to an apply.
        recoveryToken.ThrowIfCancellationRequested();
        candidate.Apply();
        return true;
    }
}

internal sealed class BridgeUpdateNotificationGate
{
    private readonly object _gate = new();
    private string? _lastPublishedVersion;

    internal bool TryPublish(object sender, string version, EventHandler<string>? handlers)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        // With no subscribers nothing is recorded, so the same version can still be announced once
        // a handler is attached.
        if (handlers is null)
            return false;

        // The compare/set pair is atomic; subscribers run outside the lock so a slow
        // notification handler cannot pin background check/download worker threads.
        lock (_gate)
        {
            // Only the most recent version is remembered. A sequence of A, B, A announces A twice.
            if (string.Equals(_lastPublishedVersion, version, StringComparison.Ordinal))
                return false;
            _lastPublishedVersion = version;
        }

        // If a handler throws, the version still counts as published and will not be announced
        // again.
        handlers(sender, version);
        return true;
    }
}

/// <summary>
/// Runs the cold-start preflight under one bounded updater-recovery policy. Preflight
/// cancellation is never treated as an update failure, and the original startup failure
/// remains authoritative when the recovery gate does not produce a restartable apply.
/// </summary>
internal static class BridgeStartupUpdateRecoveryGate
{
    internal static async Task<BridgeStartupPreflightOutcome> RunPreflightAsync(
        Func<CancellationToken, Task> runPreflightAsync,
        Func<Exception, CancellationToken, Task<bool>> tryRecoverAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runPreflightAsync);
        ArgumentNullException.ThrowIfNull(tryRecoverAsync);

        try
        {
            await runPreflightAsync(cancellationToken).ConfigureAwait(false);
            return BridgeStartupPreflightOutcome.Ready;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception startupFailure)
        {
            if (await tryRecoverAsync(startupFailure, cancellationToken).ConfigureAwait(false))
                return BridgeStartupPreflightOutcome.RestartRequested;

            // This rethrows the original startup failure with its stack trace intact. The
            // following throw only exists to satisfy the compiler and never runs.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(startupFailure).Throw();
            throw;
        }
    }
}
