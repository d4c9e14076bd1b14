/*
 * Handles offline staff authentication calls from a paired terminal over the local HTTP stream.
 * The lease is checked first, then the authentication service must be present. The lowercased path
 * chooses provision, login, suspend or renew, and only provision and login read a JSON body. Bad
 * input answers 400, and an unavailable service, user store or bundle clock answers 503. Otherwise
 * the service's answer is serialized, with its Success flag choosing 200 or 403.
 * IsOfflineUserSuspensionLiftRequest reports whether a request is a POST to the login or renew
 * path, ignoring case.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// Staff sign-in on a paired terminal while the cloud is away: provision a cloud-signed
    /// credential onto the device, sign in with it, suspend the operational session and renew it.
    /// Each runs on the terminal's paired (transport) lease, whoever is signed in on it.
    /// </summary>
    private async Task HandleHybridEdgeOfflineUserAuthenticationAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        if (lease is not { IsValid: true })
        {
            await WriteLeaseRequiredAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The field is read once into a local, so the null check and every later call see the same
        // instance.
        var authentication = _hybridEdgeOfflineUserAuthenticationService;
        if (authentication is null)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "offline_auth_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Each operation receives OfflineAuthenticationTransportLease when the lease carries one.
        // Otherwise it receives the validated lease itself.
        var transportLease = lease.OfflineAuthenticationTransportLease ?? lease;
        HybridEdgeOfflineUserAuthenticationResponseV1 answer;
        try
        {
            // Any path that is not provision, login or suspend falls through to RenewAsync. A JSON
            // null body throws JsonException and so answers 400.
            answer = request.Path.ToLowerInvariant() switch
            {
                HybridEdgeOfflineUserAuthenticationV1.ProvisionPath => await authentication.ProvisionAsync(
                        JsonSerializer.Deserialize<HybridEdgeOfflineUserProvisionRequestV1>(request.Body, JsonOptions)
                            ?? throw new JsonException(),
                        transportLease,
                        cancellationToken)
                    .ConfigureAwait(false),
                HybridEdgeOfflineUserAuthenticationV1.LoginPath => await authentication.LoginAsync(
                        JsonSerializer.Deserialize<HybridEdgeOfflineUserLoginRequestV1>(request.Body, JsonOptions)
                            ?? throw new JsonException(),
                        transportLease,
                        cancellationToken)
                    .ConfigureAwait(false),
                HybridEdgeOfflineUserAuthenticationV1.SuspendPath => await authentication
                    .SuspendAsync(transportLease, cancellationToken).ConfigureAwait(false),
                _ => await authentication.RenewAsync(transportLease, cancellationToken).ConfigureAwait(false),
            };
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // Every JSON or argument failure shares one error code, so no parse detail reaches the
            // client.
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "offline_auth_request_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        catch (Exception exception) when (
            exception is HybridEdgeOfflineUserStoreUnavailableException or HybridEdgeBundleClockUnavailableException)
        {
            // A store or clock outage uses the same 503 code as a missing service, so clients see
            // one unavailable reason.
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "offline_auth_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A refused sign-in still returns the full serialized answer, only with status 403.
        // Exceptions not caught above propagate to the caller.
        await WriteResponseAsync(
                stream,
                answer.Success ? 200 : 403,
                answer.Success ? "OK" : "Forbidden",
                JsonSerializer.Serialize(answer, JsonOptions),
                cancellationToken,
                noStore: true)
            .ConfigureAwait(false);
    }

    /// <summary>Offline sign-in and renewal are how a suspended user gets back in.</summary>
    private static bool IsOfflineUserSuspensionLiftRequest(LocalNodeHttpRequest request)
        => IsPost(request) &&
           (request.Path.Equals(HybridEdgeOfflineUserAuthenticationV1.LoginPath, StringComparison.OrdinalIgnoreCase) ||
            request.Path.Equals(HybridEdgeOfflineUserAuthenticationV1.RenewPath, StringComparison.OrdinalIgnoreCase));
}
