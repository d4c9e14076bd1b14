using System.Diagnostics.CodeAnalysis;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Carries the campaign evidence pairing of a refused resolution inside an InvalidDataException,
/// so callers can log how the evidence was paired.
/// </summary>
internal static class HybridEdgeCampaignEvidenceRefusal
{
    private const string PairingKey = "campaignEvidencePairing";

    internal static InvalidDataException Create(
        HybridEdgeCampaignEvidencePairingV1 pairing,
        Exception? innerException = null)
    {
        ArgumentNullException.ThrowIfNull(pairing);
        return new InvalidDataException(
            "The campaign evidence for the order could not be paired.",
            innerException)
        {
            Data = { [PairingKey] = pairing },
        };
    }

    internal static bool TryGet(
        Exception exception,
        [NotNullWhen(true)] out HybridEdgeCampaignEvidencePairingV1? pairing)
    {
        pairing = exception?.Data[PairingKey] as HybridEdgeCampaignEvidencePairingV1;
        return pairing is not null;
    }
}
