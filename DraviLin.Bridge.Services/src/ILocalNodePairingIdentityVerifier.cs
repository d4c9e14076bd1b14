/*
 * Verifies a pairing identity proof token together with pairing and device ids, all of them
 * nullable, and returns a verification result.
 */
namespace DraviLin.Bridge.Services
{
    public interface ILocalNodePairingIdentityVerifier
    {
        Task<LocalNodePairingIdentityVerificationResult> VerifyAsync(
            string? identityProofToken,
            string? pairingId,
            string? deviceId,
            CancellationToken cancellationToken = default);
    }

}
