/*
 * Pairs the kernel's input and result digests with the order snapshot that an accepted campaign
 * command produces.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderCampaignExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 KernelEvidence,
    PosOpenOrderSnapshot ResultingOrder);
