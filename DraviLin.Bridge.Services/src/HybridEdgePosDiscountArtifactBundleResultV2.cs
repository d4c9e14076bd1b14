namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of validating one acquired discount bundle. Bundle and PayloadSha256 are set only when
/// IsAvailable is true; Reason is one of the acquisition result's reasons.
/// </summary>
internal sealed record HybridEdgePosDiscountArtifactBundleResultV2(
    bool IsAvailable,
    string Reason,
    HybridEdgePosDiscountArtifactBundleV2? Bundle,
    string? PayloadSha256)
{
    internal static HybridEdgePosDiscountArtifactBundleResultV2 Unavailable(string reason) =>
        new(false, reason, null, null);
}
