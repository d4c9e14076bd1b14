// Stand-in for the DraviLin cloud backend's managed LAN routes: the LAN leader lease (a certificate
// challenge for the Bridge's node, LAN endpoint and gateway certificate key, then the signed leader
// once the Bridge proves that key) and the LAN session grant a terminal user asks for the current
// leader with its own device key. Its heartbeat turns managed LAN on only when the stand-in is
// started with `--managed-lan on`.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class LanRoutes
{
    internal const string LeaderChallengePath = "/api/hybrid-edge/lan/leader/challenge";
    internal const string LeaderAcquirePath = "/api/hybrid-edge/lan/leader/acquire";
    internal const string SessionGrantPath = "/api/hybrid-edge/lan/sessions";
    internal const string IdentityProofHeader = "X-Edge-Identity-Proof";
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LeaderLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static readonly ConcurrentDictionary<Guid, (HybridEdgeLanCertificateChallengeV1 Challenge, LeaderChallengeRequest Request)> Challenges = new();

    /// <summary>Whether the heartbeat's runtime policy turns managed LAN on.</summary>
    internal static bool ManagedLanEnabled { get; set; }

    /// <summary>The leader the cloud signed last, by business: one leader a business.</summary>
    internal static ConcurrentDictionary<int, HybridEdgeLanLeaderPayloadV1> Leaders { get; } = new();

    internal static void MapLanRoutes(this WebApplication app, CloudState cloud)
    {
        app.MapPost(LeaderChallengePath, (HttpRequest http, LeaderChallengeRequest request) =>
        {
            if (cloud.FindDevice(http.Headers[BridgeRoutes.DeviceTokenHeader]) is not { } device || device.DeviceId == Guid.Empty)
            {
                return Results.Unauthorized();
            }

            if (!ManagedLanEnabled || request.NodeId != device.NodeId)
            {
                return Results.Conflict(new { message = "Managed LAN is off or the node is not this Bridge's." });
            }

            var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var challenge = new HybridEdgeLanCertificateChallengeV1(
                Guid.NewGuid(), Base64Url(RandomNumberGenerator.GetBytes(32)), now, now + ChallengeLifetime);
            Challenges[challenge.ChallengeId] = (challenge, request);
            return Results.Json(challenge, Web);
        });

        app.MapPost(LeaderAcquirePath, (HttpRequest http, HybridEdgeLanLeaderAcquireRequestV1 request) =>
        {
            if (cloud.FindDevice(http.Headers[BridgeRoutes.DeviceTokenHeader]) is not { } device || device.DeviceId == Guid.Empty)
            {
                return Results.Unauthorized();
            }

            if (!Challenges.TryRemove(request.ChallengeId, out var asked) || asked.Challenge.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                return Results.Conflict(new { message = "The challenge is unknown or expired." });
            }

            try
            {
                var leader = IssueLeader(
                    cloud.SigningKey, cloud.BusinessId, device.DeviceId, asked.Challenge, asked.Request, request.CertificateProofBase64Url);
                app.Logger.LogInformation(
                    "Signed the managed LAN leader: Bridge device {DeviceId}, node {NodeId}, fencing epoch {Epoch}.",
                    device.DeviceId, asked.Request.NodeId, Leaders[cloud.BusinessId].FencingEpoch);
                return Results.Bytes(leader, "application/json");
            }
            catch (Exception exception) when (exception is ArgumentException or CryptographicException or FormatException)
            {
                return Results.Json(new { message = "The certificate proof does not verify." }, statusCode: StatusCodes.Status403Forbidden);
            }
        });

        // A terminal asks while online, with its user's identity proof, for the leader it expects.
        app.MapPost(SessionGrantPath, (HttpRequest http, HybridEdgeLanSessionGrantRequestV1 request) =>
        {
            var proofToken = Encoding.UTF8.GetBytes(http.Headers[IdentityProofHeader].ToString());
            var user = cloud.Users.FirstOrDefault(candidate =>
                CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate.ProofToken), proofToken));
            if (user is null)
            {
                return Results.Json(new { message = "The identity proof is not valid." }, statusCode: StatusCodes.Status403Forbidden);
            }

            try
            {
                return Results.Bytes(IssueSessionGrant(cloud.SigningKey, cloud.BusinessId, user, request), "application/json");
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException)
            {
                return Results.Conflict(new { message = exception.Message });
            }
        });
    }

    /// <summary>
    /// The signed leader for the Bridge that proved its certificate key over the challenge: the
    /// fencing epoch moves on whenever another device or node takes the lease.
    /// </summary>
    internal static byte[] IssueLeader(
        ECDsa key, int businessId, Guid bridgeDeviceId, HybridEdgeLanCertificateChallengeV1 challenge,
        LeaderChallengeRequest asked, string proofBase64Url)
    {
        var spki = Convert.FromBase64String(asked.CertificateSpkiBase64);
        var spkiSha256 = HybridEdgeLanProofProtocolV1.ComputeSpkiSha256(spki);
        using var certificateKey = ECDsa.Create();
        certificateKey.ImportSubjectPublicKeyInfo(spki, out _);
        var proofInput = HybridEdgeLanProofProtocolV1.CreateCertificateProofInput(
            challenge, businessId, bridgeDeviceId, asked.NodeId, asked.EndpointBaseUrl, spkiSha256);
        if (!HybridEdgeLanProofProtocolV1.VerifyP256(certificateKey, proofInput, proofBase64Url))
        {
            throw new CryptographicException("The certificate proof does not verify.");
        }

        var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var leader = Leaders.AddOrUpdate(
            businessId,
            _ => new HybridEdgeLanLeaderPayloadV1(businessId, bridgeDeviceId, asked.NodeId, 1, asked.EndpointBaseUrl, spkiSha256, now, now + LeaderLifetime),
            (_, previous) => new HybridEdgeLanLeaderPayloadV1(
                businessId, bridgeDeviceId, asked.NodeId,
                previous.BridgeDeviceId == bridgeDeviceId && previous.NodeId == asked.NodeId ? previous.FencingEpoch : previous.FencingEpoch + 1,
                asked.EndpointBaseUrl, spkiSha256, now, now + LeaderLifetime));
        var scope = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "DraviLin.HybridEdge.LanLeader.v1\n" + businessId.ToString(CultureInfo.InvariantCulture))));
        return EdgeBundleEnvelopeV1.CreateSigned(
            EdgeBundleTypes.HybridEdgeLanLeaderV1, businessId, null, scope, 1,
            leader.FencingEpoch.ToString(CultureInfo.InvariantCulture), leader.IssuedAtUtc, leader.ExpiresAtUtc,
            leader.ExpiresAtUtc, key, JsonSerializer.SerializeToUtf8Bytes(leader, Web)).GetCanonicalResponseJsonUtf8();
    }

    /// <summary>
    /// The signed LAN session grant of <paramref name="user"/> on the terminal device and key of the
    /// request, for the current leader it names; InvalidOperationException when it names another.
    /// </summary>
    internal static byte[] IssueSessionGrant(ECDsa key, int businessId, CloudUser user, HybridEdgeLanSessionGrantRequestV1 request)
    {
        if (!Leaders.TryGetValue(businessId, out var leader) || !leader.IsCurrent(DateTimeOffset.UtcNow) ||
            leader.BridgeDeviceId != request.ExpectedBridgeDeviceId || leader.NodeId != request.ExpectedNodeId ||
            leader.FencingEpoch != request.ExpectedFencingEpoch)
        {
            throw new InvalidOperationException("The expected leader is not the current managed LAN leader.");
        }

        var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var expires = now + SessionLifetime < leader.ExpiresAtUtc ? now + SessionLifetime : leader.ExpiresAtUtc;
        var grant = new HybridEdgeLanSessionGrantPayloadV1(
            Guid.NewGuid(), user.UserId, businessId, user.RoleVersion, request.ClientDeviceId, request.ClientPublicKeySpkiBase64,
            HybridEdgeLanProofProtocolV1.ComputeSpkiSha256(Convert.FromBase64String(request.ClientPublicKeySpkiBase64)),
            leader.BridgeDeviceId, leader.NodeId, leader.FencingEpoch, [.. user.Permissions], now, expires);
        return EdgeBundleEnvelopeV1.CreateSigned(
            EdgeBundleTypes.HybridEdgeLanSessionV1, businessId, null, user.UserScopeSha256, user.RoleVersion,
            grant.SessionId.ToString("D"), now, expires, expires, key, JsonSerializer.SerializeToUtf8Bytes(grant, Web))
            .GetCanonicalResponseJsonUtf8();
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>The Bridge's leader challenge request: its node, LAN endpoint and gateway certificate key.</summary>
internal sealed record LeaderChallengeRequest(string NodeId, string EndpointBaseUrl, string CertificateSpkiBase64);
