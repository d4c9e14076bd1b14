// Stand-in for the DraviLin cloud backend's Bridge routes: the one-time pairing, device
// registration, the heartbeat (runtime policy, simple trust unless turned off, server time and an unpaid
// subscription standing), terminal identity proofs with their principal leases, and the keyless
// writer challenge and acquire.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.HybridEdge;

namespace DraviLin.Cloud.StandIn;

internal static class BridgeRoutes
{
    internal const string DeviceTokenHeader = "X-Bridge-Device-Token";

    /// <summary>Whether the heartbeat announces simple trust (on unless started with <c>--simple-trust off</c>).</summary>
    internal static bool SimpleTrust { get; set; } = true;

    internal static void MapBridgeRoutes(this WebApplication app, CloudState cloud)
    {
        app.MapPost("/api/bridge/pairing/complete", (PairingRequest request) =>
        {
            if (!cloud.TryTakePairingCode(request.PairingCode))
            {
                return Results.BadRequest(new { message = "The pairing code is not valid." });
            }

            var device = new CloudDevice(CloudSigning.Base64Url(RandomNumberGenerator.GetBytes(32)), Guid.NewGuid());
            cloud.Devices[device.DeviceToken] = device;
            app.Logger.LogInformation("Paired the Bridge on {MachineName}.", request.MachineName);
            return Results.Ok(new { deviceToken = device.DeviceToken, businessId = cloud.BusinessId, businessName = cloud.BusinessName });
        });

        app.MapPost("/api/bridge/devices/register", (HttpRequest http, RegisterRequest request) =>
        {
            if (cloud.FindDevice(http.Headers[DeviceTokenHeader]) is not { } device)
            {
                return Results.Unauthorized();
            }

            if (string.IsNullOrWhiteSpace(request.NodeId))
            {
                return Results.BadRequest(new { message = "A node id is required." });
            }

            lock (device)
            {
                if (device.DeviceId == Guid.Empty)
                {
                    // Binding a device id is a new device session revision on the Bridge.
                    device.DeviceId = Guid.NewGuid();
                    device.SessionRevision++;
                }

                device.NodeId = request.NodeId.Trim();
            }

            return Results.Ok(new { deviceId = device.DeviceId });
        });

        app.MapPost("/api/bridge/devices/heartbeat", (HttpRequest http, HeartbeatRequest request) =>
        {
            if (cloud.FindDevice(http.Headers[DeviceTokenHeader]) is not { } device)
            {
                return Results.Unauthorized();
            }

            if (device.DeviceId == Guid.Empty || request.DeviceId != device.DeviceId)
            {
                return Results.Conflict(new { message = "The device is not registered." });
            }

            var now = DateTimeOffset.UtcNow;
            device.LastHeartbeatUtc = now;
            var policy = HybridEdgeRuntimePolicyV1.Create(
                device.PolicyRevision, now, cloud.BusinessId, device.DeviceId, device.NodeId, device.SessionRevision,
                edgeCacheReadsEnabled: true,
                offlineWritesEnabled: true,
                HybridEdgePosFullOfflineReleaseAdmissionV1.OfflineWriteCommandTypes,
                syncPushEnabled: true,
                printerDispatchEnabled: PrintRoutes.PrinterDispatchEnabled,
                managedLanEnabled: LanRoutes.ManagedLanEnabled);
            return Results.Json(new BridgeHeartbeatResponseV1(
                "ok",
                policy,
                SimpleTrust: SimpleTrust,
                SubscriptionStanding: new BridgeSubscriptionStandingV1(
                    BridgeSubscriptionStandingV1.EndedState, null, null, "unpaid", now),
                ServerUtc: now,
                ReceivedUtc: now));
        });

        app.MapPost("/api/bridge/local-node/pairing-proof/validate", (HttpRequest http, PairingProofRequest request) =>
        {
            if (cloud.FindDevice(http.Headers[DeviceTokenHeader]) is not { } device || device.DeviceId == Guid.Empty)
            {
                return Results.Unauthorized();
            }

            var user = cloud.Users.FirstOrDefault(candidate => CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(candidate.ProofToken), Encoding.UTF8.GetBytes(request.ProofToken ?? string.Empty)));
            if (user is null
                || !string.Equals(request.NodeId, device.NodeId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(request.DeviceId))
            {
                return Results.Json(new { message = "The identity proof is not valid." }, statusCode: StatusCodes.Status403Forbidden);
            }

            var lease = IssuePrincipalLease(cloud, device, user, request.DeviceId, out var token);
            return Results.Ok(new
            {
                userId = user.UserId,
                businessId = cloud.BusinessId,
                roleVersion = user.RoleVersion,
                isBusinessOwner = user.IsBusinessOwner,
                grantedPermissions = user.Permissions.Order(StringComparer.Ordinal).ToArray(),
                principalLeaseToken = token,
                principalLeaseExpiresAtUtc = lease.ExpiresAtUtc,
            });
        });

        // The roster of offline staff leases: a principal lease for every user on each terminal asked for.
        app.MapPost(HybridEdgeOfflineRosterLeaseV1.Path, (HttpRequest http, HybridEdgeOfflineRosterLeaseRequestV1 request) =>
        {
            if (cloud.FindDevice(http.Headers[DeviceTokenHeader]) is not { } device || device.DeviceId == Guid.Empty)
            {
                return Results.Unauthorized();
            }

            if (!HybridEdgeOfflineRosterLeaseRequestV1.IsValid(request))
            {
                return Results.BadRequest();
            }

            return Results.Ok(new HybridEdgeOfflineRosterLeaseResponseV1([.. request.LocalDeviceIds.SelectMany(localDeviceId =>
                cloud.Users.Select(user =>
                {
                    var lease = IssuePrincipalLease(cloud, device, user, localDeviceId, out var token);
                    return new HybridEdgeOfflineRosterPrincipalLeaseV1(
                        user.UserId.ToString("D"), user.RoleVersion, user.IsBusinessOwner, user.Position,
                        [.. user.Permissions.Order(StringComparer.Ordinal)], localDeviceId, token, lease.ExpiresAtUtc);
                }))]));
        });

        app.MapPost("/api/hybrid-edge/writer/challenge", (HttpRequest http, HybridEdgeWriterChallengeRequestV1 request) =>
        {
            if (cloud.FindDevice(http.Headers[DeviceTokenHeader]) is not { } device || device.DeviceId == Guid.Empty)
            {
                return Results.Unauthorized();
            }

            // A keyed writer must name the admission key this device registered (AdmissionRoutes);
            // otherwise only keyless (simple trust) writers are granted.
            var registered = AdmissionRoutes.Keys.GetValueOrDefault(device.DeviceToken);
            if (!request.IsKeyless
                && (registered is null || registered.KeyId != request.SigningKeyId || registered.KeyGeneration != request.KeyGeneration))
            {
                return Results.Conflict(new { error = "writer_key_unknown" });
            }

            if (!string.Equals(request.NodeId, device.NodeId, StringComparison.Ordinal))
            {
                return Results.Conflict(new { error = "writer_node_mismatch" });
            }

            var issuedAt = DateTimeOffset.UtcNow;
            var challenge = new HybridEdgeWriterChallengeV1(
                Guid.NewGuid(), cloud.BusinessId, device.DeviceId, device.BridgeTokenId, request.NodeId,
                request.IsKeyless ? null : request.SigningKeyId, request.IsKeyless ? 0 : request.KeyGeneration,
                CloudSigning.Base64Url(RandomNumberGenerator.GetBytes(32)), issuedAt,
                issuedAt.AddSeconds(HybridEdgeWriterAuthorityProtocolV1.ChallengeLifetimeSeconds));
            device.WriterChallenges[challenge.ChallengeId] = challenge;
            return Results.Json(challenge);
        });

        app.MapPost("/api/hybrid-edge/writer/acquire", (HttpRequest http, HybridEdgeWriterAcquireRequestV1 request) =>
        {
            if (cloud.FindDevice(http.Headers[DeviceTokenHeader]) is not { } device)
            {
                return Results.Unauthorized();
            }

            if (!device.WriterChallenges.TryRemove(request.ChallengeId, out var challenge)
                || challenge.ExpiresAtUtc <= DateTimeOffset.UtcNow
                || (challenge.SigningKeyId is null ? request.ProofBase64Url is not null : !ProvesAdmissionKey(device, challenge, request.ProofBase64Url)))
            {
                return Results.Conflict(new { error = "writer_challenge_invalid" });
            }

            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            HybridEdgeWriterAuthorityPayloadV1 grant;
            lock (device)
            {
                // The same node keeps its fencing epoch; another node fences the previous writer.
                var previous = device.WriterGrant;
                var epoch = previous is null ? 1 : previous.NodeId == challenge.NodeId ? previous.FencingEpoch : previous.FencingEpoch + 1;
                grant = device.WriterGrant = new HybridEdgeWriterAuthorityPayloadV1(
                    cloud.BusinessId, device.DeviceId, challenge.NodeId, epoch, issuedAt, issuedAt.AddHours(8),
                    device.BridgeTokenId, challenge.SigningKeyId, challenge.KeyGeneration);
            }

            return Results.Bytes(CloudSigning.SignWriterGrant(cloud.SigningKey, grant), "application/json");
        });
    }

