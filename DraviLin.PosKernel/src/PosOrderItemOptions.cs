/*
 * Immutable records hold a request to set chosen options on order item lines and the result
 * returned for it. Records compare by value, and the result carries the order version before and
 * after the change.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>
/// ExtraCharge is left out of serialized JSON when null, so an omitted value and a null one read
/// the same.
/// </summary>
public sealed record PosOrderItemOptionsLineCommand(
    string OrderItemStableSyncId,
    ImmutableArray<string> OptionStableSyncIds,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? ExtraCharge = null);

public sealed record PosOrderItemOptionsLineResult(
    string OrderItemStableSyncId,
    ImmutableArray<PosOrderCreateSelectedOptionResult> SelectedOptions,
    decimal UnitPrice,
    decimal OptionsExtraPerUnit,
    decimal TotalPrice,
    long ResultingOrderItemVersion);

/// <summary>
/// RejectionCode, RejectionMessage and ResultingOrder may be null, so callers must check them
/// first.
/// </summary>
public sealed record PosOrderItemOptionsResult(
    PosOrderItemOptionsDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string KernelInputSha256,
    string ResultSha256,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    ImmutableArray<PosOrderItemOptionsLineResult> ChangedLines,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents,
    PosOpenOrderSnapshot? ResultingOrder);
