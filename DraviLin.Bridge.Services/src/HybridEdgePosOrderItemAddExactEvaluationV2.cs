/*
 * Holds the result of evaluating an order item add: the kernel result and its evidence, the parsed
 * command, and the bootstrap, open order and inventory catalog snapshots.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderItemAddExactEvaluationV2(
    PosOrderItemAddResult KernelResult,
    HybridEdgeCommandKernelEvidenceV2 KernelEvidence,
    PosOrderItemAddCommand Command,
    PosBootstrapKernelSnapshot Bootstrap,
    PosOpenOrderSnapshot Floor,
    PosInventoryOrderLifecycleCatalogPayloadV2 InventoryCatalog);
