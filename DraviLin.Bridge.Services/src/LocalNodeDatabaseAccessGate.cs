namespace DraviLin.Bridge.Services;

/// <summary>
/// Async reader/writer gate. Readers share the gate; a writer holds it alone. A waiting writer
/// passes the turnstile first, so readers arriving after it wait until it is done.
/// </summary>
internal sealed class LocalNodeDatabaseAccessGate : IDisposable
{
    private readonly SemaphoreSlim _turnstile = new(1, 1);
    private readonly SemaphoreSlim _readerCountLock = new(1, 1);
    private readonly SemaphoreSlim _exclusive = new(1, 1);
    private int _readers;
    private int _disposed;

    internal async ValueTask<LocalNodeDatabaseAccessGateLease> AcquireReaderAsync(
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _turnstile.WaitAsync(cancellationToken).ConfigureAwait(false);
        _turnstile.Release();
        await _readerCountLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The first reader takes the exclusive gate for the whole reader group.
            if (_readers == 0)
            {
                await _exclusive.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            _readers++;
        }
        finally
        {
            _readerCountLock.Release();
        }

        return new LocalNodeDatabaseAccessGateLease(this, isWriter: false);
    }

    internal async ValueTask<LocalNodeDatabaseAccessGateLease> AcquireWriterAsync(
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _turnstile.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _exclusive.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _turnstile.Release();
        }

        return new LocalNodeDatabaseAccessGateLease(this, isWriter: true);
    }

    private async ValueTask ReleaseAsync(bool isWriter)
    {
        if (isWriter)
        {
            _exclusive.Release();
            return;
        }

        await _readerCountLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The last reader out hands the exclusive gate back.
            _readers--;
            if (_readers == 0)
            {
                _exclusive.Release();
            }
        }
        finally
        {
            _readerCountLock.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _turnstile.Dispose();
        _readerCountLock.Dispose();
        _exclusive.Dispose();
    }

    /// <summary>
    /// One held reader or writer share of the gate; releasing it twice is a no-op.
    /// </summary>
    internal sealed class LocalNodeDatabaseAccessGateLease : IAsyncDisposable, IDisposable
    {
        private LocalNodeDatabaseAccessGate? _gate;
        private readonly bool _isWriter;

        internal LocalNodeDatabaseAccessGateLease(LocalNodeDatabaseAccessGate gate, bool isWriter)
        {
            _gate = gate;
            _isWriter = isWriter;
        }

        public ValueTask DisposeAsync()
        {
            var gate = Interlocked.Exchange(ref _gate, null);
            return gate?.ReleaseAsync(_isWriter) ?? ValueTask.CompletedTask;
        }

        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
