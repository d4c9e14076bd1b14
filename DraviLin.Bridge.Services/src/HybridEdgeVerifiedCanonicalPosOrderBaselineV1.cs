namespace DraviLin.Bridge.Services;

/// <summary>
/// Edge verify PosOrder V1 floor + kernel canonical baseline.
/// </summary>
internal sealed record HybridEdgeVerifiedCanonicalPosOrderBaselineV1(
    string OrderSyncId,
    long ExpectedOrderVersion,
    string FloorBundleType,
    string FloorPayloadSha256,
    string KernelCanonicalInputHash,
    string DeterministicResultHash);
