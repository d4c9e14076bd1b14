using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Delays a dispatcher using only tim provider time.
/// </summary>
internal sealed class TimeProviderHybridEdgeCommandDispatchDelay : IHybridEdgeCommandDispatchDelay
{
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Initializes with the tim provider abstraction used by the Worker.
    /// </summary>
    public TimeProviderHybridEdgeCommandDispatchDelay(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider
            ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Delegates to <see cref="Task.Delay(TimeSpan,TimeProvider,CancellationToken)"/>.
    /// </summary>
    /// <exception cref="OperationCanceledException">
    /// Cancellation requested by the caller.
    /// </exception>
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Using the injected TimeProvider lets tests advance a fake clock instead of waiting real
        // time; a negative delay other than infinite throws.
        return Task.Delay(delay, _timeProvider, cancellationToken);
    }
}
