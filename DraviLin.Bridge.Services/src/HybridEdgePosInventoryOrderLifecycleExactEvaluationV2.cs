using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Inventory;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One exact lifecycle evaluation: its journal evidence, the kernel result and the catalog and
/// availability the result was decided on.
/// </summary>
internal sealed record HybridEdgePosInventoryOrderLifecycleExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosInventoryOrderLifecycleResultV2 KernelResult,
    PosInventoryCatalogRevisionSnapshotV2 Catalog,
    ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> CatalogAvailability);
