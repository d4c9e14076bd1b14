using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

// Lets the StartedPos publisher consume the same verifier-verified bundle
// as the node registry instead of a second, independent key pinning.
internal sealed class HybridEdgeOperationAdmissionBundleTrustV3 : IHybridEdgeOperationAdmissionServerTrustV3
{
    private readonly HybridEdgeBundleTrustProvider _trustProvider;

    public HybridEdgeOperationAdmissionBundleTrustV3(HybridEdgeBundleTrustProvider trustProvider)
    {
        _trustProvider = trustProvider;
    }

    /// <summary>
    /// Returns a key only when the trust provider can build one for this id; an unknown id, or a
    /// provider that reports success but yields null, fails here instead of producing a null key.
    /// </summary>
    public ECDsa RequireVerificationKey(string signingKeyId)
    {
        if (!_trustProvider.TryCreateVerificationKey(signingKeyId, out var verificationKey) || verificationKey is null)
        {
            // Throwing keeps admission closed when the key is not pinned, so a bundle signed under
            // an unknown key is never verified and admitted.
            throw new CryptographicException("The operation-admission activation server key is not pinned.");
        }

        return verificationKey;
    }
}
