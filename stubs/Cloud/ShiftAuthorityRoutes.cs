// Stand-in for the DraviLin cloud backend's full-offline shift authority issuer: a Bridge asks for
// the signed authority of the business's open cash shift for one user; the stand-in signs it for
// the scope the request and its principal lease name, or answers that no shift is open (the
// signing is shared with the tests' loopback cloud).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class ShiftAuthorityRoutes
{
    internal const string ShiftAuthorityPath = "/api/bridge/hybrid-edge/full-offline-shift-authority";
    internal const string NoActiveShiftReason = "full_offline_shift_authority_no_active_shift";

    internal static void MapShiftAuthorityRoutes(this WebApplication app, CloudState cloud)
    {
        app.MapPost(ShiftAuthorityPath, async (HttpRequest http) =>
        {
            var request = (await JsonDocument.ParseAsync(http.Body)).RootElement;
            if (cloud.FindDevice(http.Headers[BridgeRoutes.DeviceTokenHeader]) is not { } device ||
                cloud.FindPrincipalLease(device, http.Headers["X-RenbeVex-Edge-Principal-Lease"],
                    request.GetProperty("localDeviceId").GetString()) is not { } principal)
            {
                return Results.Json(new { reasonCode = "full_offline_shift_authority_forbidden" }, statusCode: StatusCodes.Status403Forbidden);
            }

            if (CashRoutes.FindOpenShift() is not { } shift)
            {
                return Results.Json(new { reasonCode = NoActiveShiftReason }, statusCode: StatusCodes.Status409Conflict);
            }

            app.Logger.LogInformation("Signed the full-offline shift authority of shift {CashShiftId} for {LocalDeviceId}.",
                shift.CashShiftId, principal.LocalDeviceId);
            return Results.Text(Sign(cloud.SigningKey, request, cloud.BusinessId, principal.User.UserId, principal.User.RoleVersion,
                principal.BridgeTokenId, principal.LeaseId, shift.CashShiftId, shift.CashShiftSyncId, shift.Version,
                principal.ExpiresAtUtc), "application/json");
        });
    }

    /// <summary>
    /// The signed envelope of the full-offline shift authority a request asks for: the request's
    /// Bridge, node and device, the principal lease's user, token and lease, and the open shift,
    /// valid for eight hours and never past the principal lease.
    /// </summary>
    internal static string Sign(
        ECDsa signingKey, JsonElement request, int businessId, Guid userId, int roleVersion, Guid bridgeTokenId,
        Guid principalLeaseId, int cashShiftId, Guid cashShiftSyncId, long cashShiftVersion, DateTimeOffset principalExpiresAtUtc)
    {
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5);
        var expiresAt = issuedAt.AddHours(8) < principalExpiresAtUtc ? issuedAt.AddHours(8) : principalExpiresAtUtc;
        var payload = new FullOfflineShiftAuthorityV1(
            businessId, userId, request.GetProperty("nodeId").GetString()!, request.GetProperty("localDeviceId").GetString()!,
            request.GetProperty("cloudBridgeDeviceId").GetGuid(), bridgeTokenId, principalLeaseId, roleVersion,
            cashShiftId, cashShiftSyncId, cashShiftVersion, true,
            request.GetProperty("deviceSessionRevision").GetInt64(), request.GetProperty("runtimePolicyRevision").GetInt64(),
            issuedAt, issuedAt, expiresAt, FullOfflineShiftAuthorityProfileV1.ProfileId,
            FullOfflineShiftAuthorityProfileV1.CommandContracts, FullOfflineShiftAuthorityProfileV1.CommandTupleSha256,
            FullOfflineShiftAuthorityProfileV1.AllowedReadBundleContracts, EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey));
        var signature = P256LowSSignature.Normalize(signingKey.SignHash(
            payload.GetSignatureInput(), DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return Encoding.UTF8.GetString(FullOfflineShiftAuthorityEnvelopeV1
            .Create(payload, P256LowSSignature.EncodeBase64Url(signature)).GetCanonicalJsonUtf8());
    }
}
