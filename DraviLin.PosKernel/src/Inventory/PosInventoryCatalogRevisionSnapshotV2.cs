/*
 * Snapshot tying a business and branch to one product, variant, options, recipe and component
 * revisions.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel.Inventory;

/// <summary>
/// Generated record equality compares the ImmutableArray fields by reference, not element by
/// element.
/// </summary>
public sealed record PosInventoryCatalogRevisionSnapshotV2(
    string CatalogRevisionSha256,
    int BusinessId,
    string BranchId,
    PosInventoryCatalogEntityRevisionV2 Product,
    PosInventoryCatalogEntityRevisionV2 Variant,
    ImmutableArray<PosInventoryCatalogEntityRevisionV2> SelectedOptions,
    PosInventoryCatalogEntityRevisionV2 Recipe,
    ImmutableArray<PosInventoryCatalogComponentRevisionV2> Components);
