/*
 * Serves the local node's pairing routes: opening a pairing session, completing it to get a device
 * lease, and renewing that lease. IsLocalNodePairingRequest selects the requests, and
 * HandleLocalNodePairingAsync dispatches on the path. Pairing completion is rate limited per
 * remote address through a failure table shared under _pairingRateLimitLock. Only 403 outcomes are
 * recorded in that table, and the limit is checked before the request body is parsed. Every answer
 * goes out as JSON through WritePairingAnswerAsync.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// All three paths are matched case-insensitively, and only for POST requests, by
    /// IsLocalNodePairingRequest.
    /// </summary>
    private const string LocalNodePairingSessionsPath = "/local-node/pairing/sessions";
    private const string LocalNodePairingCompletePath = "/local-node/pairing/complete";
    private const string LocalNodeDeviceLeaseRenewPath = "/local-node/device-lease/renew";
    private const string LocalNodePairingProofHeader = "X-Local-Node-Pairing-Proof";

    /// <summary>
    /// Failed pairing completions from one address are counted over this window; past
    /// <see cref="PairingCompleteRateLimitThreshold"/> the address is refused until it ends.
    /// </summary>
    private static readonly TimeSpan PairingCompleteRateLimitWindow = TimeSpan.FromMinutes(15);

    private static bool IsLocalNodePairingRequest(LocalNodeHttpRequest request)
        => IsPost(request) &&
           (request.Path.Equals(LocalNodePairingSessionsPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(LocalNodePairingCompletePath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(LocalNodeDeviceLeaseRenewPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A terminal's way in: it opens a pairing session, completes it with the session's display
    /// code and the cloud's identity proof (header <c>X-Local-Node-Pairing-Proof</c>) to get its
    /// device lease, and renews that lease with its access token.
    /// </summary>
    private async Task HandleLocalNodePairingAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        CancellationToken cancellationToken)
    {
        // Both services are required even on routes that use only one of them, so either one
        // missing makes every pairing route answer 503.
        if (_pairingSessionService is null || _deviceLeaseService is null)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "local_node_pairing_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (request.Path.Equals(LocalNodeDeviceLeaseRenewPath, StringComparison.OrdinalIgnoreCase))
        {
            var renewed = await _deviceLeaseService
                .RenewAsync(ExtractLocalNodeAccessToken(request.Headers), cancellationToken)
                .ConfigureAwait(false);
            // As on the protected routes, only an absent token is 401; every other denial is 403.
            var renewStatus = renewed.IsSuccess ? 200 : renewed.DenyReason == "missing_token" ? 401 : 403;
            await WritePairingAnswerAsync(stream, renewStatus, renewed, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Path.Equals(LocalNodePairingSessionsPath, StringComparison.OrdinalIgnoreCase))
        {
            // A null session is answered as 503 with a reason of its own, not as a denial.
            var session = await _pairingSessionService.CreateSessionAsync(cancellationToken).ConfigureAwait(false);
            if (session is null)
            {
                await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "pairing_unavailable", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            await WritePairingAnswerAsync(stream, 200, session, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The limit is keyed on the string form of RemoteAddress and checked before
        // deserialization. A limited address therefore gets 429 without its body being read or its
        // proof being checked.
        var rateLimitKey = request.RemoteAddress.ToString();
        var now = DateTimeOffset.UtcNow;
        if (IsPairingCompleteRateLimited(rateLimitKey, now))
        {
            await WritePairingAnswerAsync(
                    stream, 429, LocalNodePairingCompleteResult.Denied("pairing_rate_limited"), cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Malformed JSON and a body that deserializes to null both leave complete null. That maps
        // to pairing_request_invalid and 400, so neither counts toward the rate limit.
        LocalNodePairingCompleteRequest? complete;
        try
        {
            complete = JsonSerializer.Deserialize<LocalNodePairingCompleteRequest>(request.Body, JsonOptions);
        }
        catch (JsonException)
        {
            complete = null;
        }

        var result = complete is null
            ? LocalNodePairingCompleteResult.Denied("pairing_request_invalid")
            : await _pairingSessionService
                .CompleteAsync(complete, request.GetHeader(LocalNodePairingProofHeader), cancellationToken)
                .ConfigureAwait(false);
        // For example, device_id_invalid gives 400, identity_verifier_unavailable gives 503, and
        // any other deny reason, such as one for a wrong code, falls to 403.
        var status = result.IsSuccess ? 200 : result.DenyReason switch
        {
            "pairing_request_invalid" or "device_id_invalid" => 400,
            "identity_verifier_unavailable" or "pairing_unavailable" => 503,
            _ => 403,
        };
        // A wrong code or a refused proof counts against the address; a cloud that cannot be
        // asked is not the terminal's failure.
        if (status == 403)
            RecordPairingCompleteFailure(rateLimitKey, now);
        await WritePairingAnswerAsync(stream, status, result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An entry whose window has elapsed no longer limits, even at or above the threshold. It stays
    /// in the table until the next recorded failure sweeps it.
    /// </summary>
    private bool IsPairingCompleteRateLimited(string key, DateTimeOffset now)
    {
        lock (_pairingRateLimitLock)
        {
            return _pairingCompleteFailures.TryGetValue(key, out var entry) &&
                   now - entry.WindowStartedAtUtc < PairingCompleteRateLimitWindow &&
                   entry.Count >= PairingCompleteRateLimitThreshold;
        }
    }

    private void RecordPairingCompleteFailure(string key, DateTimeOffset now)
    {
        lock (_pairingRateLimitLock)
        {
            // Each recorded failure first sweeps every expired entry from any address, so the
            // table only shrinks when failures are recorded.
            foreach (var stale in _pairingCompleteFailures
                         .Where(pair => now - pair.Value.WindowStartedAtUtc >= PairingCompleteRateLimitWindow)
                         .Select(pair => pair.Key)
                         .ToArray())
            {
                _pairingCompleteFailures.Remove(stale);
            }

            // A key that is new or was just swept starts a window at now with count 0, which
            // becomes 1 below. Later failures never move the window start, so the window is fixed,
            // not sliding. For example, failures at minutes 0, 5 and 14 share the window from
            // minute 0, and a failure at minute 16 starts a fresh count of 1.
            var entry = _pairingCompleteFailures.TryGetValue(key, out var current) ? current : new PairingRateLimitEntry(0, now);
            _pairingCompleteFailures[key] = entry with { Count = entry.Count + 1 };
        }
    }

    /// <summary>
    /// Any status not listed, 403 included, gets the "Forbidden" phrase. Every pairing answer is
    /// written with noStore set.
    /// </summary>
    private static Task WritePairingAnswerAsync(Stream stream, int status, object answer, CancellationToken cancellationToken)
        => WriteResponseAsync(
            stream,
            status,
            status switch
            {
                200 => "OK",
                400 => "Bad Request",
                401 => "Unauthorized",
                429 => "Too Many Requests",
                503 => "Service Unavailable",
                _ => "Forbidden",
            },
            JsonSerializer.Serialize(answer, JsonOptions),
            cancellationToken,
            noStore: true);
}
