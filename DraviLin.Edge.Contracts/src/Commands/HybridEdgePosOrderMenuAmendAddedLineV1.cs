/*
 * Describes one line added by a menu amendment, with its product, menu item instance, selection
 * type, options and extra charge. When serialized, MenuChoiceGroupName and Notes are omitted if
 * null, and Notes defaults to null.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Commands;

public sealed record HybridEdgePosOrderMenuAmendAddedLineV1(
    string OrderItemStableSyncId,
    string ProductStableSyncId,
    string MenuItemSyncId,
    int MenuItemInstanceIndex,
    string MenuItemSelectionType,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string MenuChoiceGroupName,
    ImmutableArray<string> OptionStableSyncIds,
    decimal ExtraCharge,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string Notes = null);
