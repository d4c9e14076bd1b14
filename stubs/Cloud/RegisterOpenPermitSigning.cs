// Stand-in for the DraviLin cloud backend's register-open permit issuer: signs the conditional
// register-open permits a Bridge's permit request asks for (shared with the tests' loopback cloud).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class RegisterOpenPermitSigning
{
    /// <summary>
    /// Signs the batch of conditional register-open permits a permit request asks for: each one
    /// for the scope of the request's source and the branch authority it observed, valid for
    /// eight hours.
    /// </summary>
    internal static object SignPermits(
        ECDsa signingKey, JsonElement request, Guid userId, int roleVersion, Guid bridgeTokenId, Guid principalLeaseId, int businessId)
    {
        var source = request.GetProperty("sourceRequest");
        var scope = new FullOfflineRegisterOpenAuthorityScopeV1(
            businessId,
            userId,
            source.GetProperty("nodeId").GetString()!,
            source.GetProperty("localDeviceId").GetString()!,
            source.GetProperty("cloudBridgeDeviceId").GetGuid(),
            bridgeTokenId,
            principalLeaseId,
            roleVersion,
            source.GetProperty("sourceLifecycleLeaseId").GetGuid(),
            source.GetProperty("registerStableSyncId").GetGuid(),
            source.GetProperty("reservedRegisterEpoch").GetInt64(),
            source.GetProperty("deviceSessionRevision").GetInt64(),
            source.GetProperty("runtimePolicyRevision").GetInt64(),
            source.GetProperty("fullOfflineProfileId").GetString()!,
            source.GetProperty("fullOfflineProfileTupleSha256").GetString()!);
        var nonce = request.GetProperty("issuanceNonce").GetGuid();
        var issuedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5);
        var envelopes = Enumerable.Range(1, request.GetProperty("requestedCount").GetInt32()).Select(ordinal =>
        {
            var permit = new FullOfflineRegisterOpenPermitV2(
                Guid.NewGuid(), ordinal, nonce, scope,
                request.GetProperty("expectedBranchAuthorityId").GetGuid(),
                request.GetProperty("expectedBranchAuthorityEpoch").GetInt64(),
                request.GetProperty("expectedBranchAuthorityDigestSha256").GetString()!,
                request.GetProperty("observedBranchStateDigestSha256").GetString()!,
                issuedAt, issuedAt, issuedAt.AddHours(8),
                EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey));
            var signature = P256LowSSignature.Normalize(signingKey.SignHash(
                permit.GetSignatureInput(), DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            return Encoding.UTF8.GetString(FullOfflineRegisterOpenPermitEnvelopeV2
                .Create(permit, P256LowSSignature.EncodeBase64Url(signature)).GetCanonicalJsonUtf8());
        }).ToArray();
        return new { contractVersion = 2, capability = "conditional-register-open-v2", issuanceNonce = nonce, envelopes };
    }
}
