/*
 * Opens the client end of the named control pipe and returns it only after the whole handshake
 * succeeds. ConnectAsync connects within a timeout, checks on Windows that the expected account
 * and session serve the pipe, wraps the pipe in a BridgeControlChannel, starts it and sends hello.
 * If any step fails, what was built is disposed and the exception rethrown. RequestAsync then
 * sends requests through the channel, and event envelopes go to the onEvent callback passed at
 * connect time.
 */
using System.IO;
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A client's end of the control pipe: connects, checks who serves it, says hello, then sends
/// requests and receives events.
/// </summary>
internal sealed class BridgeControlClient : IAsyncDisposable
{
    /// <summary>
    /// Bounds both the pipe connect and the hello answer when no timeout is given.
    /// </summary>
    internal static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(15);

    private readonly BridgeControlChannel _channel;

    private BridgeControlClient(BridgeControlChannel channel)
    {
        _channel = channel;
    }

    /// <summary>The service's answer to this connection's hello.</summary>
    internal BridgeControlHelloResponse Hello { get; private set; } = null!;

    /// <summary>Completes when the connection ends.</summary>
    internal Task Completion => _channel.Completion;

    internal static async Task<BridgeControlClient> ConnectAsync(
        string pipeName,
        BridgeControlServerExpectation expectation,
        string clientVersion,
        string role,
        Action<BridgeControlEnvelope>? onEvent = null,
        ILogger? logger = null,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(expectation);
        // The same wait bounds the connect and, later, the hello request.
        var wait = timeout ?? DefaultConnectTimeout;
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        BridgeControlClient? client = null;
        try
        {
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connect.CancelAfter(wait);
                try
                {
                    await pipe.ConnectAsync(connect.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Only this method's own timer turns cancellation into a TimeoutException;
                    // when the caller's token was cancelled, the OperationCanceledException
                    // propagates unchanged.
                    throw new TimeoutException($"The Bridge control pipe {pipeName} did not answer in time.");
                }
            }

            if (OperatingSystem.IsWindows())
            {
                // The server is verified before the channel starts or any request is sent, so
                // hello never reaches a pipe held by another account or session.
                BridgeControlPipeSecurity.VerifyServer(pipe, expectation);
            }

            var channel = new BridgeControlChannel(pipe, null, onEvent, logger ?? NullLogger.Instance);
            client = new BridgeControlClient(channel);
            // The channel starts before hello, so the hello response can be read from the pipe.
            channel.Start();
            client.Hello = await client.RequestAsync<BridgeControlHelloResponse>(
                BridgeControlMessageTypes.Hello,
                new BridgeControlHelloRequest(BridgeControlPipeServer.ProtocolVersion, BridgeControlPipeServer.ProtocolVersion, clientVersion, role),
                cancellationToken,
                wait).ConfigureAwait(false);
            return client;
        }
        catch
        {
            // Once the client exists, disposing it through the channel is the cleanup path; before
            // that, only the bare pipe is disposed.
            if (client is not null)
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
            }

            throw;
        }
    }

    /// <summary>Sends one request; a failure answer throws <see cref="BridgeControlRequestException"/>.</summary>
    internal async Task<T> RequestAsync<T>(
        string type,
        object? payload = null,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = null)
    {
        var answer = await _channel.SendRequestAsync(type, payload, timeout ?? DefaultRequestTimeout, cancellationToken).ConfigureAwait(false);
        if (answer.Error is { } error)
        {
            // A failure answer becomes a BridgeControlRequestException carrying the request type
            // and the error's code and message.
            throw new BridgeControlRequestException(type, error);
        }

        // A success answer without a readable payload throws BridgeControlProtocolException from
        // ReadPayload.
        return answer.ReadPayload<T>();
    }

    public ValueTask DisposeAsync() => _channel.DisposeAsync();
}
