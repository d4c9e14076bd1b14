/*
 * Pairs one order item id with its option ids and an optional extra charge that JSON writing omits
 * when null.
 */
namespace DraviLin.Edge.Contracts.Commands;

using System.Collections.Immutable;
using System.Text.Json.Serialization;

public sealed record HybridEdgePosOrderItemOptionsLineV1(
    string OrderItemStableSyncId, ImmutableArray<string> OptionStableSyncIds,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? ExtraCharge = null);
