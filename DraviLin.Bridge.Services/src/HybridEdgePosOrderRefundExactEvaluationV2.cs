/*
 * Pairs the journal's kernel evidence with the runtime evaluation and inventory catalog that came
 * from the same refund evaluation.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderRefundExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosOrderRefundRuntimeEvaluation Runtime,
    PosInventoryOrderLifecycleCatalogPayloadV2 InventoryCatalog);
