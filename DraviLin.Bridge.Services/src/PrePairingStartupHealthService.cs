/*
 * Serves a minimal HTTP/1.1 answer on the configured local node address until it is stopped.
 * StartAsync binds a TcpListener under _gate and runs an accept loop on the thread pool. Each
 * connection gets its own task that reads once, writes one response and closes. StopAsync takes
 * the listener and token source out under the same lock, then cancels, stops and awaits the loop.
 * SetPairingRequired may be called at any time, and each answer reads the flag at the moment it
 * replies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Answers the local node's health routes while the Bridge is still starting or waits for its
/// pairing, so a POS terminal sees why the node is not serving yet. Every other route is answered
/// 503. It gives the port back before the local node host takes it.
/// </summary>
public sealed class PrePairingStartupHealthService : IDisposable
{
    private readonly ConfigurationService _configuration;
    private readonly ILogger<PrePairingStartupHealthService> _logger;
    private readonly object _gate = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _stopping;
    private Task _accepting = Task.CompletedTask;
    /// <summary>
    /// Volatile, so answering tasks see a value set by SetPairingRequired without taking _gate.
    /// </summary>
    private volatile bool _pairingRequired;

    public PrePairingStartupHealthService(ConfigurationService configuration, ILogger<PrePairingStartupHealthService> logger)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void SetPairingRequired(bool required) => _pairingRequired = required;

    /// <summary>Starts answering; a port that is taken is logged and left alone.</summary>
    public Task StartAsync()
    {
        lock (_gate)
        {
            // A start while already listening does nothing. StopAsync clears _listener, so a later
            // start binds again.
            if (_listener is not null)
            {
                return Task.CompletedTask;
            }

            var node = _configuration.GetConfiguration().LocalNode;
            // A disabled node, or a host that is not an IP literal (a name like "localhost" fails
            // TryParse), leaves the service idle.
            if (!node.Enabled || !IPAddress.TryParse(node.Host, out var address))
            {
                return Task.CompletedTask;
            }

            var listener = new TcpListener(address, node.Port);
            try
            {
                listener.Start();
            }
            catch (SocketException exception)
            {
                _logger.LogWarning(exception, "The start-up health answer could not listen on {Host}:{Port}.", node.Host, node.Port);
                // Nothing is rethrown, so the caller carries on without the answering listener.
                return Task.CompletedTask;
            }

            _listener = listener;
            _stopping = new CancellationTokenSource();
            var token = _stopping.Token;
            _accepting = Task.Run(() => AcceptAsync(listener, token));
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        TcpListener? listener;
        CancellationTokenSource? stopping;
        Task accepting;
        lock (_gate)
        {
            listener = _listener;
            stopping = _stopping;
            accepting = _accepting;
            // The fields are cleared inside the lock, so a second StopAsync finds null and
            // returns, and only one caller cancels and disposes.
            _listener = null;
            _stopping = null;
        }

        if (listener is null)
        {
            return;
        }

        // Cancelling ends the pending accept, and stopping frees the port. The loop then ends by
        // an exception, which the filtered catch below absorbs.
        stopping!.Cancel();
        listener.Stop();
        try
        {
            await accepting.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }

        // Disposal waits until the accept loop has finished, so the loop never reads a disposed
        // token.
        stopping.Dispose();
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private async Task AcceptAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Throws on cancellation. The while check only covers a cancel that arrives between
            // two accepts.
            var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            _ = Task.Run(() => AnswerAsync(client, cancellationToken), cancellationToken);
        }
    }

    private async Task AnswerAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The five seconds cover both the read and the writes, so a client that sends
                // nothing is closed after that time.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                var stream = client.GetStream();
                var buffer = new byte[4096];
                // Only one read is made. For "GET /healthz?x=1 HTTP/1.1" the path becomes
                // "/healthz". If the client closed first, read is 0, the method is empty and the
                // reply is a 503.
                var read = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
                var requestLine = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n", 2)[0].Split(' ');
                var path = requestLine.Length > 1 ? requestLine[1].Split('?', 2)[0] : string.Empty;
                var state = _pairingRequired ? BridgeControlServiceStates.PairingRequired : BridgeControlServiceStates.Starting;
                // The query string is ignored. Any other method or path counts as not health.
                var health = requestLine[0] is "GET" or "HEAD" && path is "/healthz" or "/local-node/health";
                var body = JsonSerializer.SerializeToUtf8Bytes(health
                    ? new { status = state, ready = false, version = BridgeRuntimeVersion.Value }
                    : (object)new { error = "bridge_" + state, message = "Bridge henüz hazır değil." });
                var header = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(health ? "200 OK" : "503 Service Unavailable")}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\nRetry-After: 5\r\n\r\n");
                await stream.WriteAsync(header, timeout.Token).ConfigureAwait(false);
                // HEAD still gets the Content-Length of the body it would have received.
                if (requestLine[0] != "HEAD")
                {
                    await stream.WriteAsync(body, timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
            {
                // Only these exception types are logged and swallowed. The using disposes the
                // client in every case.
                _logger.LogDebug(exception, "A start-up health request ended early.");
            }
        }
    }
}
