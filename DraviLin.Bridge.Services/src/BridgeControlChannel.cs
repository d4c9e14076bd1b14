using System.Collections.Concurrent;

namespace DraviLin.Bridge.Services;

using Microsoft.Extensions.Logging;

/// <summary>
/// A control connection over one named-pipe stream.
///
/// Both ends are peers on the same protocol. An end created with no request handler
/// answers every request it receives with <c>unknown_type</c>; responses and events
/// flow in either direction.
/// <see cref="SendRequestAsync(string,object,TimeSpan,CancellationToken)" /> sends one
/// request and waits for its answer, and
/// <see cref="SendEventAsync(string,object,CancellationToken)" /> sends one message
/// that is not answered.
/// </summary>
internal sealed class BridgeControlChannel : IAsyncDisposable
{
    /// <summary>
    /// How many requests one connection will handle at once. The ceiling is a guard
    /// against a wedged handler, and a request over it is answered rather than queued.
    /// </summary>
    private const int MaxConcurrentRequests = 4;

    private readonly Stream _stream;
    private readonly Func<BridgeControlEnvelope, CancellationToken, Task<BridgeControlEnvelope>>? _handleRequest;
    private readonly Action<BridgeControlEnvelope>? _handleEvent;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly SemaphoreSlim _requestSlots = new(MaxConcurrentRequests, MaxConcurrentRequests);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BridgeControlEnvelope>> _pending =
        new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _lifetime = new();
    private Task _readLoop = Task.CompletedTask;
    private int _started;
    private int _disposed;

    /// <param name="stream">A connected, duplex pipe stream. The channel owns it.</param>
    /// <param name="handleRequest">
    /// The answer to a request. Null means this end serves no requests, and a request
    /// received is answered with an <c>unknown_type</c> failure.
    /// </param>
    /// <param name="handleEvent">Receives an event from the other end. Null drops events.</param>
    /// <param name="logger">Receives failures.</param>
    internal BridgeControlChannel(
        Stream stream,
        Func<BridgeControlEnvelope, CancellationToken, Task<BridgeControlEnvelope>>? handleRequest,
        Action<BridgeControlEnvelope>? handleEvent,
        ILogger logger)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _handleRequest = handleRequest;
        _handleEvent = handleEvent;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Completes when the read loop ends — at <see cref="DisposeAsync" /> or when the
    /// other end drops.
    /// </summary>
    internal Task Completion => _readLoop;

    /// <summary>Starts the read loop. Separate from the constructor so nothing races the stream.</summary>
    internal void Start()
    {
        // A second start would put two loops on one stream and split its frames between them.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("The Bridge control channel is already started.");
        }

