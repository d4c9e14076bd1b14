/*
 * Immutable record shapes for amending a menu inside an order and for reporting each removed line.
 * They are serialized with System.Text.Json, and optional strings set to null are left out of the
 * written JSON.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>
/// One amend names an order and a menu instance, and pairs removed item ids with new lines. The
/// header id and the cancellation fields default to null.
/// </summary>
public sealed record PosOrderMenuAmendCommand(
    string OrderStableSyncId, long ExpectedOrderVersion,
    string MenuStableSyncId, int MenuInstance,
    ImmutableArray<string> RemovedOrderItemStableSyncIds,
    ImmutableArray<PosOrderMenuAmendAddedLineCommand> AddedItems,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? HeaderOrderItemStableSyncId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CancellationReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? CancellationNotes = null);

/// <summary>
/// MenuChoiceGroupName has no default, so callers must pass it, even as null. Only Notes, the last
/// parameter, may be omitted.
/// </summary>
public sealed record PosOrderMenuAmendAddedLineCommand(
    string OrderItemStableSyncId,
    string ProductStableSyncId,
    string MenuItemSyncId,
    int MenuItemInstanceIndex,
    string MenuItemSelectionType,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MenuChoiceGroupName,
    ImmutableArray<string> OptionStableSyncIds,
    decimal ExtraCharge,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Notes = null);

/// <summary>
/// CancelledQuantity is a decimal, so it can hold fractional amounts. Reason is always written,
/// while Notes is skipped when null.
/// </summary>
public sealed record PosOrderMenuAmendRemovedLineResult(
    string OrderItemStableSyncId,
    decimal CancelledQuantity,
    string Reason,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Notes = null);
