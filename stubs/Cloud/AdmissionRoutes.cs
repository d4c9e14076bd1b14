// Stand-in for the DraviLin cloud backend's operation admission key registration: a challenge
// signed with the stand-in's key for the paired device session and its bridge token, then the
// activation receipt signed over the exact key proof request it answers. It keeps the key each
// device registered (in memory), so a writer grant can be bound to that key.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class AdmissionRoutes
{
    internal const string ChallengePath = "/api/bridge/hybrid-edge/operation-admission/key-registration/challenge";
    internal const string RegistrationPath = "/api/bridge/hybrid-edge/operation-admission/key-registration";
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ActivationLifetime = TimeSpan.FromDays(7);

    /// <summary>The admission key each device (by its device token) registered last.</summary>
    internal static ConcurrentDictionary<string, RegisteredAdmissionKey> Keys { get; } = new(StringComparer.Ordinal);

    internal static void MapAdmissionRoutes(this WebApplication app, CloudState cloud)
    {
        app.MapPost(ChallengePath, (HttpRequest http) =>
        {
            if (cloud.FindDevice(http.Headers[BridgeRoutes.DeviceTokenHeader]) is not { } device
                || device.DeviceId == Guid.Empty || device.NodeId is null)
            {
                return Results.Unauthorized();
            }

            // Each registration of a device takes the next key generation.
            var generation = Keys.TryGetValue(device.DeviceToken, out var previous) ? previous.KeyGeneration + 1 : 1;
            return Results.Bytes(
                IssueChallenge(cloud.SigningKey, cloud.BusinessId, device.NodeId, device.DeviceId, device.BridgeTokenId, generation),
                "application/json");
        });

        app.MapPost(RegistrationPath, async (HttpRequest http) =>
        {
            if (cloud.FindDevice(http.Headers[BridgeRoutes.DeviceTokenHeader]) is not { } device || device.DeviceId == Guid.Empty)
            {
                return Results.Unauthorized();
            }

            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            HybridEdgeOperationAdmissionKeyProofRequestV3 proof;
            try
            {
                proof = HybridEdgeOperationAdmissionKeyProofRequestV3.ParseAndVerify(body.ToArray(), cloud.SigningKey);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException or CryptographicException
                or System.Text.Json.JsonException or FormatException)
            {
                return Results.Conflict(new { reason = "proof_invalid" });
            }

            if (proof.BusinessId != cloud.BusinessId || proof.CloudBridgeDeviceId != device.DeviceId
                || proof.BridgeTokenId != device.BridgeTokenId || proof.NodeId != device.NodeId
                || !proof.Challenge.IsCurrent(DateTimeOffset.UtcNow))
            {
                return Results.Conflict(new { reason = "challenge_mismatch" });
            }

            var receipt = IssueReceipt(cloud.SigningKey, proof);
            Keys[device.DeviceToken] = new RegisteredAdmissionKey(
                proof.KeyId, proof.KeyGeneration, Convert.FromBase64String(ToBase64(proof.SubjectPublicKeyInfoBase64Url)));
            app.Logger.LogInformation(
                "Registered the operation admission key {KeyId} (generation {Generation}) of the Bridge on node {NodeId}.",
                proof.KeyId, proof.KeyGeneration, proof.NodeId);
            return Results.Bytes(receipt, "application/json");
        });
    }

    /// <summary>A key registration challenge for one device session, current for five minutes.</summary>
    internal static byte[] IssueChallenge(
        ECDsa key, int businessId, string nodeId, Guid cloudDeviceId, Guid bridgeTokenId, long keyGeneration)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return HybridEdgeOperationAdmissionKeyRegistrationChallengeV3.Issue(
            businessId, nodeId, cloudDeviceId, bridgeTokenId, keyGeneration, Guid.NewGuid(), Guid.NewGuid(),
            CloudSigning.Base64Url(RandomNumberGenerator.GetBytes(32)), issuedAt, issuedAt, issuedAt + ChallengeLifetime, key)
            .GetCanonicalJsonUtf8();
    }

    /// <summary>The activation receipt of a verified key proof, from now for seven days.</summary>
    internal static byte[] IssueReceipt(ECDsa key, HybridEdgeOperationAdmissionKeyProofRequestV3 proof)
    {
        var floor = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return HybridEdgeOperationAdmissionKeyActivationReceiptV3.Issue(
            proof, Guid.NewGuid().ToString("D"), CloudSigning.Base64Url(RandomNumberGenerator.GetBytes(32)),
            floor, floor, floor + ActivationLifetime, key).GetCanonicalJsonUtf8();
    }

    private static string ToBase64(string base64Url)
    {
        var value = base64Url.Replace('-', '+').Replace('_', '/');
        return value.PadRight(value.Length + (4 - value.Length % 4) % 4, '=');
    }
}

/// <summary>A device's registered admission key: its id, generation and public key (SPKI).</summary>
internal sealed record RegisteredAdmissionKey(string KeyId, long KeyGeneration, byte[] SubjectPublicKeyInfo);
