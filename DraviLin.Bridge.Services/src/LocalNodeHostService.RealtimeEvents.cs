    /*
     * Parses raw HTTP request parts (request line, headers, Content-Length, query string) and
     * serves the Local Node realtime endpoint as a Server-Sent Events stream backed by a durable
     * event log. HandleLocalNodeRealtimeEventsAsync runs checks in a fixed order: service
     * availability, stream selection, permission filtering, configuration binding, Last-Event-ID,
     * authorization revalidation, subscription and cursor range. Each failed check writes a JSON
     * error and returns before any event-stream headers are sent. Once streaming, it publishes a
     * baseline cursor or resumes from the client's id, replays the durable log, then loops over
     * subscription wake-ups, heartbeats and authorization revalidation timers. lastEventId carries
     * the stream position between steps. Each publication step holds a reader on the shared
     * publication fence, reauthorizes, and checks the lease expiry before writing a frame.
     */
    using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using DraviLin.Shared;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Splits each line at its first colon. Names are matched case-insensitively and values are
    /// trimmed. Repeats are not rejected here; the later value overwrites the earlier one and the
    /// name goes into the duplicate set, so callers such as ParseContentLength decide whether a
    /// repeat matters. Example: "Content-Length: 5" then "content-length: 7" leaves the value "7"
    /// and marks the name as duplicated.
    /// </summary>
    private static (Dictionary<string, string> Headers, HashSet<string> DuplicateHeaderNames) ParseHeaders(
        IEnumerable<string> headerLines)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var duplicateHeaderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var headerLine in headerLines)
        {
            var separatorIndex = headerLine.IndexOf(':', StringComparison.Ordinal);
            // A result of -1 means there is no colon, and 0 means the name would be empty; both
            // are rejected as malformed.
            if (separatorIndex <= 0)
            {
                throw LocalNodeHttpRequestRejectedException.BadRequest("request_header_invalid");
            }

            // The name is trimmed before validation, so "Host : x" is accepted with the name
            // "Host". Whitespace inside the name still fails the character test below.
            var headerName = headerLine[..separatorIndex].Trim();
            // Only token characters pass. The test rejects control characters and space (<= ' '),
            // DEL and anything non-ASCII (>= 127), and each listed separator character.
            if (headerName.Length == 0
                || headerName.Any(character =>
                    character <= ' '
                    || character >= 127
                    || "()<>@,;:\\\"/[]?={}".IndexOf(character) >= 0))
            {
                throw LocalNodeHttpRequestRejectedException.BadRequest("request_header_invalid");
            }

            // The value is everything after the first colon, trimmed. Later colons stay in the
            // value, as in "Host: localhost:8080".
            var headerValue = headerLine[(separatorIndex + 1)..].Trim();
            // The dictionary comparer is case-insensitive, so differently cased spellings of one
            // name count as duplicates.
            if (headers.ContainsKey(headerName))
            {
                duplicateHeaderNames.Add(headerName);
            }
            headers[headerName] = headerValue;
        }

        return (headers, duplicateHeaderNames);
    }

    /// <summary>
    /// Returns 0 when the header is absent, so a request without Content-Length is read as having
    /// no body.
    /// </summary>
    private static int ParseContentLength(
        IReadOnlyDictionary<string, string> headers,
        IReadOnlySet<string> duplicateHeaderNames)
    {
        // Two Content-Length headers are rejected outright, even if they carry the same value.
        if (duplicateHeaderNames.Contains("Content-Length"))
        {
            throw LocalNodeHttpRequestRejectedException.BadRequest("content_length_ambiguous");
        }

        if (!headers.TryGetValue("Content-Length", out var contentLengthValue))
        {
            return 0;
        }

        // NumberStyles.None accepts plain digits only. "-1", "+5", "5.0" and "0x10" all fail, and
        // so does a value too large for a long; each becomes content_length_invalid.
        if (!long.TryParse(
                contentLengthValue,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var contentLength))
        {
            throw LocalNodeHttpRequestRejectedException.BadRequest("content_length_invalid");
        }

        // The limit is 1 MiB (1,048,576 bytes). A value of 1,048,577 is rejected as too large
        // rather than as invalid.
        if (contentLength > 1024L * 1024L)
        {
            throw LocalNodeHttpRequestRejectedException.PayloadTooLarge("request_body_too_large");
        }

        // After the limit check the value is at most 1,048,576, so the checked narrowing to int
        // cannot overflow.
        return checked((int)contentLength);
    }

    /// <summary>
    /// Returns three empty strings for a line with fewer than two space-separated tokens, so
    /// callers must handle an empty method and path instead of catching an exception. The HTTP
    /// version token is ignored.
    /// </summary>
    private static (string Method, string Path, string Query) ParseRequestLine(string requestLine)
    {
        // The split is capped at three parts and empty entries are dropped. "GET
        // /events?streams=a HTTP/1.1" with a doubled space still yields the method "GET" and the
        // target "/events?streams=a".
        var parts = requestLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        // Only the first '?' separates path from query, so "/a?x=1?y" gives the path "/a" and the
        // query "x=1?y".
        var target = parts[1].Split('?', 2, StringSplitOptions.None);
        var path = target[0];
        var query = target.Length > 1 ? target[1] : string.Empty;
        return (parts[0], path, query);
    }

    /// <summary>
    /// Returns the value of the first pair whose unescaped name matches the key case-insensitively.
    /// It returns null when the key is missing or the query is blank, and an empty string for a
    /// bare name with no '='. Example: the query "a=1&amp;A=2" with key "a" returns "1".
    /// </summary>
    private static string? TryGetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=');
            // The name is percent-decoded but '+' in it is not turned into a space, so "my+key"
            // matches only the key "my+key".
            var name = Uri.UnescapeDataString(separatorIndex >= 0 ? pair[..separatorIndex] : pair);
            if (!name.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = separatorIndex < 0 ? string.Empty : pair[(separatorIndex + 1)..];
            // '+' is replaced before percent-decoding, so an encoded plus survives as a literal:
            // "a+b%2B" decodes to "a b+".
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        return null;
    }

    /// <summary>
    /// Serves one SSE connection. The request arrives holding a database reader lease, which this
    /// method releases before the initial replay. All error responses use close: false.
    /// </summary>
    private async Task HandleLocalNodeRealtimeEventsAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult authorizedLease,
        LocalNodeDatabaseAccessGate.LocalNodeDatabaseAccessGateLease databaseAccessLease,
        CancellationToken cancellationToken)
    {
        // Both the broadcast service and the durable reader are needed, because notifications only
        // wake the loop and the frames come from the durable log.
        if (_eventBroadcastService is null || _durableRealtimeReader is null)
        {
            await WriteResponseAsync(
                    stream,
                    503,
                    "Service Unavailable",
                    JsonSerializer.Serialize(new
                    {
                        error = "local_realtime_events_unavailable"
                    }, JsonOptions),
                    cancellationToken,
                    close: false)
                .ConfigureAwait(false);
            return;
        }

        // When ResolveRealtimeEventStreams yields no stream names from the query, the request
        // fails with 400 before any authorization work.
        var requestedStreamNames = ResolveRealtimeEventStreams(request.Query);
        if (requestedStreamNames.Count == 0)
        {
            await WriteResponseAsync(
                    stream,
                    400,
                    "Bad Request",
                    JsonSerializer.Serialize(new
                    {
                        error = "unsupported_realtime_stream"
                    }, JsonOptions),
                    cancellationToken,
                    close: false)
                .ConfigureAwait(false);
            return;
        }

        // streamNames starts as the full requested set and is narrowed below. Both sets are later
        // passed to revalidation and to the publication context.
        IReadOnlySet<string> streamNames = requestedStreamNames;
        // Without a valid lease these stay as an empty permission set and a null stamp, and they
        // are passed on unchanged.
        IReadOnlySet<string> authorizedPermissionNames = new HashSet<string>(StringComparer.Ordinal);
        string? authorizedPermissionStamp = null;
        if (authorizedLease is { IsValid: true })
        {
            // A null snapshot is treated as changed authorization (403), not as a server error.
            var permissionSnapshot = await ResolveAuthoritativePermissionSnapshotAsync(
                    authorizedLease,
                    cancellationToken)
                .ConfigureAwait(false);
            if (permissionSnapshot is null)
            {
                _logger.LogWarning(
                    "Local Node realtime request rejected at {Stage}.",
                    "permission_snapshot_unavailable");
                await WriteResponseAsync(
                        stream,
                        403,
                        "Forbidden",
                        JsonSerializer.Serialize(new
                        {
                            error = "local_realtime_authorization_changed"
                        }, JsonOptions),
                        cancellationToken,
                        close: false)
                    .ConfigureAwait(false);
                return;
            }

            // Drops each requested stream the snapshot does not permit. If none remain, the
            // request is refused instead of streaming nothing.
            streamNames = requestedStreamNames
                .Where(streamName => CanReadRealtimeStream(permissionSnapshot, streamName))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (streamNames.Count == 0)
            {
                _logger.LogWarning(
                    "Local Node realtime request rejected at {Stage}.",
                    "no_authorized_stream");
                await WriteResponseAsync(
                        stream,
                        403,
                        "Forbidden",
                        JsonSerializer.Serialize(new
                        {
                            error = "local_realtime_authorization_changed"
                        }, JsonOptions),
                        cancellationToken,
                        close: false)
                    .ConfigureAwait(false);
                return;
            }

            // The stamp and permission names are captured once here. They go into the revalidation
            // calls and the publication context so later checks compare against this point in
            // time.
            authorizedPermissionStamp = CreateRealtimePermissionStamp(permissionSnapshot);
            authorizedPermissionNames = CreateAuthorizedRealtimePermissionNames(permissionSnapshot);
        }
        else if (requestedStreamNames.Contains(HybridEdgeCommandStatusRealtimeStream))
        {
            // Without a valid device lease the command-status stream is not served.
            streamNames = requestedStreamNames
                .Where(streamName =>
                    !streamName.Equals(HybridEdgeCommandStatusRealtimeStream, StringComparison.OrdinalIgnoreCase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // This covers a request whose only stream was the command-status stream; after
            // removing it nothing is left to serve.
            if (streamNames.Count == 0)
            {
                await WriteResponseAsync(
                        stream,
                        403,
                        "Forbidden",
                        JsonSerializer.Serialize(new
                        {
                            error = "local_realtime_authorization_changed"
                        }, JsonOptions),
                        cancellationToken,
                        close: false)
                    .ConfigureAwait(false);
                return;
            }
        }

        // The heartbeat interval is read from the query and later sets how often the loop also
        // catches up from the durable log.
        var heartbeatInterval = ResolveRealtimeHeartbeatInterval(request.Query);
        var accessToken = ExtractLocalNodeAccessToken(request.Headers);
        var authorizedConfiguration =
            _configurationService.GetRealtimeConfigurationBinding();
        var authorizedBusinessId = authorizedConfiguration.BusinessId;
        var authorizedNodeId = authorizedConfiguration.NodeId;
        // "is not > 0" is true both for a null business id and for zero or negative values, so
        // either one, or a blank node id, gives 503.
        if (authorizedBusinessId is not > 0 || string.IsNullOrWhiteSpace(authorizedNodeId))
        {
            await WriteResponseAsync(
                    stream,
                    503,
                    "Service Unavailable",
                    JsonSerializer.Serialize(new
                    {
                        error = "local_realtime_binding_unavailable"
                    }, JsonOptions),
                    cancellationToken,
                    close: false)
                .ConfigureAwait(false);
            return;
        }

        // The replay scope ties every cursor and candidate read on this connection to the
        // configured business and node.
        var replayScope = LocalNodeRealtimeReplayScope.Bind(
            authorizedBusinessId.Value,
            authorizedNodeId);

        // SseEventId is the durable Node realtime cursor, so only EventSource Last-Event-ID resumes the stream.
        if (!TryParseLastEventId(request.Headers, out var hasLastEventId, out var lastEventId))
        {
            // A malformed Last-Event-ID gives 400. A missing header is not an error; it leaves
            // hasLastEventId false and the client gets a fresh baseline instead.
            await WriteResponseAsync(
                    stream,
                    400,
                    "Bad Request",
                    JsonSerializer.Serialize(new
                    {
                        error = "invalid_last_event_id"
                    }, JsonOptions),
                    cancellationToken,
                    close: false)
                .ConfigureAwait(false);
            return;
        }

        if (!await RevalidateRealtimeAuthorizationAsync(
                accessToken,
                authorizedLease,
                authorizedBusinessId,
                authorizedNodeId,
                authorizedConfiguration.Revision,
                requestedStreamNames,
                streamNames,
                authorizedPermissionStamp,
                cancellationToken,
                authenticateConfiguredAccessToken: false)
            .ConfigureAwait(false))
        {
            // Revalidation runs before subscribing, so a request whose authorization no longer
            // holds never takes a subscriber slot.
            _logger.LogWarning(
                "Local Node realtime request rejected at {Stage}.",
                "authorization_revalidation_failed");
            await WriteResponseAsync(
                    stream,
                    403,
                    "Forbidden",
                    JsonSerializer.Serialize(new
                    {
                        error = "local_realtime_authorization_changed"
                    }, JsonOptions),
                    cancellationToken,
                    close: false)
                .ConfigureAwait(false);
            return;
        }

        // Derive a stable per-client subscriber key from the authenticated lease and source address.
        if (!TryReadRealtimeClientSessionId(request, out var realtimeClientSessionId))
        {
            // A malformed session id gives 400. An absent one is allowed and leaves
            // realtimeClientSessionId null.
            await WriteResponseAsync(
                    stream,
                    400,
                    "Bad Request",
                    JsonSerializer.Serialize(new
                    {
                        error = "invalid_realtime_client_session"
                    }, JsonOptions),
                    cancellationToken,
                    close: false)
                .ConfigureAwait(false);
            return;
        }

        // The key is built from the lease and the remote address. The same key is reused for each
        // connection from that lease and address.
        var subscriberKey = CreateRealtimeSubscriberKey(
            authorizedLease,
            request.RemoteAddress);
        // A replacement key exists only when the client sent a session id. It combines the
        // subscriber key with that id and goes to TrySubscribe alongside it.
        var replacementKey = realtimeClientSessionId is null
            ? null
            : CreateRealtimeSupersessionKey(subscriberKey, realtimeClientSessionId);
        // TrySubscribe returning false is reported as a connection limit (429).
        if (!_eventBroadcastService.TrySubscribe(
                streamNames,
                subscriberKey,
                out var subscription,
                replacementKey))
        {
            await WriteResponseAsync(
                    stream,
                    429,
                    "Too Many Requests",
                    JsonSerializer.Serialize(new
                    {
                        error = "local_realtime_connection_limit"
                    }, JsonOptions),
                    cancellationToken,
                    close: false)
                .ConfigureAwait(false);
            return;
        }

        // The using block disposes the subscription on every exit below, including the 409 returns
        // and each exception swallowed by the catch clauses.
        using (subscription)
        {
            var cursorState = await _durableRealtimeReader
                .GetCursorStateAsync(replayScope, cancellationToken)
                .ConfigureAwait(false);
            // The frontier is the larger of the retention floor and the latest finalized id.
            // Example: floor 1000 and latest 900 give a frontier of 1000.
            var streamFrontier = Math.Max(
                cursorState.RetentionFloorEventId,
                cursorState.LatestFinalizedEventId);
            // A client cannot resume from an id the log has not reached. With a frontier of 500,
            // Last-Event-ID 501 is refused.
            if (hasLastEventId && lastEventId > streamFrontier)
            {
                await WriteResponseAsync(
                        stream,
                        409,
                        "Conflict",
                        JsonSerializer.Serialize(new
                        {
                            error = "invalid_last_event_id",
                            reason = "ahead_of_stream"
                        }, JsonOptions),
                        cancellationToken,
                        close: false)
                    .ConfigureAwait(false);
                return;
            }

            // Resume is allowed only within retention and at most 256 events behind. With a
            // frontier of 1000, id 744 resumes (gap 256) and id 743 is told to do a full repair
            // (gap 257). The reply includes the floor and frontier so the client can tell which
            // bound it hit.
            if (hasLastEventId
                && (lastEventId < cursorState.RetentionFloorEventId || streamFrontier - lastEventId > 256))
            {
                await WriteResponseAsync(
                        stream,
                        409,
                        "Conflict",
                        JsonSerializer.Serialize(new
                        {
                            error = "full_repair_required",
                            reason = "replay_backlog",
                            retentionFloorEventId = cursorState.RetentionFloorEventId,
                            latestEventId = streamFrontier
                        }, JsonOptions),
                        cancellationToken,
                        close: false)
                    .ConfigureAwait(false);
                return;
            }

            // Headers and the "connected" comment are written only after every check has passed.
            // From here on, failures can only end the stream, not change the status code.
            await WriteEventStreamHeadersAsync(stream, cancellationToken).ConfigureAwait(false);
            await WriteSseCommentAsync(stream, "connected", cancellationToken).ConfigureAwait(false);

            // The context bundles everything each publication step needs to reauthorize before
            // writing a frame.
            var publicationContext = new LocalNodeRealtimePublicationContext(
                accessToken,
                authorizedLease,
                authorizedConfiguration,
                requestedStreamNames,
                streamNames,
                authorizedPermissionNames,
                authorizedPermissionStamp);
            try
            {
                // A fresh client gets a baseline cursor frame, and that baseline becomes the
                // replay start. A resuming client replays from its own Last-Event-ID.
                if (!hasLastEventId)
                {
                    lastEventId = await PublishRealtimeBaselineCursorAsync(
                            stream,
                            replayScope,
                            publicationContext,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // Do not hold the request's database reader lease during the initial replay.
                await databaseAccessLease.DisposeAsync().ConfigureAwait(false);
                // Replay duration is measured, and a replay taking 250 ms or more is logged with
                // its start and end ids.
                var initialReplayStartedAt = Stopwatch.GetTimestamp();
                var initialReplayEnd = await WriteDurableRealtimeEventsAsync(
                        stream,
                        replayScope,
                        publicationContext,
                        lastEventId,
                        cancellationToken)
                    .ConfigureAwait(false);
                var initialReplayElapsedMs = Stopwatch.GetElapsedTime(initialReplayStartedAt).TotalMilliseconds;
                if (initialReplayElapsedMs >= 250d)
                {
                    _logger.LogInformation(
                        "Local realtime initial replay was slow. InitialReplayElapsedMs={InitialReplayElapsedMs}, StartEventId={StartEventId}, EndEventId={EndEventId}, Resumed={Resumed}",
                        initialReplayElapsedMs,
                        lastEventId,
                        initialReplayEnd,
                        hasLastEventId);
                }

                // A null end means the replay could not be served. Returning ends the stream, and
                // the using block drops the subscription.
                if (!initialReplayEnd.HasValue)
                {
                    return;
                }
                lastEventId = initialReplayEnd.Value;

                // Three tasks are raced: a channel wake-up, the heartbeat timer and the
                // authorization revalidation timer. Each is re-created only after it completes, so
                // the pending ones carry over into the next iteration.
                var eventAvailableTask = subscription.Reader.WaitToReadAsync(cancellationToken).AsTask();
                var heartbeatTask = Task.Delay(heartbeatInterval, cancellationToken);
                var authorizationRevalidationTask = Task.Delay(
                    ResolveRealtimeAuthorizationRevalidationDelay(authorizedLease),
                    cancellationToken);
                // The loop runs until cancellation or until one of the break conditions ends the
                // stream.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var completedTask = await Task.WhenAny(
                            eventAvailableTask,
                            heartbeatTask,
                            authorizationRevalidationTask)
                        .ConfigureAwait(false);
                    // On each revalidation tick the projection state is checked first, then
                    // authorization. Failing either ends the stream without an error frame, and
                    // passing both rearms the timer using the lease.
                    if (completedTask == authorizationRevalidationTask)
                    {
                        // End the stream while the projection is reconciling.
                        if (!await IsProjectionServingAvailableAsync(cancellationToken)
                                .ConfigureAwait(false))
                        {
                            break;
                        }

                        if (!await RevalidateRealtimeAuthorizationAsync(
                                accessToken,
                                authorizedLease,
                                authorizedBusinessId,
                                authorizedNodeId,
                                authorizedConfiguration.Revision,
                                requestedStreamNames,
                                streamNames,
                                authorizedPermissionStamp,
                                cancellationToken,
                                authenticateConfiguredAccessToken: false)
                            .ConfigureAwait(false))
                        {
                            break;
                        }
                        authorizationRevalidationTask = Task.Delay(
                            ResolveRealtimeAuthorizationRevalidationDelay(authorizedLease),
                            cancellationToken);
                        continue;
                    }

                    // A heartbeat first catches up from the durable log, so events whose
                    // notification was missed still reach the client within one heartbeat
                    // interval. The heartbeat comment is written only after that catch-up
                    // succeeds.
                    if (completedTask == heartbeatTask)
                    {
                        var heartbeatEnd = await TryWriteDurableRealtimeEventsAsync(
                                stream,
                                replayScope,
                                publicationContext,
                                lastEventId,
                                cancellationToken)
                            .ConfigureAwait(false);
                        if (!heartbeatEnd.HasValue)
                        {
                            break;
                        }
                        lastEventId = heartbeatEnd.Value;
                        await WriteSseCommentAsync(stream, "heartbeat", cancellationToken).ConfigureAwait(false);
                        heartbeatTask = Task.Delay(heartbeatInterval, cancellationToken);
                        continue;
                    }

                    // A false result means the subscription channel has been completed, so the
                    // stream ends.
                    if (!await eventAvailableTask.ConfigureAwait(false))
                    {
                        break;
                    }

                    // Notifications are wake-up hints only; events are read from the durable log.
                    while (subscription.Reader.TryRead(out _))
                    {
                    }
                    // The wake-up is rearmed after draining, so a notification that arrives during
                    // the write below wakes the next iteration.
                    eventAvailableTask = subscription.Reader.WaitToReadAsync(cancellationToken).AsTask();

                    // Everything after lastEventId is read from the durable log, whatever the
                    // drained notifications said. A null result ends the stream.
                    var eventEnd = await TryWriteDurableRealtimeEventsAsync(
                            stream,
                            replayScope,
                            publicationContext,
                            lastEventId,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (!eventEnd.HasValue)
                    {
                        break;
                    }
                    lastEventId = eventEnd.Value;
                }
            }
            catch (ChannelClosedException)
            {
                // A closed subscription channel is a normal stream end.
            }
            catch (LocalNodeRealtimeAuthorizationChangedException)
            {
                // Clients whose authorization changed receive a clean stream end.
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
                // The client closed the stream.
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
                // The connection was aborted.
            }
        }
    }

    /// <summary>
    /// Holds a database reader lease only for the availability check. The await using releases it
    /// when the method returns. Returns false while the runtime reports reconciling.
    /// </summary>
    private async Task<bool> IsProjectionServingAvailableAsync(CancellationToken cancellationToken)
    {
        await using var lease =
            await _databaseAccessGate.AcquireReaderAsync(cancellationToken).ConfigureAwait(false);
        var runtimeAvailability =
            await GetRuntimeAvailabilityAsync(cancellationToken, authorizeLease: false)
                .ConfigureAwait(false);
        return !runtimeAvailability.IsReconciling;
    }

    /// <summary>
    /// Forwards to WriteDurableRealtimeEventsAsync and returns its result unchanged; exceptions
    /// from it propagate to the caller.
    /// </summary>
    private async Task<long?> TryWriteDurableRealtimeEventsAsync(
        Stream stream,
        LocalNodeRealtimeReplayScope replayScope,
        LocalNodeRealtimePublicationContext publicationContext,
        long lastEventId,
        CancellationToken cancellationToken)
    {
        return await WriteDurableRealtimeEventsAsync(
                stream,
                replayScope,
                publicationContext,
                lastEventId,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replays the finalized durable events after lastEventId; null means the replay could not be
    /// served (the projection is reconciling).
    /// </summary>
    private Task<long?> WriteDurableRealtimeEventsAsync(
        Stream stream,
        LocalNodeRealtimeReplayScope replayScope,
        LocalNodeRealtimePublicationContext publicationContext,
        long lastEventId,
        CancellationToken cancellationToken)
        => PublishRealtimeCandidateSequenceAsync(
            stream,
            replayScope,
            publicationContext,
            lastEventId,
            cancellationToken);

    /// <summary>
    /// One SSE frame whose id is the durable event id. A command-status event carries its prepared
    /// payload; any other event carries the event itself.
    /// </summary>
    private static Task WriteLocalNodeRealtimeSseEventAsync(
        Stream stream,
        LocalNodeRealtimeEvent localEvent,
        DateTimeOffset? leaseExpiresAtUtc,
        CancellationToken cancellationToken,
        object? commandStatusPayload = null)
    {
        // Command-status payloads are serialized by their runtime type and sent under the
        // command-status event name. Any other event goes out as the serialized event under the
        // domain event name.
        var (eventName, data) = commandStatusPayload is null
            ? (LocalNodeDomainRealtimeEventName, JsonSerializer.Serialize(localEvent, JsonOptions))
            : (HybridEdgeCommandStatusRealtimeEventName,
                JsonSerializer.Serialize(commandStatusPayload, commandStatusPayload.GetType(), JsonOptions));
        // The id line carries the durable event id in invariant culture, and the blank line after
        // data ends the SSE event. Example: "id: 42\nevent: <name>\ndata: {...}\n\n".
        var frame =
            $"id: {localEvent.EventId.ToString(CultureInfo.InvariantCulture)}\n" +
            $"event: {eventName}\n" +
            $"data: {data}\n\n";
        // The frame is encoded as UTF-8 and written through the bounded writer together with the
        // lease expiry.
        return WriteBoundedRealtimeFrameAsync(
            stream,
            System.Text.Encoding.UTF8.GetBytes(frame),
            leaseExpiresAtUtc,
            cancellationToken);
    }

    /// <summary>
    /// On success the lease goes to the caller, who must dispose it. When the runtime is
    /// reconciling the lease is released here and null is returned. If the availability check
    /// throws, the lease is released before rethrowing.
    /// </summary>
    private async Task<LocalNodeDatabaseAccessGate.LocalNodeDatabaseAccessGateLease?> TryAcquireProjectionServingReaderAsync(
        CancellationToken cancellationToken)
    {
        var lease =
            await _databaseAccessGate.AcquireReaderAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var runtimeAvailability =
                await GetRuntimeAvailabilityAsync(cancellationToken, authorizeLease: false)
                    .ConfigureAwait(false);
            if (!runtimeAvailability.IsReconciling)
            {
                return lease;
            }
        }
        catch
        {
            await lease.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        await lease.DisposeAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Writes the first cursor frame for a connection without Last-Event-ID. The publication fence
    /// reader is held throughout and released in finally even if authorization or the write throws.
    /// </summary>
    private async Task<long> PublishRealtimeBaselineCursorAsync(
        Stream stream,
        LocalNodeRealtimeReplayScope replayScope,
        LocalNodeRealtimePublicationContext publicationContext,
        CancellationToken cancellationToken)
    {
        var publicationFence =
            await _realtimePublicationFence.AcquirePublicationReaderAsync(cancellationToken)
                .ConfigureAwait(false);
        try
        {
            // Reauthorization here also authenticates the configured access token, unlike the
            // handler's earlier revalidations, which pass false.
            await EnsureRealtimePublicationAuthorizedAsync(
                    publicationContext,
                    cancellationToken,
                    authenticateConfiguredAccessToken: true)
                .ConfigureAwait(false);

            // This throws when no durable reader is configured, although the handler already
            // returned 503 in that case.
            var durableReader = _durableRealtimeReader
                ?? throw new InvalidOperationException(
                    "Durable realtime replay requires the durable event reader.");
            var cursorState = await durableReader
                .GetCursorStateAsync(replayScope, cancellationToken)
                .ConfigureAwait(false);
            // The same frontier formula as the handler uses, but re-read under the fence, so it
            // can be later than the value checked before streaming.
            var baseline = Math.Max(
                cursorState.RetentionFloorEventId,
                cursorState.LatestFinalizedEventId);

            await InjectFinalRealtimePublicationFaultAsync(cancellationToken).ConfigureAwait(false);
            EnsureRealtimeFramePublicationCanStart(
                publicationContext.AuthorizedLease?.LeaseExpiresAtUtc);
            // allowZero lets an empty log publish cursor 0. The initial projection-serving
            // manifest is requested only here.
            await WriteSseCursorAsync(
                    stream,
                    baseline,
                    publicationContext.AuthorizedLease?.LeaseExpiresAtUtc,
                    cancellationToken,
                    allowZero: true,
                    includeInitialProjectionServingManifest: true)
                .ConfigureAwait(false);
            // The baseline becomes lastEventId, so the initial replay starts strictly after it.
            return baseline;
        }
        finally
        {
            await publicationFence.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes a cursor frame at scannedEventId under the publication fence. The position must move
    /// strictly forward: with lastPublishedEventId 10, scannedEventId 10 throws.
    /// </summary>
    private async Task<long> PublishRealtimeOpaqueCursorAsync(
        Stream stream,
        LocalNodeDurableRealtimeReader durableReader,
        LocalNodeRealtimeReplayScope replayScope,
        LocalNodeRealtimePublicationContext publicationContext,
        long lastPublishedEventId,
        long scannedEventId,
        CancellationToken cancellationToken)
    {
        if (scannedEventId <= lastPublishedEventId)
        {
            throw new InvalidDataException(
                "Durable realtime opaque cursor is not monotonic.");
        }

        var publicationFence =
            await _realtimePublicationFence.AcquirePublicationReaderAsync(cancellationToken)
                .ConfigureAwait(false);
        try
        {
            await EnsureRealtimePublicationAuthorizedAsync(
                    publicationContext,
                    cancellationToken,
                    authenticateConfiguredAccessToken: true)
                .ConfigureAwait(false);

            var cursorState = await durableReader
                .GetCursorStateAsync(replayScope, cancellationToken)
                .ConfigureAwait(false);
            // The previously published position is checked against freshly read cursor state
            // before the cursor moves on.
            EnsureDurableRealtimeCursorRetained(cursorState, lastPublishedEventId);
            var readyThrough = Math.Max(
                cursorState.RetentionFloorEventId,
                cursorState.LatestFinalizedEventId);
            // The cursor may not pass the finalized frontier. With readyThrough 50, scannedEventId
            // 51 throws.
            if (scannedEventId > readyThrough)
            {
                throw new InvalidDataException(
                    "Durable realtime opaque cursor is ahead of the finalized stream.");
            }

            await InjectFinalRealtimePublicationFaultAsync(cancellationToken).ConfigureAwait(false);
            EnsureRealtimeFramePublicationCanStart(
                publicationContext.AuthorizedLease?.LeaseExpiresAtUtc);
            // Unlike the baseline, no projection-serving manifest is included.
            await WriteSseCursorAsync(
                    stream,
                    scannedEventId,
                    publicationContext.AuthorizedLease?.LeaseExpiresAtUtc,
                    cancellationToken,
                    includeInitialProjectionServingManifest: false)
                .ConfigureAwait(false);
            return scannedEventId;
        }
        finally
        {
            await publicationFence.DisposeAsync();
        }
    }

    /// <summary>
    /// Publishes one durable candidate. The result is Deferred for pending candidates, Published
    /// when a frame was written, and Hidden for suppressed or undelivered ones. Unknown statuses
    /// and vanished candidates throw InvalidDataException.
    /// </summary>
    private async Task<LocalNodeRealtimeCandidatePublication> PublishRealtimeCandidateAsync(
        Stream stream,
        LocalNodeDurableRealtimeReader durableReader,
        LocalNodeRealtimeReplayScope replayScope,
        LocalNodeRealtimePublicationContext publicationContext,
        long lastEventId,
        long candidateEventId,
        CancellationToken cancellationToken,
        long candidateStartedAt)
    {
        // candidateStartedAt comes from the caller, so ReaderWaitMs covers time spent before this
        // method. This timestamp separates that from the fence wait.
        var readerReadyAt = Stopwatch.GetTimestamp();
        var publicationFence =
            await _realtimePublicationFence.AcquirePublicationReaderAsync(cancellationToken)
                .ConfigureAwait(false);

        // The fence covers only the current publication step.
        try
        {
            var fenceReadyAt = Stopwatch.GetTimestamp();

            // The candidate is re-read under the fence within the range after lastEventId up to
            // candidateEventId. A null result means it vanished, which is treated as invalid data.
            var candidate = await durableReader
                .GetRetainedEventCandidateAsync(
                    replayScope,
                    lastEventId,
                    candidateEventId,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException(
                    "Durable realtime replay candidate disappeared before publication.");
            var candidateReadAt = Stopwatch.GetTimestamp();

            // Authorization is checked after the candidate read and before its status is acted on,
            // so no frame is written without a fresh check.
            await EnsureRealtimePublicationAuthorizedAsync(
                    publicationContext,
                    cancellationToken,
                    authenticateConfiguredAccessToken: true)
                .ConfigureAwait(false);
            var authorizedAt = Stopwatch.GetTimestamp();

            // Pending candidates must not advance the cursor.
            if (string.Equals(candidate.VisibilityStatus, "pending", StringComparison.Ordinal))
            {
                return LocalNodeRealtimeCandidatePublication.Deferred;
            }
            // A visible candidate must carry its event payload. Whether it is sent depends on
            // ShouldDeliverRealtimeEventAsync.
            if (string.Equals(candidate.VisibilityStatus, "visible", StringComparison.Ordinal))
            {
                var localEvent = candidate.Event
                    ?? throw new InvalidDataException(
                        "A visible durable realtime candidate has no exact event payload.");
                var preparedEvent = await ShouldDeliverRealtimeEventAsync(
                        localEvent,
                        publicationContext,
                        cancellationToken)
                    .ConfigureAwait(false);
                // A null prepared event means this connection should not receive it; control falls
                // through and returns Hidden.
                if (preparedEvent is not null)
                {
                    await InjectFinalRealtimePublicationFaultAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // The lease expiry is checked right before the frame write, after the
                    // fault-injection hook.
                    EnsureRealtimeFramePublicationCanStart(
                        publicationContext.AuthorizedLease?.LeaseExpiresAtUtc);
                    var frameStartedAt = Stopwatch.GetTimestamp();
                    await WriteLocalNodeRealtimeSseEventAsync(
                            stream,
                            preparedEvent.Event,
                            publicationContext.AuthorizedLease?.LeaseExpiresAtUtc,
                            cancellationToken,
                            preparedEvent.CommandStatusPayload)
                        .ConfigureAwait(false);

                    var completedAt = Stopwatch.GetTimestamp();
                    var totalElapsedMs = Stopwatch.GetElapsedTime(candidateStartedAt, completedAt).TotalMilliseconds;
                    // Slow publications (250 ms or more end to end) log a stage breakdown.
                    // ValidationMs spans from fence acquisition to frame start, covering the
                    // candidate read, authorization and delivery checks listed after it.
                    if (totalElapsedMs >= 250d)
                    {
                        _logger.LogInformation(
                            "Local realtime publication was slow. LocalSequence={LocalSequence}, EventId={EventId}, " +
                            "ReaderWaitMs={ReaderWaitMs}, FenceWaitMs={FenceWaitMs}, ValidationMs={ValidationMs}, " +
                            "CandidateReadMs={CandidateReadMs}, AuthorizationMs={AuthorizationMs}, " +
                            "DeliveryValidationMs={DeliveryValidationMs}, FrameWriteMs={FrameWriteMs}, " +
                            "TotalMs={TotalMs}",
                            localEvent.LocalSequence,
                            candidateEventId,
                            Stopwatch.GetElapsedTime(candidateStartedAt, readerReadyAt).TotalMilliseconds,
                            Stopwatch.GetElapsedTime(readerReadyAt, fenceReadyAt).TotalMilliseconds,
                            Stopwatch.GetElapsedTime(fenceReadyAt, frameStartedAt).TotalMilliseconds,
                            Stopwatch.GetElapsedTime(fenceReadyAt, candidateReadAt).TotalMilliseconds,
                            Stopwatch.GetElapsedTime(candidateReadAt, authorizedAt).TotalMilliseconds,
                            Stopwatch.GetElapsedTime(authorizedAt, frameStartedAt).TotalMilliseconds,
                            Stopwatch.GetElapsedTime(frameStartedAt, completedAt).TotalMilliseconds,
                            totalElapsedMs);
                    }

                    return LocalNodeRealtimeCandidatePublication.Published;
                }
            }
            else if (!string.Equals(
                candidate.VisibilityStatus,
                "suppressed",
                StringComparison.Ordinal))
            {
                // Any status other than pending, visible or suppressed is rejected as invalid
                // data.
                throw new InvalidDataException(
                    "Durable realtime candidate visibility is invalid.");
            }

            // Suppressed candidates and visible ones not delivered to this connection both end
            // here without writing a frame.
            return LocalNodeRealtimeCandidatePublication.Hidden;
        }
        finally
        {
            // The fence reader is released on every path, including early returns and exceptions,
            // so a failed step does not hold it.
            await publicationFence.DisposeAsync();
        }
    }
}
