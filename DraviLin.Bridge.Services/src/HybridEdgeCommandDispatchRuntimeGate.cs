/*
 * Decides on each cycle whether command dispatch may run at all. It checks cancellation, then the
 * authentication-pause switch, then the sync-push switch, then whether any commands are pending,
 * and only after all of these calls the dispatch delegate. Each of the three stop conditions
 * returns an idle result with its own reason. A switch delegate that throws is treated as the
 * stopping answer, while exceptions from the pending check or the dispatch delegate reach the
 * caller.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Gates the V2 command-dispatch orchestrator with bridge-level
/// authentication and sync-push switches. Paused or sync-disabled
/// cycles return only an idle result, without delegating to the worker or
/// scanning/mutating durable command state.
/// </summary>
internal sealed class HybridEdgeCommandDispatchRuntimeGate
{
    internal const string AuthenticationPausedReason =
        "edge_command_dispatch_authentication_paused";
    internal const string SyncPushDisabledReason =
        "edge_command_dispatch_sync_push_disabled";
    internal const string NoPendingCommandReason =
        "edge_command_dispatch_idle";

    private readonly Func<bool> _shouldPauseAuthenticatedWork;
    private readonly Func<bool> _isSyncPushEnabled;
    private readonly Func<CancellationToken, Task<bool>> _hasPendingCommandsAsync;
    private readonly Func<CancellationToken, Task<HybridEdgeCommandDispatchCycleResult>> _dispatchOnceAsync;

    /// <summary>
    /// Overload with no sync-push switch; the main constructor treats that as always enabled.
    /// </summary>
    internal HybridEdgeCommandDispatchRuntimeGate(
        Func<bool> shouldPauseAuthenticatedWork,
        Func<CancellationToken, Task<bool>> hasPendingCommandsAsync,
        Func<CancellationToken, Task<HybridEdgeCommandDispatchCycleResult>> dispatchOnceAsync)
        : this(
            shouldPauseAuthenticatedWork,
            isSyncPushEnabled: null,
            hasPendingCommandsAsync,
            dispatchOnceAsync)
    {
    }

    internal HybridEdgeCommandDispatchRuntimeGate(
        Func<bool> shouldPauseAuthenticatedWork,
        Func<bool>? isSyncPushEnabled,
        Func<CancellationToken, Task<bool>> hasPendingCommandsAsync,
        Func<CancellationToken, Task<HybridEdgeCommandDispatchCycleResult>> dispatchOnceAsync)
    {
        _shouldPauseAuthenticatedWork = shouldPauseAuthenticatedWork
            ?? throw new ArgumentNullException(nameof(shouldPauseAuthenticatedWork));
        // A null sync-push switch is replaced by one that always returns true.
        _isSyncPushEnabled = isSyncPushEnabled ?? (() => true);
        _hasPendingCommandsAsync = hasPendingCommandsAsync
            ?? throw new ArgumentNullException(nameof(hasPendingCommandsAsync));
        _dispatchOnceAsync = dispatchOnceAsync
            ?? throw new ArgumentNullException(nameof(dispatchOnceAsync));
    }

    internal async Task<HybridEdgeCommandDispatchCycleResult> DispatchOnceAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Pause is checked before sync-push, so when both apply the result carries the
        // authentication-paused reason.
        if (ShouldPause())
        {
            return new HybridEdgeCommandDispatchCycleResult(
                HybridEdgeCommandDispatchCycleKind.Idle,
                AuthenticationPausedReason);
        }

        if (!IsSyncPushEnabled())
        {
            return new HybridEdgeCommandDispatchCycleResult(
                HybridEdgeCommandDispatchCycleKind.Idle,
                SyncPushDisabledReason);
        }

        // Runs only when both switches allow work, so a paused or disabled bridge never queries
        // pending state.
        if (!await _hasPendingCommandsAsync(cancellationToken).ConfigureAwait(false))
        {
            return new HybridEdgeCommandDispatchCycleResult(
                HybridEdgeCommandDispatchCycleKind.Idle,
                NoPendingCommandReason);
        }

        // The dispatcher's own result is returned unchanged.
        return await _dispatchOnceAsync(cancellationToken).ConfigureAwait(false);
    }

    private bool ShouldPause()
    {
        try
        {
            return _shouldPauseAuthenticatedWork();
        }
        catch
        {
            // Unknown state must preserve every retained command unchanged.
            return true;
        }
    }

    private bool IsSyncPushEnabled()
    {
        try
        {
            return _isSyncPushEnabled();
        }
        catch
        {
            // Unknown state must stop only this outbound convergence path.
            return false;
        }
    }
}
