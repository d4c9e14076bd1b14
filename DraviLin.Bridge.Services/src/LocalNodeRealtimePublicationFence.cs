using System.Net.Sockets;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps committed local snapshots behind one publication boundary until the fresh SignalR clients
/// accepted the same revision. The database transaction may commit independently, but no connected
/// operator is allowed to observe a newer SQLite revision than the hub has delivered.
/// </summary>
public sealed class LocalNodeRealtimePublicationFence : IDisposable
{
    private readonly LocalNodeDatabaseAccessGate _accessGate = new();
    private int _disposed;
    private long _mutationRevision;

    internal long MutationRevision => Interlocked.Read(ref _mutationRevision);

    internal async ValueTask<LocalNodeRealtimePublicationFenceLease> AcquireAsync(
        CancellationToken cancellationToken = default)
    {
        // Checked before waiting, so a fence disposed while a caller is already queued depends on
        // the gate's own disposal behaviour.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        LocalNodeDatabaseAccessGate.LocalNodeDatabaseAccessGateLease lease =
            await _accessGate.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        // The revision advances only after the writer lease is held, so each mutation section gets
        // its own number and readers holding a publication lease never see it change.
        Interlocked.Increment(ref _mutationRevision);
        return new LocalNodeRealtimePublicationFenceLease(lease);
    }

    internal LocalNodeRealtimePublicationFenceLease Acquire(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        LocalNodeDatabaseAccessGate.LocalNodeDatabaseAccessGateLease lease =
            _accessGate.AcquireWriterAsync(cancellationToken).AsTask().GetAwaiter().GetResult();
        Interlocked.Increment(ref _mutationRevision);
        return new LocalNodeRealtimePublicationFenceLease(lease);
    }

    /// <summary>
    /// Holds a shared publication reader lease. Readers may overlap, but no caller can enter a new
    /// mutation section while one is held.
    /// </summary>
    internal async ValueTask<LocalNodeRealtimePublicationFenceLease>
        AcquirePublicationReaderAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return new LocalNodeRealtimePublicationFenceLease(
            await _accessGate.AcquireReaderAsync(cancellationToken).ConfigureAwait(false));
    }

    public void Dispose()
    {
        // Only the first caller disposes the gate; later calls return without touching it.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _accessGate.Dispose();
    }

    internal sealed class LocalNodeRealtimePublicationFenceLease : IDisposable, IAsyncDisposable
    {
        private IAsyncDisposable? _lease;

        internal LocalNodeRealtimePublicationFenceLease(IAsyncDisposable lease)
        {
            _lease = lease;
        }

        public void Dispose()
        {
            // Exchange makes release happen at most once even when Dispose and DisposeAsync race
            // or are both called.
            IAsyncDisposable? lease = Interlocked.Exchange(ref _lease, null);
            lease?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public ValueTask DisposeAsync()
        {
            IAsyncDisposable? lease = Interlocked.Exchange(ref _lease, null);
            return lease?.DisposeAsync() ?? ValueTask.CompletedTask;
        }
    }
}
