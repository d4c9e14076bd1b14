/*
 * Describes one order line to create: product, quantity, variant, options, extra charge and notes,
 * plus optional menu placement fields that JSON output omits while null, and a Hold flag omitted
 * while false.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

public sealed record PosOrderItemCreateCommand(
    string? ProductStableSyncId,
    decimal Quantity,
    string? VariantStableSyncId,
    ImmutableArray<string> OptionStableSyncIds,
    decimal ExtraCharge = 0m,
    string? Notes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? MenuStableSyncId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? MenuInstance = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? MenuItemSyncId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? MenuItemInstanceIndex = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? MenuItemSelectionType = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? MenuChoiceGroupName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Hold = false)
{
    /// <summary>
    /// A command with no product id marks a menu header line rather than a product line.
    /// </summary>
    public bool IsMenuHeader => ProductStableSyncId is null;
}
