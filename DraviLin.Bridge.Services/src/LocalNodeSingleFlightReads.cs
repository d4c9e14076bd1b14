using System.Collections.Concurrent;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Runs at most the given number of reads at once. A caller asking for a key that is already being
/// read joins that read instead of starting its own.
/// </summary>
internal sealed class LocalNodeSingleFlightReads<T>
{
    private readonly SemaphoreSlim _admission;
    private readonly ConcurrentDictionary<string, Lazy<Task<T>>> _inFlight = new(StringComparer.Ordinal);

    internal LocalNodeSingleFlightReads(int maximumConcurrentReads)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumConcurrentReads, 1);
        _admission = new SemaphoreSlim(maximumConcurrentReads, maximumConcurrentReads);
    }

    internal Task<T> ReadAsync(
        string key,
        Func<CancellationToken, Task<T>> read,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(read);
        var flight = _inFlight.GetOrAdd(
            key,
            _ => new Lazy<Task<T>>(() => RunAsync(key, read, cancellationToken)));
        return flight.Value.WaitAsync(cancellationToken);
    }

    private async Task<T> RunAsync(
        string key,
        Func<CancellationToken, Task<T>> read,
        CancellationToken cancellationToken)
    {
        try
        {
            await _admission.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await read(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _admission.Release();
            }
        }
        finally
        {
            _inFlight.TryRemove(key, out _);
        }
    }
}
