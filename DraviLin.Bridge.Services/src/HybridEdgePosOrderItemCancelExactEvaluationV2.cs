/*
 * Carries, for one item-cancel command, the kernel result and evidence alongside the bootstrap
 * snapshot, two cancel snapshots and the inventory catalog used in evaluating it.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderItemCancelExactEvaluationV2(
    PosOrderItemCancelResult KernelResult,
    HybridEdgeCommandKernelEvidenceV2 KernelEvidence,
    PosOrderItemCancelCommand Command,
    PosBootstrapKernelSnapshot Bootstrap,
    PosOrderItemCancelSnapshot Floor,
    PosOrderItemCancelSnapshot CurrentState,
    PosInventoryOrderLifecycleCatalogPayloadV2 InventoryCatalog);
