/*
 * Immutable records capture one open-order item and an optional complimentary price set for JSON
 * serialization. Members marked WhenWritingNull or WhenWritingDefault are left out of the output
 * while unset, so a snapshot that does not use them serializes to the same JSON as one built
 * without them.
 */
using System.Collections.Immutable;

using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Positional parameters form the JSON shape; when SelectedOptions is omitted it is a default
/// ImmutableArray whose IsDefault is true, which differs from an empty array.
/// </summary>
public sealed record PosOpenOrderItemSnapshot(
    string OrderItemStableSyncId,
    decimal Quantity,
    decimal QuantityPaid,
    decimal TotalPrice,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed,
    string ProductStableSyncId = null,
    string ProductName = null,
    string VariantStableSyncId = null,
    string VariantName = null,
    ImmutableArray<PosOrderCreateSelectedOptionResult> SelectedOptions = default,
    decimal UnitPrice = 0m,
    decimal OptionsExtraPerUnit = 0m,
    string Notes = null,
    DateTimeOffset? CreatedAtUtc = null,
    string MenuStableSyncId = null,
    decimal ExtraChargePerUnit = 0m,
    long Version = 1,
    string MenuItemSyncId = null,
    int? MenuItemInstanceIndex = null,
    int? MenuInstance = null,
    string MenuItemSelectionType = null,
    string MenuChoiceGroupName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PosOpenOrderItemComplimentarySnapshot Complimentary = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TaxPercentage = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool IsHeld = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? FiredAtUtc = null)
{
    // Read-side facts a host may add from its own ledger; they stay out of the hashed JSON.
    [JsonIgnore]
    public bool IsCanceled => string.Equals(Status, "Cancelled", StringComparison.Ordinal);

    /// <summary>
    /// These init-only values are set only through an object initializer or a with expression, and
    /// they still count in record equality despite being ignored by JSON.
    /// </summary>
    [JsonIgnore]
    public string? OrderStableSyncId { get; init; }

    [JsonIgnore]
    public string? DeliveryStatus { get; init; }

    [JsonIgnore]
    public bool IsCancellationRequested { get; init; }

    [JsonIgnore]
    public decimal ReturnedQuantity { get; init; }
}

public sealed record PosOpenOrderItemComplimentarySnapshot(
    decimal UnitPrice,
    decimal ExtraChargePerUnit,
    ImmutableArray<PosOrderCreateSelectedOptionResult> SelectedOptions,
    decimal TotalPrice);
