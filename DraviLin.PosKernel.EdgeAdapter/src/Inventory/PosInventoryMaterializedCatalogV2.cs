using System.Collections.Immutable;
using DraviLin.PosKernel.Inventory;

namespace DraviLin.PosKernel.EdgeAdapter.Inventory;

/// <summary>
/// Immutable read-only materialization. It never contains Materialize grant
/// requests or persistence grant tokens.
/// </summary>
public sealed record PosInventoryMaterializedCatalogV2(PosInventoryCatalogRevisionSnapshotV2 Catalog, ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> Availability);

/// <summary>
/// Thrown when a stock-tracked product is chosen without a variant; the product's stable sync id
/// rides along so callers can name the product that needs a choice.
/// </summary>
public sealed class PosInventoryVariantSelectionRequiredExceptionV2(string productStableSyncId) : InvalidOperationException("A stock-tracked variant selection is required.")
{
    public string ProductStableSyncId { get; } = productStableSyncId;
}
