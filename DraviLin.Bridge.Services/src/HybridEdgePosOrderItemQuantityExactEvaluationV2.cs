/*
 * Carries in one sealed record a quantity command together with its kernel result and evidence,
 * the bootstrap snapshot, floor and current order item snapshots, and the inventory lifecycle
 * catalog.
 */
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderItemQuantityExactEvaluationV2(
    PosOrderItemQuantityResult KernelResult,
    HybridEdgeCommandKernelEvidenceV2 KernelEvidence,
    PosOrderItemQuantityCommand Command,
    PosBootstrapKernelSnapshot Bootstrap,
    PosOrderItemCancelSnapshot Floor,
    PosOrderItemCancelSnapshot CurrentState,
    PosInventoryOrderLifecycleCatalogPayloadV2 InventoryCatalog);
