/*
 * Registers a terminal's LAN session grant through a POST on the exact sessions path. The request
 * body goes as it is to the session resolver, which must also implement the managed LAN gateway
 * session interface, otherwise the route answers 503. A refused grant answers 403 with the
 * resolver's reason, and an accepted one returns the session id, node id, fencing epoch and
 * expiry.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    private const string LocalNodeLanSessionsPath = "/local-node/lan/sessions";

    private static bool IsLocalNodeLanSessionRequest(LocalNodeHttpRequest request)
        => IsPost(request) && request.Path.Equals(LocalNodeLanSessionsPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A terminal registers the LAN session grant the cloud signed for it (the canonical envelope as
    /// the body); from then on its requests through the managed LAN gateway carry that session's
    /// request proofs.
    /// </summary>
    private async Task HandleLocalNodeLanSessionAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        CancellationToken cancellationToken)
    {
        if (_lanPrincipalSessionResolver is not IHybridEdgeManagedLanGatewaySessions sessions)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "managed_lan_sessions_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var result = await sessions.RegisterAsync(request.Body, cancellationToken).ConfigureAwait(false);
        // A result marked valid but carrying no session is also refused with 403.
        if (!result.IsValid || result.Session is not { } session)
        {
            await WriteRouteErrorAsync(stream, 403, "Forbidden", result.Reason, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Only these four session fields are returned to the terminal.
        await WriteResponseAsync(
                stream,
                200,
                "OK",
                JsonSerializer.Serialize(new
                {
                    sessionId = session.SessionId,
                    nodeId = session.NodeId,
                    fencingEpoch = session.FencingEpoch,
                    expiresAtUtc = session.ExpiresAtUtc
                }, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);
    }
}
