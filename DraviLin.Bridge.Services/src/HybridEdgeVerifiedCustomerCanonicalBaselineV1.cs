namespace DraviLin.Bridge.Services;

/// <summary>
/// Edge verify Customer read V1 floor + kernel canonical baseline.
/// </summary>
internal sealed record HybridEdgeVerifiedCustomerCanonicalBaselineV1(
    string CustomerStableSyncId,
    long ExpectedCustomerRevision,
    string CustomerReadPayloadSha256,
    string KernelCanonicalInputHash,
    string DeterministicResultHash);
