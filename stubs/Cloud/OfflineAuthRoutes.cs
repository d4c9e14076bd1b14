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

            string proof;
            try
            {
                proof = SignProvisionProof(
                    cloud.SigningKey, cloud.BusinessId, nodeId, request.DeviceId ?? string.Empty, user.UserId, user.RoleVersion,
                    user.IsBusinessOwner ? "Owner" : "Staff", request.Identifier ?? string.Empty, request.Password ?? string.Empty,
                    request.FullName);
            }
            catch (ArgumentException)
            {
                return Results.BadRequest(new { message = "The node, device, identifier or password is not valid." });
            }

            IdentifierSha256s[user.UserId] = HybridEdgeOfflineUserVerifierKdfV1.ComputeIdentifierSha256(request.Identifier!);
            // Shaped as the body of the local node's provision route, so a terminal hands it on.
            return Results.Ok(new { proof = new { canonicalEnvelopeBase64 = proof } });
        });
    }

    /// <summary>
    /// The provision proof of a user's password on one node and device, signed for two minutes:
    /// the base64 of its canonical envelope. Throws ArgumentException on an invalid part.
    /// </summary>
    internal static string SignProvisionProof(
        ECDsa key, int businessId, string nodeId, string deviceId, Guid userId, int roleVersion, string? position,
        string identifier, string password, string? fullName)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var salt = RandomNumberGenerator.GetBytes(32);
        var user = userId.ToString("D");
        var proof = new HybridEdgeOfflineUserProvisionProofV1(
            HybridEdgeOfflineUserProvisionProofV1.CurrentContractVersion,
            HybridEdgeOfflineUserProvisionProofV1.PasswordAuthMethod,
            businessId,
            deviceId,
            issuedAt + HybridEdgeOfflineUserProvisionProofV1.MaximumLifetime,
            fullName,
            [HybridEdgeOfflineUserVerifierKdfV1.ComputeIdentifierSha256(identifier)],
            issuedAt,
            nodeId,
            Guid.NewGuid().ToString("N"),
            310_000,
            position,
            roleVersion,
            Convert.ToBase64String(salt),
            user,
            identifier,
            Convert.ToBase64String(HybridEdgeOfflineUserVerifierKdfV1.DeriveVerifier(
                password, salt, businessId, nodeId, deviceId, user, roleVersion)));
        var envelope = EdgeBundleEnvelopeV1.CreateSigned(
            EdgeBundleTypes.HybridEdgeOfflineUserProvisionProofV1, businessId, null, EdgeUserScopeV1.ComputeSha256(userId),
            roleVersion, "1", proof.IssuedAtUtc, proof.ExpiresAtUtc, proof.ExpiresAtUtc, key, proof.GetCanonicalPayloadUtf8());
        return Convert.ToBase64String(envelope.GetCanonicalResponseJsonUtf8());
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
