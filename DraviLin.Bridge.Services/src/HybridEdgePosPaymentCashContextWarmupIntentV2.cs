/*
 * Carries what a cash-context warmup needs: a lease request, a lease identity and a command
 * descriptor, plus an optional payment artifact request and node id that are both null by default.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal sealed record HybridEdgePosPaymentCashContextWarmupIntentV2(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest LeaseRequest,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 Identity,
        HybridEdgePosCommandDescriptorV2 Descriptor,
        HybridEdgeBundleAcquisitionRequest PaymentArtifactRequest = null,
        string PaymentArtifactNodeId = null);
}
