using System.IO;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Owns one accepted local-node realtime frontdoor. A quiet authenticated client is normal, but a
/// graceful TCP FIN or aborted socket must release its slot and pending ack futures immediately
/// instead of waiting for the acknowledgement timeout and future sends to notice the broken pipe.
/// </summary>
internal sealed class LocalNodeRealtimeConnectionLifetime : IAsyncDisposable
{
    private readonly CancellationTokenSource _lifetime;
    private readonly Task _monitor;

    public LocalNodeRealtimeConnectionLifetime(Stream stream, CancellationToken cancellationToken)
    {
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _monitor = ObserveDisconnectAsync(stream);
    }

    public CancellationToken Token => _lifetime.Token;

    private async Task ObserveDisconnectAsync(Stream stream)
    {
        try
        {
            // A one-byte read completes only on data, end of stream or failure; on end of stream
            // it returns zero and the finally block still cancels the lifetime.
            await stream.ReadAsync(new byte[1], _lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (IOException)
        {
            // A broken peer cancels the lifetime below.
        }
        catch (ObjectDisposedException)
        {
            // The stream was disposed while the connection was closing.
        }
        finally
        {
            // Every exit path, including data arriving, cancels the lifetime so dependent work
            // stops.
            _lifetime.Cancel();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first unblocks the pending read so awaiting the monitor cannot hang.
        _lifetime.Cancel();
        try
        {
            await _monitor.ConfigureAwait(false);
        }
        finally
        {
            // Disposed only after the monitor has finished, since the monitor still reads the
            // token.
            _lifetime.Dispose();
        }
    }
}
