// Stand-in for the DraviLin cloud backend's offline sign-in provisioning: a terminal user, known
// by the identity-proof token of the users file, sets the identifier and password they sign in
// with while the cloud is away; the cloud derives their password verifier for that node and
// device, signs it as a short-lived provision proof, and from then on lists the user with that
// identifier in the offline user set of their bootstrap.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class OfflineAuthRoutes
{
    internal const string ProvisionProofPath = "/api/bridge/hybrid-edge/offline-user-provision-proofs";

    /// <summary>The SHA-256 of the identifier each user provisioned, by user id.</summary>
    private static readonly ConcurrentDictionary<Guid, string> IdentifierSha256s = new();

    internal static void MapOfflineAuthRoutes(this WebApplication app, CloudState cloud)
    {
        // The terminal asks while online, for the node and device it is paired with.
        app.MapPost(ProvisionProofPath, (ProvisionProofRequest request) =>
        {
            var nodeId = request.NodeId ?? string.Empty;
            var user = cloud.Users.FirstOrDefault(candidate => CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(candidate.ProofToken), Encoding.UTF8.GetBytes(request.ProofToken ?? string.Empty)));
            if (user is null)
            {
                return Results.Json(new { message = "The identity proof is not valid." }, statusCode: StatusCodes.Status403Forbidden);
            }

            HybridEdgeOfflineUserProvisionProofV1 proof;
            try
            {
                var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                var salt = RandomNumberGenerator.GetBytes(32);
                var userId = user.UserId.ToString("D");
                proof = new HybridEdgeOfflineUserProvisionProofV1(
                    HybridEdgeOfflineUserProvisionProofV1.CurrentContractVersion,
                    HybridEdgeOfflineUserProvisionProofV1.PasswordAuthMethod,
                    cloud.BusinessId,
                    request.DeviceId ?? string.Empty,
                    issuedAt + HybridEdgeOfflineUserProvisionProofV1.MaximumLifetime,
                    request.FullName,
                    [HybridEdgeOfflineUserVerifierKdfV1.ComputeIdentifierSha256(request.Identifier ?? string.Empty)],
                    issuedAt,
                    nodeId,
                    Guid.NewGuid().ToString("N"),
                    310_000,
                    user.IsBusinessOwner ? "Owner" : "Staff",
                    user.RoleVersion,
                    Convert.ToBase64String(salt),
                    userId,
                    request.Identifier ?? string.Empty,
                    Convert.ToBase64String(HybridEdgeOfflineUserVerifierKdfV1.DeriveVerifier(
                        request.Password ?? string.Empty, salt, cloud.BusinessId, nodeId, request.DeviceId ?? string.Empty,
                        userId, user.RoleVersion)));
            }
            catch (ArgumentException)
            {
                return Results.BadRequest(new { message = "The node, device, identifier or password is not valid." });
            }

            IdentifierSha256s[user.UserId] = proof.IdentifierSha256s[0];
            var envelope = EdgeBundleEnvelopeV1.CreateSigned(
                EdgeBundleTypes.HybridEdgeOfflineUserProvisionProofV1, cloud.BusinessId, null, user.UserScopeSha256,
                user.RoleVersion, "1", proof.IssuedAtUtc, proof.ExpiresAtUtc, proof.ExpiresAtUtc, cloud.SigningKey,
                proof.GetCanonicalPayloadUtf8());
            // Shaped as the body of the local node's provision route, so a terminal hands it on.
            return Results.Ok(new { proof = new { canonicalEnvelopeBase64 = Convert.ToBase64String(envelope.GetCanonicalResponseJsonUtf8()) } });
        });
    }

    /// <summary>
    /// The user as the offline user set lists one who provisioned a password: under their offline
    /// user scope and the identifier they chose; null for a user who has not.
    /// </summary>
    internal static PosOfflineUserPrincipalV1? ProvisionedPrincipal(CloudUser user) =>
        IdentifierSha256s.TryGetValue(user.UserId, out var identifierSha256)
            ? new PosOfflineUserPrincipalV1(
                HybridEdgeOfflineUserVerifierKdfV1.ComputeUserScopeSha256(user.UserId.ToString("D")), user.RoleVersion,
                user.IsBusinessOwner, user.IsBusinessOwner ? "Owner" : "Staff", true, [identifierSha256],
                [.. user.Permissions.Order(StringComparer.Ordinal)])
            : null;

    private sealed record ProvisionProofRequest(
        string? ProofToken, string? NodeId, string? DeviceId, string? Identifier, string? Password, string? FullName);
}