        // The loop runs under the channel's lifetime token, not a caller's, so only disposal or a
        // dead stream stops it.
        _readLoop = Task.Run(() => ReadLoopAsync(_lifetime.Token));
    }

    /// <summary>Sends one request and waits for its answer, up to <paramref name="timeout" />.</summary>
    internal async Task<BridgeControlEnvelope> SendRequestAsync(
        string type,
        object? payload,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var request = BridgeControlEnvelope.Request(type, payload);
        // Continuations run asynchronously so that completing this from the read loop never runs
        // the caller's code on the loop's thread.
        var response = new TaskCompletionSource<BridgeControlEnvelope>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry goes in before the request is written, so an answer that arrives before the
        // write returns still finds its waiter.
        _pending[request.Id] = response;

        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            // The timeout covers both the write and the wait for the answer, and a zero or
            // negative span would cancel at once.
            wait.CancelAfter(timeout);

            try
            {
                await WriteAsync(request, wait.Token).ConfigureAwait(false);
                return await response.Task.WaitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Says which of the two it was. A caller's cancellation propagates
                // unchanged; otherwise it is either a timeout or a dropped connection.
                throw !_lifetime.IsCancellationRequested && !_readLoop.IsCompleted
                    ? new TimeoutException($"The Bridge service did not answer {type} in time.")
                    : new IOException("The Bridge control connection closed.");
            }
        }
        finally
        {
            // This runs on every path, including timeouts, so a late answer finds no entry and is
            // dropped by the read loop.
            _pending.TryRemove(request.Id, out _);
        }
    }

    /// <summary>Sends one event. Fire-and-forget: the other end has nothing to answer.</summary>
    internal Task SendEventAsync(string type, object? payload, CancellationToken cancellationToken)
    {
        return WriteAsync(BridgeControlEnvelope.Event(type, payload), cancellationToken);
    }

    /// <summary>Ends the connection and closes the stream.</summary>
    public async ValueTask DisposeAsync()
    {
        // Repeated disposal returns at once, so disposing from several owners never disposes the
        // token source twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first stops the loop from starting a new read and makes in-flight handlers
        // see cancellation.
        _lifetime.Cancel();

        // The stream goes first: it is what a blocked read is waiting on, and the read
        // loop's wait on it is how it learns the connection is gone.
        await _stream.DisposeAsync().ConfigureAwait(false);

        try
        {
            await _readLoop.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The loop ending this way is the normal end of a live connection.
        }

        // The token source is disposed only after the loop has ended, because the loop and its
        // dispatched handlers still read its token.
        _lifetime.Dispose();
    }

    /// <summary>
    /// Reads messages until the connection closes, routing each to a waiting caller, to
    /// the request handler, or to the event handler. A request is handed to its own task
    /// so one slow handler never starves the responses and events queued behind it.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // One frame is capped at 1024 * 1024 bytes, so an oversized length ends the
                // connection instead of allocating the whole size.
                var frame = await BridgeControlFrames.ReadAsync(
                    _stream,
                    1024 * 1024,
                    cancellationToken).ConfigureAwait(false);
                // A null frame is the other end closing cleanly, and the finally block below still
                // fails every waiter.
                if (frame is null)
                {
                    return;
                }

                var envelope = BridgeControlEnvelopeCodec.Decode(frame);
                switch (envelope.Kind)
                {
                    case "response":
                        if (_pending.TryRemove(envelope.Id, out var waiter))
                        {
                            waiter.TrySetResult(envelope);
                        }

                        // A response nobody is waiting for answered a caller that gave up
                        // at its timeout first, and the answer lands once the wait is over.
                        break;
                    case "event":
                        Notify(envelope);
                        break;
                    default:
                        // Anything that is neither a response nor an event is treated as a
                        // request, so an unknown kind still gets an answer.
                        Dispatch(envelope, cancellationToken);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is BridgeControlProtocolException or InvalidDataException)
        {
            // A malformed or oversized frame has desynchronized the stream, and no answer
            // on it can be trusted. The connection is closed and every waiter is failed below.
            _logger.LogWarning("A Bridge control connection was closed after a malformed frame: {Reason}", ex.Message);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            // The connection is gone, and an answer will never come for what it carried.
            var closed = new IOException("The Bridge control connection closed.");
            // A caller that registers after this loop finishes is not failed here, but its wait
            // cancels on the lifetime token or its timeout.
            foreach (var waiter in _pending.Values)
            {
                waiter.TrySetException(closed);
            }
        }
    }

    /// <summary>
    /// Handles one request on its own task, up to <see cref="MaxConcurrentRequests" />
    /// at a time. The loop never waits on a handler, and a request over the ceiling is
    /// answered at once rather than queued.
    /// </summary>
    private void Dispatch(BridgeControlEnvelope request, CancellationToken cancellationToken)
    {
        // Wait(0) never blocks the read loop: a fifth request that arrives while four are running
        // is answered "busy" at once.
        if (!_requestSlots.Wait(0))
        {
            // Fire-and-forget: the answer's write ends quietly if the connection is gone.
            RespondAsync(request.Failure(
                "busy",
                "Too many requests are in flight on this connection."), cancellationToken);
            return;
        }

        // The task is not awaited, and its finally block releases the slot that was taken above.
        _ = Task.Run(() => HandleAndRespondAsync(request, cancellationToken));
    }

    /// <summary>
    /// Awaits one request's answer and writes it back. A failure on the way is turned
    /// into a failure answer or ends the task quietly, because <see cref="Dispatch" />
    /// drops the task as fire-and-forget.
    /// </summary>
    private async Task HandleAndRespondAsync(BridgeControlEnvelope request, CancellationToken cancellationToken)
    {
        try
        {
            BridgeControlEnvelope response;
            try
            {
                // With no handler, a request is still answered instead of leaving the caller
                // waiting until its timeout.
                response = _handleRequest is null
                    ? request.Failure("unknown_type", "This end takes no requests.")
                    : await _handleRequest(request, cancellationToken).ConfigureAwait(false);
            }
            catch (BridgeControlProtocolException ex)
            {
                // A protocol exception carries its own code to the caller and is not logged as an
                // internal error.
                response = request.Failure(ex.Code, ex.Message);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The connection is going away, and the request's caller is going with it.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "A Bridge control request {Type} failed.", request.Type);
                response = request.Failure("internal_error", "The Bridge service could not complete the request.");
            }

            // The answer must be a response carrying the request's own id, or the caller would
            // never be matched to it.
            if (response.Kind != "response" ||
                !string.Equals(response.Id, request.Id, StringComparison.Ordinal))
            {
                // A handler broke the exchange contract. Answering someone else's id would
                // strand the real caller at its timeout and hand another its result.
                _logger.LogError("A Bridge control handler answered {Type} with another message.", request.Type);
                response = request.Failure("internal_error", "The Bridge service could not complete the request.");
            }

            await RespondAsync(response, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The slot is released even when the write fails or the request is cancelled, or the
            // ceiling would shrink for good.
            _requestSlots.Release();
        }
    }

    /// <summary>
    /// Writes one answer, ending quietly when the connection is already gone: the peer
    /// left nobody waiting for it, and <see cref="ReadLoopAsync" /> learns of the dead
    /// connection from its own read.
    /// </summary>
    private async Task RespondAsync(BridgeControlEnvelope response, CancellationToken cancellationToken)
    {
        try
        {
            await WriteAsync(response, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }

    /// <summary>Delivers an event to the owner's handler, isolated against its failures.</summary>
    private void Notify(BridgeControlEnvelope controlEvent)
    {
        try
        {
            // With no handler, events are dropped, and a throwing handler is logged so the read
            // loop keeps running.
            _handleEvent?.Invoke(controlEvent);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A Bridge control event {Type} handler failed.", controlEvent.Type);
        }
    }

    /// <summary>
    /// Encodes and writes one message as a single frame.
    /// </summary>
    private async Task WriteAsync(BridgeControlEnvelope envelope, CancellationToken cancellationToken)
    {
        var bytes = BridgeControlEnvelopeCodec.Encode(envelope);
        // The gate keeps two writers from interleaving the bytes of their frames, and encoding
        // happens before it so the gate is held only while writing.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await BridgeControlFrames.WriteAsync(_stream, bytes, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }
}
