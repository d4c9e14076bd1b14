using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.Bridge.CashPayments;

/// <summary>
/// The cloud's side of a full-offline register open: it reads the permit request a Bridge sends,
/// takes the user's grant from the principal lease it names, and signs the batch of conditional
/// register-open permits the Bridge asked for.
/// </summary>
internal static class RegisterOpenPermitCloud
{
    internal const string PermitsPath = "/api/bridge/hybrid-edge/full-offline-register-open-permits";

    /// <summary>Answers a permit request with a signed batch; other paths are left to the caller.</summary>
    internal static (HttpStatusCode Status, object? Body)? Answer(LoopbackCloudRequest request, ECDsa signingKey)
    {
        if (request.Path != PermitsPath)
        {
            return null;
        }

        var body = request.Body;
        var source = body.GetProperty("sourceRequest");
        var claims = JsonDocument.Parse(Base64UrlDecode(source.GetProperty("principalLeaseToken").GetString()!.Split('.')[1])).RootElement;
        var scope = new FullOfflineRegisterOpenAuthorityScopeV1(
            claims.GetProperty("BusinessId").GetInt32(),
            Guid.Parse(claims.GetProperty("sub").GetString()!),
            source.GetProperty("nodeId").GetString()!,
            source.GetProperty("localDeviceId").GetString()!,
            source.GetProperty("cloudBridgeDeviceId").GetGuid(),
            Guid.Parse(claims.GetProperty("bridge_token_id").GetString()!),
            Guid.Parse(claims.GetProperty("jti").GetString()!),
            claims.GetProperty("RoleVersion").GetInt32(),
            source.GetProperty("sourceLifecycleLeaseId").GetGuid(),
            source.GetProperty("registerStableSyncId").GetGuid(),
            source.GetProperty("reservedRegisterEpoch").GetInt64(),
            source.GetProperty("deviceSessionRevision").GetInt64(),
            source.GetProperty("runtimePolicyRevision").GetInt64(),
            source.GetProperty("fullOfflineProfileId").GetString()!,
            source.GetProperty("fullOfflineProfileTupleSha256").GetString()!);
        var nonce = body.GetProperty("issuanceNonce").GetGuid();
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5);
        var envelopes = Enumerable.Range(1, body.GetProperty("requestedCount").GetInt32()).Select(ordinal =>
        {
            var permit = new FullOfflineRegisterOpenPermitV2(
                Guid.NewGuid(), ordinal, nonce, scope,
                body.GetProperty("expectedBranchAuthorityId").GetGuid(),
                body.GetProperty("expectedBranchAuthorityEpoch").GetInt64(),
                body.GetProperty("expectedBranchAuthorityDigestSha256").GetString()!,
                body.GetProperty("observedBranchStateDigestSha256").GetString()!,
                issuedAt, issuedAt, issuedAt.AddHours(8),
                EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey));
            var signature = P256LowSSignature.Normalize(signingKey.SignHash(
                permit.GetSignatureInput(), DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            return Encoding.UTF8.GetString(FullOfflineRegisterOpenPermitEnvelopeV2
                .Create(permit, P256LowSSignature.EncodeBase64Url(signature)).GetCanonicalJsonUtf8());
        }).ToArray();
        return (HttpStatusCode.OK, new
        {
            contractVersion = 2,
            capability = "conditional-register-open-v2",
            issuanceNonce = nonce,
            envelopes,
        });
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
