// Stand-in for the cloud's pos-floor-v3 bundle producer, which builds a floor from the server's
// own order and customer source and signs it. The Bridge has neither that source nor a signing
// key, so no floor can be produced here and every request is refused.
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosFloorV3ProductionProviderV1
{
    internal const string UnavailableReason = "pos_floor_v3_production_unavailable";

    internal static bool TryCreateFloor(
        HybridEdgeBundleAcquisitionRequest request,
        bool destructiveCustomerCatalogWithoutServerSourceRead,
        out byte[]? canonicalPayloadUtf8,
        out string? payloadSha256,
        out EdgeBundleEnvelopeV1? envelope,
        out string? generationId,
        out string reason)
    {
        ArgumentNullException.ThrowIfNull(request);
        canonicalPayloadUtf8 = null;
        payloadSha256 = null;
        envelope = null;
        generationId = null;
        reason = UnavailableReason;
        return false;
    }
}
