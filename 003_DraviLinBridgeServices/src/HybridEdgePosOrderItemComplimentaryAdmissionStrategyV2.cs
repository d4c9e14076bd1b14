using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2
    : IHybridEdgePosCommandAdmissionStrategyV2
{
    HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 _artifactAcquisition;
    HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2 _evaluator;
    ILogger<HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2>? _logger;
    static readonly Guid FakeCloudDeviceId = Guid.Parse("00000000-0000-0000-0000-000000000011");
    static readonly Guid FakeBridgeTokenId = Guid.Parse("00000000-0000-0000-0000-000000000012");
    static readonly Guid FakeParentLeaseId =
        Guid.Parse("00000000-0000-0000-0000-000000000013");
    const string FakeLeaseId = "00000000-0000-0000-0000-000000000014";
    const string FakeTokenSha = "0000000000000000000000000000000000000000000000000000000000000011";
    public HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2(
        HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 artifactAcquisition,
        HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2 evaluator,
        ILogger<HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2>? logger = null)
    {
        _artifactAcquisition = artifactAcquisition;
        _evaluator = evaluator;
        _logger = logger;
        // Looks up the registry entry for command type "order.item-complimentary", version 1,
        // bound to the kernel name "pos-order-item-complimentary-kernel-v1". The evaluator asks
        // the registry for the same triple, so changing one side alone breaks its
        // reference-equality check.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.item-complimentary",
            1,
            "pos-order-item-complimentary-kernel-v1");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    /// <summary>
    /// Rejections from this strategy never carry an accompanying value; only the reason string
    /// reaches the caller.
    /// </summary>
    static HybridEdgePosCommandAdmissionEvaluationV2 Rejected(string reason) =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason, null);
}
