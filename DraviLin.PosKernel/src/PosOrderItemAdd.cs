/*
 * Command records for adding lines to an existing order: the order is identified by its sync id
 * and an expected version, and each line carries product, variant, options, quantity and notes.
 */
using System.Collections.Immutable;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Command that adds items to an existing open order.
/// </summary>
public sealed record PosOrderItemAddCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    ImmutableArray<PosOrderItemAddLineCommand> Items);

/// <summary>
/// When serialized with System.Text.Json, ExtraCharge is omitted while it is 0 and Hold while it is
/// false; on reading, missing values fall back to those defaults.
/// </summary>
public sealed record PosOrderItemAddLineCommand(
    string OrderItemStableSyncId,
    string ProductStableSyncId,
    decimal Quantity,
    string VariantStableSyncId,
    ImmutableArray<string> OptionStableSyncIds,
    string Notes,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    decimal ExtraCharge = 0m,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    bool Hold = false);
