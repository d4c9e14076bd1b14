using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One background loop of the Bridge runtime: runs a cycle, runs it again at once while the cycle
/// says more work is waiting, and otherwise waits for a wake or its interval (doubling up to ten
/// times the interval after failures). Start, stop and disposal are idempotent.
/// </summary>
internal abstract class HybridEdgeBackgroundCycleWorker : IDisposable, IAsyncDisposable
{
    private readonly string _name;
    private readonly TimeSpan _interval;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _stopping = new();
    private Task _loop = Task.CompletedTask;
    private int _started;
    private int _disposed;

    protected HybridEdgeBackgroundCycleWorker(string name, TimeSpan interval, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(interval, TimeSpan.Zero);
        _name = name;
        _interval = interval;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _loop = Task.Run(() => RunAsync(_stopping.Token));
        }
    }

    /// <summary>Ends the current wait, so the next cycle runs now.</summary>
    internal void Wake()
    {
        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake is already pending.
        }
        catch (ObjectDisposedException)
        {
            // Stopped for good.
        }
    }

    internal async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_stopping.IsCancellationRequested)
        {
            _stopping.Cancel();
        }

        await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>One cycle; true when more work is waiting and the next cycle should run at once.</summary>
    protected abstract Task<bool> RunCycleAsync(CancellationToken cancellationToken);

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _stopping.Dispose();
            _wake.Dispose();
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            var delay = _interval;
            try
            {
                if (await RunCycleAsync(cancellationToken).ConfigureAwait(false))
                {
                    failures = 0;
                    continue;
                }

                failures = 0;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                failures = Math.Min(failures + 1, 4);
                delay = TimeSpan.FromTicks(Math.Min(_interval.Ticks << failures, _interval.Ticks * 10));
                _logger.LogWarning(exception, "The Bridge {Worker} cycle failed; it runs again in {Delay}.", _name, delay);
            }

            try
            {
                await _wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
