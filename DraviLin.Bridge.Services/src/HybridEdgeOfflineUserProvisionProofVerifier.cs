using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Checks a provisioning proof the cloud signed for one user on one device: the envelope must carry
/// a trusted signature for the binding's business, user and role version, and its payload must name
/// exactly the binding's node, device and user and be current. Any failure gives null.
/// </summary>
internal sealed class HybridEdgeOfflineUserProvisionProofVerifier
{
    private readonly HybridEdgeBundleVerifier _verifier;

    internal HybridEdgeOfflineUserProvisionProofVerifier(HybridEdgeBundleVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        _verifier = verifier;
    }

    internal HybridEdgeOfflineUserProvisionProofV1? Verify(
        HybridEdgeOfflineUserProvisionProofTransportV1? proof,
        HybridEdgeOfflineUserAuthenticationBindingV1 binding,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (proof?.CanonicalEnvelopeBase64 is not { Length: > 0 } encoded
            || !Guid.TryParseExact(binding.Key.UserId, "D", out var userId)
            || userId == Guid.Empty)
            return null;

        byte[] envelopeBytes;
        try
        {
            envelopeBytes = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            return null;
        }

        var verification = _verifier.VerifyAt(
            envelopeBytes,
            new HybridEdgeBundleVerificationContext(
                EdgeBundleTypes.HybridEdgeOfflineUserProvisionProofV1,
                binding.Key.BusinessId,
                null,
                EdgeUserScopeV1.ComputeSha256(userId),
                binding.RoleVersion,
                HybridEdgeOfflineUserProvisionProofV1.MaximumLifetime,
                HybridEdgeOfflineUserProvisionProofV1.MaximumLifetime),
            nowUtc);
        if (!verification.IsValid || verification.Envelope is not { } envelope)
            return null;

        byte[]? payload = null;
        HybridEdgeOfflineUserProvisionProofV1 parsed;
        try
        {
            payload = envelope.DecodeCanonicalPayloadUtf8();
            parsed = HybridEdgeOfflineUserProvisionProofV1.Parse(payload);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or FormatException)
        {
            return null;
        }
        finally
        {
            if (payload is not null)
                CryptographicOperations.ZeroMemory(payload);
        }

        // The signed manifest and the payload must tell the same lifetime, and the proof must be
        // for this very device binding.
        return parsed.BusinessId == binding.Key.BusinessId
            && string.Equals(parsed.NodeId, binding.Key.NodeId, StringComparison.Ordinal)
            && string.Equals(parsed.DeviceId, binding.Key.DeviceId, StringComparison.Ordinal)
            && string.Equals(parsed.UserId, binding.Key.UserId, StringComparison.Ordinal)
            && parsed.RoleVersion == binding.RoleVersion
            && envelope.Manifest.IssuedAtUtc == parsed.IssuedAtUtc
            && envelope.Manifest.FreshUntilUtc == parsed.ExpiresAtUtc
            && parsed.IssuedAtUtc <= nowUtc
            && nowUtc < parsed.ExpiresAtUtc
                ? parsed
                : null;
    }
}
