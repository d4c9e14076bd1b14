/*
 * Order-history item records for JSON transport, each positional property bound to a fixed
 * camelCase wire name through System.Text.Json attributes. The complimentary record nests a list
 * of slim option records holding only an id and price delta. The full option record also carries
 * sync ids and display names.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeLocalCurrentOrderHistoryItemOptionV1(
    [property: JsonPropertyName("canonicalOptionId")] int CanonicalOptionId,
    [property: JsonPropertyName("optionStableSyncId")] string OptionStableSyncId,
    [property: JsonPropertyName("optionGroupStableSyncId")] string OptionGroupStableSyncId,
    [property: JsonPropertyName("optionGroupName")] string OptionGroupName,
    [property: JsonPropertyName("optionName")] string OptionName,
    [property: JsonPropertyName("priceDelta")] decimal PriceDelta);

/// <summary>
/// Keeps only the canonical id and price delta.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryItemComplimentaryOptionV1(
    [property: JsonPropertyName("canonicalOptionId")] int CanonicalOptionId,
    [property: JsonPropertyName("priceDelta")] decimal PriceDelta);

/// <summary>
/// TotalPrice is stored as given. Nothing here derives it from UnitPrice, ExtraCharge or the option
/// deltas, or checks it against them.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryItemComplimentaryV1(
    [property: JsonPropertyName("unitPrice")] decimal UnitPrice,
    [property: JsonPropertyName("extraCharge")] decimal ExtraCharge,
    [property: JsonPropertyName("options")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryItemComplimentaryOptionV1> Options,
    [property: JsonPropertyName("totalPrice")] decimal TotalPrice,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("byUserId")] string ByUserId,
    [property: JsonPropertyName("atUtc")] DateTimeOffset AtUtc)
{
    // Merged from the projection file's record of the same name; optional, absent in most payloads.
    [JsonPropertyName("note")]
    public string? Note { get; init; }

    /// <summary>
    /// Like Note, this sits outside the constructor, so a payload without it deserializes with a
    /// null value.
    /// </summary>
    [JsonPropertyName("authorizedUserName")]
    public string? AuthorizedUserName { get; init; }
}
