using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One validated discount bundle: its verified envelope and the node and local device it was
/// acquired for, which its dispatch pin is bound to.
/// </summary>
internal sealed record HybridEdgePosDiscountArtifactBundleV2(
    string BundleType,
    EdgeBundleEnvelopeV1 Envelope,
    string NodeId,
    string DeviceId);