    /// <summary>A keyed writer's proof that it holds the admission key the device registered.</summary>
    private static bool ProvesAdmissionKey(CloudDevice device, HybridEdgeWriterChallengeV1 challenge, string? proof)
    {
        if (proof is null || AdmissionRoutes.Keys.GetValueOrDefault(device.DeviceToken) is not { } registered)
        {
            return false;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(registered.SubjectPublicKeyInfo, out _);
        return HybridEdgeWriterAuthorityProtocolV1.VerifyPossession(key, challenge, proof);
    }

    /// <summary>Issues and remembers a principal lease for a user on one terminal of the device's node.</summary>
    internal static CloudPrincipalLease IssuePrincipalLease(
        CloudState cloud, CloudDevice device, CloudUser user, string localDeviceId, out string token)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var lease = new CloudPrincipalLease(
            user, Guid.NewGuid(), device.DeviceId, device.BridgeTokenId, device.NodeId!, localDeviceId,
            issuedAt, issuedAt + CloudSigning.PrincipalLeaseLifetime);
        token = CloudSigning.CreatePrincipalLeaseToken(
            cloud.PrincipalLeaseKey, cloud.BusinessId, user.UserId, user.RoleVersion, lease.LeaseId, lease.BridgeTokenId,
            lease.CloudDeviceId, lease.NodeId, localDeviceId, BundleRoutes.ServedBundleTypes(cloud), lease.IssuedAtUtc, lease.ExpiresAtUtc);
        cloud.PrincipalLeases[token] = lease;
        return lease;
    }

    private sealed record PairingRequest(string? PairingCode, string? MachineName, string? BridgeVersion);

    private sealed record RegisterRequest(string? MachineName, string? BridgeVersion, string? NodeId, string? OperatingSystem);

    private sealed record HeartbeatRequest(Guid DeviceId, string? BridgeVersion, string? NodeId);

    private sealed record PairingProofRequest(string? ProofToken, string? PairingId, string? NodeId, string? DeviceId);
}
