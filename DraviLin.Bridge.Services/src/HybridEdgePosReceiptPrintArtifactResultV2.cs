using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Exact receipt snapshot accepted from the signed atomic usage package plus the
/// signed payment pins it bound. The instance is valid only inside the mailbox callback
/// that requested it.
/// </summary>
internal sealed record HybridEdgePosReceiptPrintArtifactResultV2(
    PosReceiptPrintSnapshotV1 Snapshot,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> Pins,
    string PaymentTransitionJson,
    string PaymentTransitionSha256,
    string PrepaymentWitnessJson,
    string PrepaymentWitnessSha256,
    string OperationalTailJson,
    string OperationalTailSha256);
