using System.Collections.Immutable;

namespace DraviLin.PosKernel.Inventory;

/// <summary>
/// One inventory lifecycle step for one order item: the expected lifecycle version, the item's
/// product, variant and sorted option ids, its desired quantity and the quantity this step moves.
/// Only RecordAuthorizedWaste carries a waste authority.
/// </summary>
public sealed record PosInventoryOrderLifecycleCommandV2(
    string OrderStableSyncId,
    string OrderItemStableSyncId,
    long ExpectedOrderItemLifecycleVersion,
    PosInventoryOrderLifecycleActionV2 Action,
    string ProductStableSyncId,
    string? VariantStableSyncId,
    ImmutableArray<string> SelectedOptionStableSyncIds,
    decimal DesiredOrderItemQuantity,
    decimal TransitionOrderItemQuantity,
    string ExpectedCatalogRevisionSha256,
    PosInventoryAuthorizedWasteReferenceV2? AuthorizedWaste = null);
