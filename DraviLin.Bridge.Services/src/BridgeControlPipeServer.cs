/*
 * Serves a named-pipe control endpoint. Start launches listener loops; each ListenAsync waits for
 * a client and passes the connected stream to ServeAsync, which identifies the caller, wraps the
 * stream in a BridgeControlChannel and keeps it in _connections until the channel completes. Every
 * request on that channel goes through HandleAsync: a compatible hello must come first, then the
 * policy is asked before the handler runs. BroadcastAsync reaches only greeted connections, and
 * DisposeAsync cancels the shared token, disposes the tracked channels and waits for the listener
 * loops.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Serves the control pipe: every connection must say hello first, then each request is checked
/// against the authorization policy and handed to the request handler. Events go to every
/// connection that has said hello.
/// </summary>
internal sealed class BridgeControlPipeServer : IAsyncDisposable
{
    /// <summary>
    /// A hello is accepted when MinimumProtocolVersion &lt;= 1 &lt;= ProtocolVersion. For example,
    /// a client offering 1..2 is accepted, while one requiring at least 2 is refused.
    /// </summary>
    internal const int ProtocolVersion = 1;

    private readonly BridgeControlPipeServerOptions _options;
    private readonly IBridgeControlRequestHandler _handler;
    private readonly BridgeControlAuthorizationPolicy _policy;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Used as a concurrent set: the stored value is always 0 and only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();
    private readonly List<Task> _listeners = new();
    /// <summary>
    /// Set through Interlocked.Exchange so that Start and DisposeAsync each act at most once.
    /// </summary>
    private int _started;
    private int _disposed;

    internal BridgeControlPipeServer(
        BridgeControlPipeServerOptions options,
        IBridgeControlRequestHandler handler,
        BridgeControlAuthorizationPolicy policy,
        ILogger logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Opens the first listening instance here, so a pipe name another process holds fails the
    /// caller with an IOException or UnauthorizedAccessException; the rest listen in the background.
    /// </summary>
    internal void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("The Bridge control pipe is already served.");
        }

        // A ListenerCount of zero or less still yields one listener.
        var listenerCount = Math.Max(1, _options.ListenerCount);
        var first = BridgeControlPipeSecurity.CreateServerStream(_options.PipeName, _options.Security, NamedPipeServerStream.MaxAllowedServerInstances, firstInstance: true);
        _listeners.Add(Task.Run(() => ListenAsync(first)));
        // Only the first listener gets the pre-opened stream; the others create theirs with
        // firstInstance false inside ListenAsync.
        for (var index = 1; index < listenerCount; index++)
        {
            _listeners.Add(Task.Run(() => ListenAsync(null)));
        }
    }

    internal async Task BroadcastAsync(string type, object? payload, CancellationToken cancellationToken)
    {
        // Connections are enumerated from a live view, so ones added or removed during the loop
        // may or may not be included. Sends are awaited one after another, so a slow connection
        // delays the later ones.
        foreach (var connection in _connections.Keys.Where(connection => connection.Greeted))
        {
            try
            {
                await connection.Channel.SendEventAsync(type, payload, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                // That connection is going away; its own read loop removes it.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stopping.Cancel();
        // ServeAsync tasks are not kept in _listeners, so disposing their channels is the only way
        // this method ends them.
        foreach (var connection in _connections.Keys)
        {
            await connection.Channel.DisposeAsync().ConfigureAwait(false);
        }

        try
        {
            await Task.WhenAll(_listeners).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }

        _stopping.Dispose();
    }

    /// <summary>
    /// Keeps one instance waiting for a client; each connection is served on its own task while a
    /// fresh instance waits for the next.
    /// </summary>
    private async Task ListenAsync(NamedPipeServerStream? stream)
    {
        var token = _stopping.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The stream is reset to null after each handoff or failure, so a new instance is
                // created for the next client.
                stream ??= BridgeControlPipeSecurity.CreateServerStream(_options.PipeName, _options.Security, NamedPipeServerStream.MaxAllowedServerInstances, firstInstance: false);
                await stream.WaitForConnectionAsync(token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                if (stream is not null)
                {
                    await stream.DisposeAsync().ConfigureAwait(false);
                }

                return;
            }
            catch (IOException exception)
            {
                _logger.LogDebug(exception, "A Bridge control connection failed before it was served.");
                if (stream is not null)
                {
                    await stream.DisposeAsync().ConfigureAwait(false);
                }

                stream = null;
                // This is a one-second back-off. ContinueWith swallows the cancellation from
                // Task.Delay, so a stop ends the loop through its condition rather than by
                // throwing.
                await Task.Delay(TimeSpan.FromSeconds(1), token).ContinueWith(static _ => { }, TaskScheduler.Default).ConfigureAwait(false);
                continue;
            }

            // This is deliberately not awaited, so the listener returns at once to waiting while
            // the connection is served on its own.
            _ = ServeAsync(stream);
            stream = null;
        }
    }

    private async Task ServeAsync(NamedPipeServerStream stream)
    {
        BridgeControlCaller caller;
        try
        {
            // A ResolveCaller option takes precedence; if it is unset or returns null, Windows
            // identification is used. On other platforms the throw lands in the catch below, which
            // closes the connection.
            caller = _options.ResolveCaller?.Invoke(stream)
                ?? (OperatingSystem.IsWindows()
                    ? BridgeControlPipeSecurity.ResolveCaller(stream)
                    : throw new PlatformNotSupportedException("Control callers are identified on Windows only."));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A Bridge control caller could not be identified; the connection is closed.");
            await stream.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // The connection is created before the channel because the request callback captures it.
        // Channel is assigned right afterwards, and the connection is registered before Start so
        // broadcasts can reach it once it greets.
        var connection = new Connection(caller);
        await using var channel = new BridgeControlChannel(
            stream,
            (request, cancellationToken) => HandleAsync(connection, request, cancellationToken),
            null,
            _logger);
        connection.Channel = channel;
        _connections[connection] = 0;
        try
        {
            channel.Start();
            await channel.Completion.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            // This runs however the channel ends; the await using then disposes the channel.
            _connections.TryRemove(connection, out _);
        }
    }

    private Task<BridgeControlEnvelope> HandleAsync(Connection connection, BridgeControlEnvelope request, CancellationToken cancellationToken)
    {
        if (request.Type == BridgeControlMessageTypes.Hello)
        {
            var hello = request.ReadPayload<BridgeControlHelloRequest>();
            // For example, a hello with Minimum 2 / Version 3 fails because 2 > 1, and one with
            // Minimum 0 / Version 0 fails because 0 < 1. A refused hello leaves Greeted false.
            if (hello.MinimumProtocolVersion > ProtocolVersion || hello.ProtocolVersion < ProtocolVersion)
            {
                return Task.FromResult(request.Failure(
                    BridgeControlErrorCodes.UnsupportedProtocol,
                    $"The Bridge service speaks control protocol {ProtocolVersion}."));
            }

            // Greeted is set before the response is returned, so later requests on this connection
            // pass the hello check below.
            connection.Greeted = true;
            _logger.LogDebug("A Bridge control {Role} {Version} connected as {UserSid}.", hello.ClientRole, hello.ClientVersion, connection.Caller.User.Value);
            return Task.FromResult(request.Success(new BridgeControlHelloResponse(
                ProtocolVersion,
                _options.ServiceVersion,
                _handler.ServiceState,
                _policy.Capabilities(connection.Caller))));
        }

        // Any request other than hello that arrives before a successful hello is refused with
        // HelloRequired.
        if (!connection.Greeted)
        {
            return Task.FromResult(request.Failure(BridgeControlErrorCodes.HelloRequired, "Say hello first."));
        }

        if (!_policy.Allows(connection.Caller, request.Type))
        {
            return Task.FromResult(request.Failure(BridgeControlErrorCodes.Forbidden, "Bu işlem için yetkiniz yok."));
        }

        return _handler.HandleAsync(connection.Caller, request, cancellationToken);
    }

    private sealed class Connection(BridgeControlCaller caller)
    {
        internal BridgeControlCaller Caller { get; } = caller;

        internal BridgeControlChannel Channel { get; set; } = null!;

        /// <summary>
        /// This is volatile because BroadcastAsync reads it from other threads while HandleAsync
        /// sets it.
        /// </summary>
        internal volatile bool Greeted;
    }
}
