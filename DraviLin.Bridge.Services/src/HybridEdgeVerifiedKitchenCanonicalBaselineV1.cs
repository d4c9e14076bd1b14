namespace DraviLin.Bridge.Services;

/// <summary>
/// Edge dogrulanmis Kitchen baseline.
/// </summary>
internal sealed record HybridEdgeVerifiedKitchenCanonicalBaselineV1(
    string OrderSyncId,
    long ExpectedOrderVersion,
    string ExpectedKitchenSnapshotSha256,
    string KernelCanonicalInputHash,
    string DeterministicResultHash);
