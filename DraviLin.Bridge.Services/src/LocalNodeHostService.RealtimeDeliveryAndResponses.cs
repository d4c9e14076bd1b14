/*
 * Decides whether a realtime event may still be published to a connected client, and writes the
 * HTTP and server-sent-event bytes that carry answers and events. Before publishing, a client's
 * lease and configuration are checked again or a recent check under the publication fence is
 * reused, and each event is then filtered by stream and permission. Event-stream frames are
 * written in a window that must finish before the device lease ends. Plain responses go through
 * one write timeout for header and body together. CORS headers come from the per-request origin
 * values, and disposal tears the host down only after a clean stop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Net.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Skips a full check only when the caller holds the publication fence, the lease is valid and
    /// not an offline transport lease, both lease expiries are in the future, any LAN session
    /// binding is still current, no mutation happened since the last check, that check is under 500
    /// ms old and the configuration binding still equals the one authorized. Otherwise it
    /// revalidates, and throws LocalNodeRealtimeAuthorizationChangedException if that fails.
    /// </summary>
    private async Task EnsureRealtimePublicationAuthorizedAsync(
        LocalNodeRealtimePublicationContext publicationContext,
        CancellationToken cancellationToken,
        bool publicationFenceAlreadyHeld = false,
        bool authenticateConfiguredAccessToken = true)
    {
        // The revision is read before the awaited revalidation and stored after it. A mutation
        // that lands during revalidation therefore leaves a stale stored revision, and the next
        // call cannot take the fast path.
        var currentMutationRevision = _realtimePublicationFence.MutationRevision;
        var validatedAtUtc = DateTimeOffset.UtcNow;
        var authorizedLease = publicationContext.AuthorizedLease;
        var currentConfiguration = _configurationService.GetRealtimeConfigurationBinding();
        // Example: a check at the same revision 200 ms ago returns here; the same check 600 ms ago
        // falls through to full revalidation.
        if (publicationFenceAlreadyHeld &&
            authorizedLease?.IsValid is true &&
            authorizedLease.OfflineAuthenticationTransportLease is null &&
            authorizedLease.LeaseExpiresAtUtc is { } deviceLeaseExpiresAtUtc &&
            deviceLeaseExpiresAtUtc > validatedAtUtc &&
            authorizedLease.PrincipalLeaseExpiresAtUtc is { } principalLeaseExpiresAtUtc &&
            principalLeaseExpiresAtUtc > validatedAtUtc &&
            (
                authorizedLease.ManagedLanSessionBinding is not { } sessionBinding ||
                _lanPrincipalSessionResolver.IsCurrent(sessionBinding)) &&
            publicationContext.ValidatedMutationRevision == currentMutationRevision &&
            publicationContext.ValidatedAtTimestamp != 0 &&
            Stopwatch.GetElapsedTime(publicationContext.ValidatedAtTimestamp) < TimeSpan.FromMilliseconds(500) &&
            currentConfiguration == publicationContext.AuthorizedConfiguration)
        {
            return;
        }

        // Revalidation is judged against the business, node and revision that were authorized. A
        // configuration that has since changed is therefore compared with what the client was
        // actually granted.
        var validAuthorization = await RevalidateRealtimeAuthorizationAsync(
            publicationContext.AccessToken,
            publicationContext.AuthorizedLease,
            publicationContext.AuthorizedConfiguration.BusinessId,
            publicationContext.AuthorizedConfiguration.NodeId,
            publicationContext.AuthorizedConfiguration.Revision,
            publicationContext.RequestedStreamNames,
            publicationContext.AuthorizedStreamNames,
            publicationContext.AuthorizedPermissionStamp,
            cancellationToken,
            publicationFenceAlreadyHeld,
            authenticateConfiguredAccessToken).ConfigureAwait(false);
        if (!validAuthorization)
        {
            throw new LocalNodeRealtimeAuthorizationChangedException();
        }

        // Only a check made while holding the fence is recorded, so the fast path above never
        // reuses a result gathered outside it.
        if (publicationFenceAlreadyHeld)
        {
            publicationContext.ValidatedMutationRevision = currentMutationRevision;
            publicationContext.ValidatedAtTimestamp = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Test hook that runs after the final publication check. With no injector set, the
    /// null-conditional call falls back to a completed task.
    /// </summary>
    private Task InjectFinalRealtimePublicationFaultAsync(CancellationToken cancellationToken)
        => _realtimeReplayFaultInjector?.Invoke(
               LocalNodeRealtimeReplayFaultStage.AfterFinalPublicationValidation,
               cancellationToken)
           ?? Task.CompletedTask;

    /// <summary>
    /// Throws when the client's cursor lies below the oldest retained event, since replay would
    /// skip events. For example, with a floor of 1000, a cursor of 950 throws and a cursor of 1000
    /// passes.
    /// </summary>
    private static void EnsureDurableRealtimeCursorRetained(
        LocalNodeRealtimeCursorState cursorState,
        long lastEventId)
    {
        if (lastEventId < cursorState.RetentionFloorEventId)
        {
            throw new InvalidDataException(
                "Durable realtime cursor is behind the retained event range; full repair is required.");
        }
    }

    /// <summary>
    /// Returns null to skip the event. Only streams in the authorized set pass. Command-status
    /// events need a journal lookup whose payload travels with the prepared event, and every other
    /// stream goes through the permission check.
    /// </summary>
    private async Task<LocalNodeRealtimePreparedEvent?> ShouldDeliverRealtimeEventAsync(
        LocalNodeRealtimeEvent localEvent,
        LocalNodeRealtimePublicationContext publicationContext,
        CancellationToken cancellationToken)
    {
        if (!publicationContext.AuthorizedStreamNames.Contains(localEvent.StreamName))
        {
            return null;
        }

        if (localEvent.StreamName.Equals(HybridEdgeCommandStatusRealtimeStream, StringComparison.OrdinalIgnoreCase))
        {
            var preparedNotification = await ShouldDeliverHybridEdgeCommandStatusRealtimeEventAsync(
                    localEvent,
                    publicationContext,
                    cancellationToken)
                .ConfigureAwait(false);
            return preparedNotification is null
                ? null
                : new LocalNodeRealtimePreparedEvent(localEvent, preparedNotification);
        }

        return ShouldDeliverDomainRealtimeEvent(localEvent, publicationContext)
            ? new LocalNodeRealtimePreparedEvent(localEvent)
            : null;
    }

    /// <summary>
    /// Returns the fixed revalidation interval when no lease expiry is known, or the time left on
    /// the lease when that is shorter, with zero for an expired lease. For example, a lease ending
    /// in 10 s with a longer interval gives 10 s.
    /// </summary>
    private static TimeSpan ResolveRealtimeAuthorizationRevalidationDelay(
        LocalNodeDeviceLeaseValidationResult? authorizedLease)
    {
        if (authorizedLease?.LeaseExpiresAtUtc is not { } leaseExpiresAtUtc)
        {
            return LocalNodeRealtimeAuthorizationRevalidationInterval;
        }

        var remainingLeaseLifetime = leaseExpiresAtUtc - DateTimeOffset.UtcNow;
        return remainingLeaseLifetime <= TimeSpan.Zero
            ? TimeSpan.Zero
            : remainingLeaseLifetime < LocalNodeRealtimeAuthorizationRevalidationInterval
                ? remainingLeaseLifetime
                : LocalNodeRealtimeAuthorizationRevalidationInterval;
    }

    /// <summary>
    /// A trimmed device id identifies leased clients. A blank or whitespace-only id falls back to
    /// the remote address, or "loopback" when no address is known.
    /// </summary>
    private static string CreateRealtimeSubscriberKey(
        LocalNodeDeviceLeaseValidationResult? authorizedLease,
        IPAddress? remoteAddress)
    {
        return string.IsNullOrWhiteSpace(authorizedLease?.DeviceId)
            ? $"remote:{remoteAddress?.ToString() ?? "loopback"}"
            : $"device:{authorizedLease.DeviceId.Trim()}";
    }

    /// <summary>
    /// There are three outcomes: an absent header is accepted with a null id, and a repeated header
    /// or a value that fails normalization is rejected.
    /// </summary>
    private static bool TryReadRealtimeClientSessionId(
        LocalNodeHttpRequest request,
        out string? clientSessionId)
    {
        if (!request.Headers.TryGetValue(LocalNodeRealtimeClientSessionHeader, out var candidate))
        {
            clientSessionId = null;
            return true;
        }

        if (request.DuplicateHeaderNames.Contains(LocalNodeRealtimeClientSessionHeader) ||
            !TryNormalizeRealtimeClientSessionId(candidate, out clientSessionId))
        {
            clientSessionId = null;
            return false;
        }

        return true;
    }

    internal static bool TryNormalizeRealtimeClientSessionId(
        string? value,
        out string? clientSessionId)
    {
        // On failure the trimmed value is still left in the out parameter, which is why the caller
        // above resets it to null.
        clientSessionId = value?.Trim();
        // The trimmed id must have a length from MaximumCanonicalOrderHeadTargetsPerRequest up to
        // 128 and use only ASCII letters, digits, '-' and '_'. A null input yields false.
        return clientSessionId is { Length: >= MaximumCanonicalOrderHeadTargetsPerRequest and <= 128 } &&
               clientSessionId.All(static character =>
                   character is >= 'a' and <= 'z' or
                                >= 'A' and <= 'Z' or
                                >= '0' and <= '9' or
                                '-' or
                                '_');
    }

    /// <summary>
    /// Length prefixes keep different splits apart. Subscriber "ab" with session "c" gives
    /// "2:ab1:c", while "a" with "bc" gives "1:a2:bc".
    /// </summary>
    private static string CreateRealtimeSupersessionKey(
        string subscriberKey,
        string clientSessionId)
        => $"{subscriberKey.Length}:{subscriberKey}{clientSessionId.Length}:{clientSessionId}";

    /// <summary>
    /// An absent header succeeds with zero and hasLastEventId false. NumberStyles.None rejects
    /// signs, spaces and separators, so "42" parses but " 42" and "-1" fail.
    /// </summary>
    private static bool TryParseLastEventId(
        IReadOnlyDictionary<string, string> headers,
        out bool hasLastEventId,
        out long lastEventId)
    {
        hasLastEventId = headers.TryGetValue("Last-Event-ID", out var value);
        if (!hasLastEventId)
        {
            lastEventId = 0;
            return true;
        }

        return long.TryParse(
                   value,
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out lastEventId) &&
               lastEventId >= 0;
    }

    /// <summary>
    /// A missing or blank streams parameter subscribes to all five supported streams. Otherwise the
    /// requested names are intersected with them, ignoring case, so "order, Kitchen,foo" yields
    /// order and Kitchen.
    /// </summary>
    private static IReadOnlySet<string> ResolveRealtimeEventStreams(string query)
    {
        var supportedStreams = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            HybridEdgeCommandStatusRealtimeStream,
            "delivery",
            "kitchen",
            "operation",
            "order"
        };

        var streams = TryGetQueryValue(query, "streams");
        if (string.IsNullOrWhiteSpace(streams))
        {
            return supportedStreams;
        }

        var requestedStreams = streams
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(supportedStreams.Contains)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // When no requested name is supported, the result is an empty set rather than all streams,
        // so the client receives no domain events.
        return requestedStreams.Count > 0
            ? requestedStreams
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing, unparsable, zero or negative heartbeatMs uses the default. Other values are
    /// clamped between the minimum and maximum intervals.
    /// </summary>
    private static TimeSpan ResolveRealtimeHeartbeatInterval(string query)
    {
        if (!int.TryParse(
                TryGetQueryValue(query, "heartbeatMs"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var milliseconds) ||
            milliseconds <= 0)
        {
            return LocalNodeRealtimeHeartbeatInterval;
        }

        var requested = TimeSpan.FromMilliseconds(milliseconds);
        if (requested < LocalNodeRealtimeMinimumHeartbeatInterval)
        {
            return LocalNodeRealtimeMinimumHeartbeatInterval;
        }

        return requested > LocalNodeRealtimeMaximumHeartbeatInterval
            ? LocalNodeRealtimeMaximumHeartbeatInterval
            : requested;
    }

    /// <summary>
    /// An operational capture stream only records status, reason and body, with no headers or
    /// timeout. Every other stream gets a full HTTP/1.1 response.
    /// </summary>
    internal static async Task WriteResponseAsync(
        Stream stream,
        int statusCode,
        string reason,
        string body,
        CancellationToken cancellationToken,
        bool noStore = false,
        bool close = true,
        bool keepAlive = false,
        bool closeConnection = false,
        bool corsAllowed = true,
        bool appendCommandSummary = false)
    {
        if (stream is OperationalResponseStream operationalStream)
        {
            operationalStream.Capture(statusCode, reason, body);
            return;
        }

        // The connection stays open for another request only when the caller asks for it and
        // nothing asks to close it.
        var keepConnection = (keepAlive || !close) && !closeConnection;
        // Records the keep-alive decision on the current connection when one is set, so it agrees
        // with the Connection header sent below.
        if (CurrentConnection.Value is { } connection)
        {
            connection.KeepAlive = keepConnection;
        }

        // Content-Length counts UTF-8 bytes, not characters; a body of "é" is 2 bytes.
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var corsHeaders = corsAllowed ? CreateCorsHeaders() : string.Empty;
        // A command summary (money state at this instant) is never cached, like a no-store answer.
        var header = $"HTTP/1.1 {statusCode} {reason}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\n" +
            (noStore || appendCommandSummary ? "Cache-Control: no-store\r\n" : string.Empty) +
            (keepConnection ? "Connection: keep-alive\r\n" : "Connection: close\r\n") +
            $"{corsHeaders}\r\n";
        var headerBytes = Encoding.ASCII.GetBytes(header);
        // One timeout source covers both header and body, so the whole response shares a single
        // window rather than one per write.
        using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        writeTimeout.CancelAfter(LocalNodeResponseWriteTimeout);
        await WriteBoundedResponseBytesAsync(
                stream,
                headerBytes,
                writeTimeout.Token,
                cancellationToken)
            .ConfigureAwait(false);
        if (bodyBytes.Length > 0)
        {
            await WriteBoundedResponseBytesAsync(
                    stream,
                    bodyBytes,
                    writeTimeout.Token,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns a cancellation caused only by the write window into an IOException. When the caller
    /// itself cancelled, the OperationCanceledException passes through unchanged.
    /// </summary>
    private static async Task WriteBoundedResponseBytesAsync(
        Stream stream,
        byte[] bytes,
        CancellationToken writeTimeoutToken,
        CancellationToken callerCancellationToken)
    {
        try
        {
            await stream.WriteAsync(bytes, writeTimeoutToken).ConfigureAwait(false);

        }
        catch (OperationCanceledException exception)
            when (!callerCancellationToken.IsCancellationRequested &&
                  writeTimeoutToken.IsCancellationRequested)
        {
            throw new IOException(
                "The Local Node response write exceeded its bounded response window.",
                exception);
        }
    }

    /// <summary>
    /// The event-stream head has no Content-Length because the body stays open. It is flushed at
    /// once so the client sees the stream start before any event.
    /// </summary>
    private static async Task WriteEventStreamHeadersAsync(Stream stream, CancellationToken cancellationToken)
    {
        var corsHeaders = CreateCorsHeaders();
        var header = "HTTP/1.1 200 OK\r\n" +
            "Content-Type: text/event-stream; charset=utf-8\r\n" +
            "Cache-Control: no-store\r\n" +
            "Connection: keep-alive\r\n" +
            corsHeaders +
            "\r\n";
        var headerBytes = Encoding.ASCII.GetBytes(header);
        await stream.WriteAsync(headerBytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Negative ids are always rejected, and zero is accepted only with allowZero. For id 7 the
    /// frame is "id: 7", "event: local-node-cursor" and "data: {}", and the closing blank line ends
    /// the event.
    /// </summary>
    private static async Task WriteSseCursorAsync(
        Stream stream,
        long eventId,
        DateTimeOffset? leaseExpiresAtUtc,
        CancellationToken cancellationToken,
        bool allowZero = false,
        bool includeInitialProjectionServingManifest = false)
    {
        if (eventId < 0 || (!allowZero && eventId == 0))
        {
            throw new ArgumentOutOfRangeException(nameof(eventId));
        }

        var frame =
            $"id: {eventId.ToString(CultureInfo.InvariantCulture)}\n" +
            "event: local-node-cursor\n" +
            // The first cursor of a connection tells the client the projection was serving
            // (not reconciling) when its baseline was taken.
            (includeInitialProjectionServingManifest
                ? "data: {\"initialProjectionServing\":true}\n\n"
                : "data: {}\n\n");
        var bytes = Encoding.UTF8.GetBytes(frame);
        await WriteBoundedRealtimeFrameAsync(
                stream,
                bytes,
                leaseExpiresAtUtc,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the lease before starting, then writes and flushes within a window that cannot run
    /// past the lease. A timeout becomes an IOException, while caller cancellation propagates as
    /// is.
    /// </summary>
    private static async Task WriteBoundedRealtimeFrameAsync(
        Stream stream,
        byte[] frameBytes,
        DateTimeOffset? leaseExpiresAtUtc,
        CancellationToken cancellationToken)
    {
        EnsureRealtimeFramePublicationCanStart(leaseExpiresAtUtc);
        var writeWindow = ResolveRealtimeFrameWriteWindow(leaseExpiresAtUtc);
        using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        writeTimeout.CancelAfter(writeWindow);
        try
        {
            await stream.WriteAsync(frameBytes, writeTimeout.Token).ConfigureAwait(false);
            await stream.FlushAsync(writeTimeout.Token).ConfigureAwait(false);

        }
        catch (OperationCanceledException exception)
            when (!cancellationToken.IsCancellationRequested)
        {
            throw new IOException(
                "The Local Node realtime frame write exceeded its bounded publication window.",
                exception);
        }
    }

    /// <summary>
    /// Refuses to start a frame when the lease ends within one frame write timeout, so no frame can
    /// finish after authorization lapses. If that timeout were 5 s, a lease ending in 3 s would
    /// throw.
    /// </summary>
    private static void EnsureRealtimeFramePublicationCanStart(DateTimeOffset? leaseExpiresAtUtc)
    {
        if (leaseExpiresAtUtc is not { } leaseExpiresAt)
        {
            return;
        }

        var remaining = leaseExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= LocalNodeRealtimeFrameWriteTimeout)
        {
            throw new LocalNodeRealtimeAuthorizationChangedException();
        }
    }

    /// <summary>
    /// Repeats the lease check because time passes after the start check. It returns the shorter of
    /// the frame timeout and the time left on the lease.
    /// </summary>
    private static TimeSpan ResolveRealtimeFrameWriteWindow(DateTimeOffset? leaseExpiresAtUtc)
    {
        if (leaseExpiresAtUtc is not { } leaseExpiresAt)
        {
            return LocalNodeRealtimeFrameWriteTimeout;
        }

        var remaining = leaseExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= LocalNodeRealtimeFrameWriteTimeout)
        {
            throw new LocalNodeRealtimeAuthorizationChangedException();
        }

        return remaining < LocalNodeRealtimeFrameWriteTimeout
            ? remaining
            : LocalNodeRealtimeFrameWriteTimeout;
    }

    private static async Task WriteSseCommentAsync(Stream stream, string comment, CancellationToken cancellationToken)
    {
        // CR and LF become spaces so the text stays on one comment line and cannot begin new
        // fields or end the event.
        var sanitized = comment.Replace('\r', ' ').Replace('\n', ' ');
        var bytes = Encoding.UTF8.GetBytes($": {sanitized}\n\n");
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Headers are produced only when an allowed origin was recorded for the current request. That
    /// origin is echoed with Vary: Origin so caches keep answers for different origins apart.
    /// </summary>
    private static string CreateCorsHeaders()
    {
        var origin = CurrentCorsAllowOrigin.Value;
        if (string.IsNullOrWhiteSpace(origin))
        {
            return string.Empty;
        }

        return
            $"Access-Control-Allow-Origin: {origin}\r\n" +
            "Vary: Origin\r\n" +
            "Access-Control-Allow-Methods: GET, HEAD, POST, OPTIONS\r\n" +
            "Access-Control-Allow-Headers: Content-Type, Authorization, X-Requested-With, X-Correlation-ID, X-Client-Platform, X-Local-Node-Access-Token, X-Local-Node-Pairing-Proof, X-Local-Node-Route, X-Local-Node-Route-Reason, X-Local-Node-Candidate, X-Local-Node-Support-Export-Consent, X-Local-Node-Realtime-Client-Session, X-Hybrid-Edge-Payment-Prepared-Authority, X-Hybrid-Edge-Order-Prepared-Generation, If-None-Match, X-Hybrid-Edge-Bundle-Refresh, X-Hybrid-Edge-Canonical-Order-Head-Targets, X-Hybrid-Edge-Canonical-Order-Head-Recovery, Last-Event-ID, baggage, sentry-trace\r\n" +
            "Access-Control-Expose-Headers: ETag, X-Edge-Bundle-Freshness, X-Edge-Bundle-Authorization-Basis, X-Edge-Bundle-Valid-Until-Utc\r\n" +
            (CurrentCorsAllowPrivateNetwork.Value ? "Access-Control-Allow-Private-Network: true\r\n" : string.Empty);
    }

    private static string? ResolveCorsAllowOrigin(IReadOnlyDictionary<string, string> headers)
    {
        // A missing or disallowed Origin yields null, and CreateCorsHeaders then emits nothing.
        if (!headers.TryGetValue("Origin", out var origin) || !IsAllowedCorsOrigin(origin))
        {
            return null;
        }

        return origin;
    }

    private static bool IsAllowedCorsOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme is "capacitor" or "tauri")
        {
            return uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        }

        if (uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address))
        {
            return true;
        }

        return uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
               AllowedProductionCorsHosts.Contains(uri.Host);
    }

    /// <summary>
    /// Matches "true" in any letter case.
    /// </summary>
    private static bool IsPrivateNetworkAccessPreflight(IReadOnlyDictionary<string, string> headers)
        => headers.TryGetValue("Access-Control-Request-Private-Network", out var value) &&
           value.Equals("true", StringComparison.OrdinalIgnoreCase);

    internal static async Task WriteBinaryResponseAsync(
        Stream stream,
        int statusCode,
        string reason,
        byte[] bodyBytes,
        string contentType,
        string fileName,
        CancellationToken cancellationToken)
    {
        // Quotes are removed so the file name cannot close the quoted Content-Disposition value
        // early.
        var safeFileName = fileName.Replace("\"", string.Empty, StringComparison.Ordinal);
        // Binary answers always close the connection and carry no CORS headers. Like
        // WriteResponseAsync, header and body share one write window.
        var header = $"HTTP/1.1 {statusCode} {reason}\r\n" +
                     $"Content-Type: {contentType}\r\n" +
                     $"Content-Length: {bodyBytes.Length}\r\n" +
                     $"Content-Disposition: attachment; filename=\"{safeFileName}\"\r\n" +
                     "Connection: close\r\n\r\n";
        var headerBytes = Encoding.ASCII.GetBytes(header);
        using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        writeTimeout.CancelAfter(LocalNodeResponseWriteTimeout);
        await WriteBoundedResponseBytesAsync(
                stream,
                headerBytes,
                writeTimeout.Token,
                cancellationToken)
            .ConfigureAwait(false);
        if (bodyBytes.Length > 0)
        {
            await WriteBoundedResponseBytesAsync(
                    stream,
                    bodyBytes,
                    writeTimeout.Token,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private static string ResolveClientHost(IPAddress bindAddress)
    {
        // A wildcard bind is reached by local clients through 127.0.0.1. Any other bind address is
        // given back as its own text.
        if (IPAddress.Any.Equals(bindAddress) || IPAddress.IPv6Any.Equals(bindAddress))
        {
            return "127.0.0.1";
        }

        return bindAddress.ToString();
    }

    private IPAddress ResolveBindAddress(string host, bool allowLanAccess)
    {
        // A loopback literal is kept as given, so "::1" stays IPv6 loopback. "localhost" maps to
        // IPv4 loopback, and every other host logs a warning and also binds to IPv4 loopback.
        if (IPAddress.TryParse(host, out var explicitAddress) && IPAddress.IsLoopback(explicitAddress))
        {
            return explicitAddress;
        }

        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return IPAddress.Loopback;
        }

        _logger.LogWarning(
            "Local Node host {Host} is not loopback; insecure LAN transport is disabled, falling back to {Loopback}.",
            host,
            "127.0.0.1");
        return IPAddress.Loopback;
    }

    public void Dispose()
    {
        // The flag is set under the lifecycle lock so only the first call proceeds.
        lock (_lifecycleLock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        var stoppedCleanly = false;
        try
        {
            // Stop runs synchronously, and any exception from it is swallowed.
            StopAsync().GetAwaiter().GetResult();
            stoppedCleanly = true;
        }
        catch
        {
        }
        // If stopping failed, no gate or fence is disposed, since work may still hold them. The
        // fence and database gate are disposed only when this instance owns them.
        if (!stoppedCleanly) return;
        if (_ownsRealtimePublicationFence) _realtimePublicationFence.Dispose();
        if (_ownsDatabaseAccessGate) _databaseAccessGate.Dispose();
        _edgeBundleRequestAdmission.Dispose();
        _operationalReadCoalescer?.Dispose();
        _acceptedClientAdmission.Dispose();
        _realtimeClientAdmission.Dispose();
    }

    /// <summary>
    /// Domain events reach a leased client only when it holds a permission of the event's stream.
    /// The loopback test bypass carries no lease; its streams were fixed when it connected.
    /// </summary>
    private static bool ShouldDeliverDomainRealtimeEvent(
        LocalNodeRealtimeEvent localEvent,
        LocalNodeRealtimePublicationContext publicationContext)
    {
        // A client without a valid lease passes every stream it was given. The stream name is
        // lowered, so matching ignores case, and an unknown stream is never delivered.
        if (publicationContext.AuthorizedLease is not { IsValid: true })
        {
            return true;
        }

        var permissions = publicationContext.AuthorizedPermissionNames;
        return localEvent.StreamName.ToLowerInvariant() switch
        {
            "order" => HasAnyAuthorizedRealtimePermission(
                permissions,
                OrderRealtimePermissionNames
                    .Concat(InventoryAvailabilityRealtimePermissionNames)
                    .Concat(OrderCustomerAccountTransferRealtimePermissionNames)
                    .Concat(KitchenRealtimePermissionNames)
                    .Concat(DeliveryRealtimePermissionNames)),
            "kitchen" => HasAnyAuthorizedRealtimePermission(permissions, KitchenRealtimePermissionNames),
            "delivery" => HasAnyAuthorizedRealtimePermission(permissions, DeliveryRealtimePermissionNames),
            "operation" => HasAnyAuthorizedRealtimePermission(permissions, OperationRealtimePermissionNames),
            _ => false,
        };
    }

    /// <summary>
    /// A command-status event names a receipt. It is delivered only when the journal still holds
    /// that receipt for this principal; the payload then carries the current summary and the
    /// stream the command's aggregate belongs to.
    /// </summary>
    private async Task<object?> ShouldDeliverHybridEdgeCommandStatusRealtimeEventAsync(
        LocalNodeRealtimeEvent localEvent,
        LocalNodeRealtimePublicationContext publicationContext,
        CancellationToken cancellationToken)
    {
        var lease = publicationContext.AuthorizedLease;
        // Skips the event when no status service exists, the lease lacks a positive business id,
        // node id or user id, the event names no receipt, or the client has no command-status
        // permission.
        if (_hybridEdgeCommandStatusService is null ||
            lease is not { IsValid: true, BusinessId: > 0 } ||
            string.IsNullOrWhiteSpace(lease.NodeId) ||
            string.IsNullOrWhiteSpace(lease.UserId) ||
            string.IsNullOrWhiteSpace(localEvent.EntityId) ||
            !HasAnyAuthorizedRealtimePermission(
                publicationContext.AuthorizedPermissionNames,
                CommandStatusRealtimePermissionNames))
        {
            return null;
        }

        // The principal checks permissions against the names authorized for this connection, not a
        // fresh lookup.
        var principal = HybridEdgeCommandJournalV2CommandStatusPrincipal.FromAuthoritativePermissionEvaluator(
            lease.BusinessId.Value,
            lease.NodeId,
            lease.UserId,
            publicationContext.AuthorizedPermissionNames.Contains);
        var result = await _hybridEdgeCommandStatusService
            .ReadAsync(
                HybridEdgeCommandJournalV2CommandStatusLookup.ByReceiptId(localEvent.EntityId),
                principal,
                cancellationToken)
            .ConfigureAwait(false);
        // Anything other than a found receipt with both a summary and a realtime binding is
        // dropped silently.
        if (result.Kind != HybridEdgeCommandJournalV2CommandStatusResultKind.Found ||
            result.Summary is not { } summary ||
            result.RealtimeBinding is not { } binding)
        {
            return null;
        }

        // The root binding gives the stream, entity type and aggregate id so the client can find
        // the record the command changed.
        return new HybridEdgeCommandStatusRealtimePayloadV2
        {
            Version = summary.Version,
            ReceiptId = summary.ReceiptId,
            TransportState = summary.TransportState,
            UpdatedAtUtc = summary.UpdatedAtUtc,
            CommandType = binding.CommandType,
            AggregateType = binding.AggregateType,
            AggregateId = binding.AggregateId,
            RootBinding = new HybridEdgeCommandStatusRealtimeRootBinding(
                binding.StreamName,
                binding.EntityType,
                binding.AggregateId),
        };
    }
}
