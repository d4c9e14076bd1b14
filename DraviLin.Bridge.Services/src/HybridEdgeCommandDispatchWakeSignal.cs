using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Latches one wake signal against a single dispatcher waiter.
/// </summary>
internal sealed class HybridEdgeCommandDispatchWakeSignal : IHybridEdgeCommandDispatchWakeSignal
{
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Non-null only while one WaitAsync call is parked; Signal clears it under the gate so each
    /// waiter is completed at most once.
    /// </summary>
    private TaskCompletionSource<bool>? _waiter;
    /// <summary>
    /// Latches a signal raised with no waiter, so the next WaitAsync returns true at once instead
    /// of missing the work.
    /// </summary>
    private bool _signalPending;
    private readonly object _gate = new();

    /// <summary>
    /// Initializes a wake signal with the deterministic time source used for delays.
    /// </summary>
    /// <param name="timeProvider">Controls delay-token creation and expiration.</param>
    internal HybridEdgeCommandDispatchWakeSignal(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Marks work available or wakes the active dispatcher exactly once.
    /// </summary>
    public void Signal()
    {
        TaskCompletionSource<bool>? waiter;
        lock (_gate)
        {
            // Taking and clearing the waiter under the lock means a racing Signal finds null and
            // latches instead of completing the same task twice.
            waiter = _waiter;
            if (waiter is null)
            {
                _signalPending = true;
                return;
            }

            _waiter = null;
        }

        // Completed outside the lock; continuations run asynchronously, so the waiter's code never
        // runs while holding the gate.
        waiter.TrySetResult(true);
    }

    /// <summary>
    /// Waits until signalled, stopped, or the delay expires.
    /// </summary>
    /// <param name="delay">Must be positive.</param>
    /// <param name="cancellationToken">Requested by Worker shutdown.</param>
    /// <returns>True when signalled; false on delay expiry.</returns>
    /// <exception cref="OperationCanceledException">
    /// Thrown when the host or the dispatcher requests cancellation.
    /// </exception>
    public Task<bool> WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        if (delay <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(delay));
        }

        cancellationToken.ThrowIfCancellationRequested();

        TaskCompletionSource<bool> waiter;
        lock (_gate)
        {
            // A pending signal is consumed even if the caller asked for a long delay, so queued
            // work never waits a full poll interval.
            if (_signalPending)
            {
                _signalPending = false;
                return Task.FromResult(true);
            }

            // Only one waiter slot exists; a second concurrent caller would orphan the first
            // waiter, so it is rejected.
            if (_waiter is not null)
            {
                throw new InvalidOperationException(
                    "The dispatch wake signal supports a single consumer.");
            }

            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiter = waiter;
        }

        return WaitCoreAsync(waiter, delay, cancellationToken);
    }

    private async Task<bool> WaitCoreAsync(
        TaskCompletionSource<bool> waiter,
        TimeSpan delay,
        CancellationToken cancellationToken)
    {
        try
        {
            var timeout = Task.Delay(delay, _timeProvider, cancellationToken);
            await Task.WhenAny(waiter.Task, timeout).ConfigureAwait(false);
            // Cancellation wins even when a signal and cancellation race.
            cancellationToken.ThrowIfCancellationRequested();
            if (waiter.Task.IsCompletedSuccessfully)
            {
                return true;
            }

            // Rethrows if the delay task faulted; reached only when the delay finished first.
            await timeout.ConfigureAwait(false);
            lock (_gate)
            {
                // If Signal already removed this waiter it has been or is being completed, so the
                // result comes from the task instead of reporting a timeout.
                if (ReferenceEquals(_waiter, waiter))
                {
                    _waiter = null;
                    return false;
                }
            }

            return waiter.Task.IsCompletedSuccessfully;
        }
        finally
        {
            // Clears the slot on cancellation or exceptions so a later WaitAsync is not rejected
            // as a second consumer.
            lock (_gate)
            {
                if (ReferenceEquals(_waiter, waiter))
                {
                    _waiter = null;
                }
            }
        }
    }
}
