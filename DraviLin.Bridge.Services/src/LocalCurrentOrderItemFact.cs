/*
 * Holds one order item's state as an immutable record: its quantities, prices and statuses, along
 * with optional product, menu, option and timing details and short read-only aliases for three
 * quantity fields.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Optional parameters default to null or false. SelectedOptions defaults to an uninitialized
/// ImmutableArray whose IsDefault is true, and enumerating that throws, so check IsDefault before
/// reading it.
/// </summary>
internal sealed record LocalCurrentOrderItemFact(
    string OrderItemStableSyncId,
    long Revision,
    decimal Quantity,
    decimal QuantityPaid,
    decimal? ReturnedQuantity,
    decimal TotalPrice,
    decimal UnitPrice,
    decimal OptionsExtraPerUnit,
    decimal ExtraChargePerUnit,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed,
    string? ProductStableSyncId = null,
    string? ProductName = null,
    string? VariantStableSyncId = null,
    string? VariantName = null,
    string? Notes = null,
    DateTimeOffset? CreatedAtUtc = null,
    string? MenuStableSyncId = null,
    int? MenuItemInstanceIndex = null,
    int? MenuInstance = null,
    string? MenuItemSelectionType = null,
    string? MenuItemSyncId = null,
    string? MenuChoiceGroupName = null,
    ImmutableArray<LocalCurrentOrderItemOption> SelectedOptions = default,
    string? StockMovementRef = null,
    PosOpenOrderItemComplimentarySnapshot? Complimentary = null,
    decimal? TaxPercentage = null,
    bool IsHeld = false,
    DateTimeOffset? FiredAtUtc = null)
{
    /// <summary>
    /// Q, P and R read Quantity, QuantityPaid and ReturnedQuantity directly, so they always match
    /// those values. R is null when no returned quantity is set.
    /// </summary>
    internal decimal Q => Quantity;
    internal decimal P => QuantityPaid;
    internal decimal? R => ReturnedQuantity;
}
