namespace DraviLin.Bridge.Services;

/// <summary>
/// Delivery order state proven by the signed floor generation: the order at its expected version
/// and the kernel input hash evaluated against it.
/// </summary>
internal sealed record HybridEdgeVerifiedDeliveryCanonicalBaselineV1(
    string OrderSyncId,
    long ExpectedOrderVersion,
    string KernelCanonicalInputHash);
