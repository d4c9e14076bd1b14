using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Turns "Cloud cannot be reached" from many identical Warning lines into one Warning at
/// the onset, Debug until reachability returns, and one Information at recovery. Only the
/// number of log lines changes; every outcome still reaches its destination.
/// </summary>
internal sealed class BridgeCloudOutageLog
{
    private readonly ILogger _logger;
    private readonly string _call;
    private readonly TimeProvider _time;

    private int _down;
    private long _sinceTicks;

    public BridgeCloudOutageLog(ILogger logger, string call, TimeProvider? time = null)
    {
        _logger = logger;
        _call = call;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Invoked exactly once per outage, at the reconnect edge, after the log has spoken.
    /// </summary>
    internal Action? AnswersAgain { get; set; }

    internal bool IsDown => Volatile.Read(ref _down) == 1;

    /// <summary>Call only for exceptions that <see cref="IsCloudUnreachable"/> accepts.</summary>
    internal void Unreachable(Exception exception)
    {
        // The exchange lets only the caller that flips the flag from 0 to 1 log the Warning, even
        // under concurrent failures.
        if (Interlocked.Exchange(ref _down, 1) == 0)
        {
            // The onset time is written after the flag, so a concurrent Reachable may briefly read
            // the previous onset.
            Interlocked.Exchange(ref _sinceTicks, _time.GetUtcNow().UtcTicks);
            _logger.LogWarning(exception,
                "Cloud cannot be reached; the Bridge works on and logs this call at Debug " +
                "until Cloud answers again. Call={Call}, Cause={Cause}",
                _call, Describe(exception));
            return;
        }

        _logger.LogDebug("Cloud still cannot be reached. Call={Call}, Cause={Cause}", _call,
            Describe(exception));
    }

    /// <summary>
    /// Transport-shaped outcomes are not always exceptions. A caller that finds a transport
    /// fault as a result enters the outage through this door: the onset Warning, Debug for the
    /// rest, one Information at recovery.
    /// </summary>
    internal void UnreachableBecause(string cause)
    {
        if (Interlocked.Exchange(ref _down, 1) == 0)
        {
            Interlocked.Exchange(ref _sinceTicks, _time.GetUtcNow().UtcTicks);
            _logger.LogWarning(
                "Cloud cannot be reached; the Bridge works on and logs this call at Debug " +
                "until Cloud answers again. Call={Call}, Cause={Cause}",
                _call, cause);
            return;
        }

        _logger.LogDebug("Cloud still cannot be reached. Call={Call}, Cause={Cause}", _call,
            cause);
    }

    internal static bool IsTransportReason(string reason) =>
        reason is "cloud_request_timeout" or "cloud_transport_unavailable";

    /// <summary>
    /// Ends the outage and logs how long it lasted, in whole seconds from its onset, with a
    /// backwards clock step clamped to zero; then invokes <see cref="AnswersAgain"/>.
    /// </summary>
    internal void Reachable()
    {
        // Only the caller that flips the flag back to 0 logs recovery and invokes AnswersAgain;
        // repeated successes return here.
        if (Interlocked.Exchange(ref _down, 0) == 0) return;
        var since = new DateTimeOffset(Interlocked.Read(ref _sinceTicks), TimeSpan.Zero);
        // Truncated to whole seconds and clamped so a backwards clock step reports zero, not a
        // negative duration.
        var seconds = Math.Max(0L, (long)(_time.GetUtcNow() - since).TotalSeconds);
        _logger.LogInformation("Cloud answers again. Call={Call}, UnreachableSeconds={UnreachableSeconds}",
            _call, seconds);
        try
        {
            AnswersAgain?.Invoke();
        }
        catch (Exception nudgeFault) when (nudgeFault is not (OutOfMemoryException
                         or StackOverflowException or AccessViolationException))
        {
            // A wake-up that cannot be delivered must never fault the request that found the way.
        }
    }

    /// <summary>Walks the exception chain. Any HTTP status proves Cloud answered, so it is
    /// never mistaken for an outage.</summary>
    internal static bool IsCloudUnreachable(Exception exception)
    {
        for (var cursor = exception; cursor is not null; cursor = cursor.InnerException)
        {
            if (cursor is HttpRequestException request)
            {
                // A status code means Cloud answered, so the whole chain is judged reachable
                // without looking deeper.
                if (request.StatusCode is not null) return false;
                if (request.HttpRequestError is HttpRequestError.NameResolutionError
                    or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError
                    or HttpRequestError.ProxyTunnelError or HttpRequestError.ResponseEnded) return true;
                // An HttpRequestException with another error keeps the walk going to inner
                // exceptions such as a SocketException.
                continue;
            }

            if (cursor is SocketException or TimeoutException or AuthenticationException) return true;
        }

        return false;
    }

    /// <summary>
    /// True when Cloud already produced an HTTP answer somewhere in the exception chain.
    /// </summary>
    internal static bool CloudAnswered(Exception exception)
    {
        for (var cursor = exception; cursor is not null; cursor = cursor.InnerException)
            if (cursor is HttpRequestException { StatusCode: not null }) return true;
        return false;
    }

    /// <summary>
    /// The expected reconnect-check outages: no Cloud answer in time because the network or Cloud
    /// is not up yet. A cancellation is also expected.
    /// </summary>
    internal static bool IsExpectedCloudOutage(Exception exception)
    {
        // An aggregate counts as expected only when every flattened inner fault is; an empty
        // aggregate is not.
        if (exception is AggregateException aggregate)
        {
            var inner = aggregate.Flatten().InnerExceptions;
            return inner.Count > 0 && inner.All(IsExpectedCloudOutage);
        }

        // Cancellation is taken as expected, including timeouts surfaced as cancellation.
        if (exception is OperationCanceledException) return true;

        for (var item = exception; item is not null; item = item.InnerException)
        {
            switch (item)
            {
                case HttpRequestException { StatusCode: not null }:
                    return false;
                // HttpIOException is not an HttpRequestException; classify its transport errors
                // the same way.
                case HttpIOException io when io.HttpRequestError is HttpRequestError.NameResolutionError
                    or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError
                    or HttpRequestError.ProxyTunnelError or HttpRequestError.ResponseEnded:
                    return true;
            }
        }

        return IsCloudUnreachable(exception);
    }

    /// <summary>
    /// One Information line, without a stack trace, for an expected Cloud outage.
    /// </summary>
    internal static void LogExpectedOutage(ILogger logger, string call, Exception exception)
    {
        logger.LogInformation(
            "Cloud could not be reached or did not answer in time; nothing is lost and the next " +
            "round retries. Call={Call}, Cause={Cause}, ExceptionType={ExceptionType}",
            call, Describe(exception), exception.GetType().Name);
    }

    /// <summary>
    /// A bounded noun per layer, never a server body: this log must not echo a credential that a
    /// handler materialized.
    /// </summary>
    private static string Describe(Exception exception)
    {
        for (Exception? cursor = exception; cursor is not null; cursor = cursor.InnerException)
        {
            switch (cursor)
            {
                case SocketException socket:
                    return "socket_" + socket.SocketErrorCode;
                case HttpRequestException request:
                    // An Unknown error names nothing, so the walk goes on to the inner exception.
                    if (request.HttpRequestError == HttpRequestError.Unknown) continue;
                    // A socket fault beneath names the cause more precisely; descend to it.
                    if (cursor.InnerException is SocketException) continue;
                    return "http_" + request.HttpRequestError;
                case TimeoutException:
                    return "timeout";
                case AuthenticationException:
                    return "tls_handshake";
            }
        }

        // Cancellation reads as timeout; any other unrecognised chain is reported by type name
        // only, never by message.
        return exception is null or OperationCanceledException ? "timeout" : exception.GetType().Name;
    }
}
