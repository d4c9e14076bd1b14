using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Pairs one exact item-note kernel result with the canonical pre-state and
/// result hashes it produced.
/// </summary>
internal sealed record HybridEdgePosOrderItemNoteExactEvaluationV2(
    PosOrderItemNoteResult KernelResult,
    HybridEdgeCommandKernelEvidenceV2 KernelEvidence);
